/*
 * Models one networked device: it owns the device's virtual devices, with the NodeManager at index
 * 0, plus its address, name, product and image data, and it hands incoming protocol messages to
 * the matching object inside it. Construction marks the node busy. Synchronize then requests the
 * device's virtual-device list, pushes local data, or does nothing. A counted Busy flag tracks
 * outstanding requests; when replies and acknowledgements bring it back to zero, every
 * state-variable notification is replayed. Device files are written by SaveXml/ToXml and read by
 * _LoadXml/FromXml, and a static per-address table records why XML is being read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Text;
using TELTANEX.VALRIBEX.AccessControl;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Storage.Interfaces;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Abstract base for device nodes. The virtual-device, object, state-variable and form
    /// factories return null here and must be supplied by derived classes, as must the mute, solo
    /// and protocol hooks, which are empty in this class.
    /// </summary>
    public abstract class Node : NodeAddressAccessor, IAddressableDevice, IVenueDevice, IVenueItem, ISimpleVenueItem, IDisposable, ICanBeExported, IQueryFromXmlReason, IDeviceInfo, IHaveVenueData
    {
        #region File Updating Data Handling

        /// <summary>
        /// Set to true by _LoadXml when a file cannot be read as a device file; nothing in this
        /// class sets it back to false.
        /// </summary>
        public static bool LoadingBadFile = false;
        private const int __XMLVersionTag = 1;
        /// <summary>
        /// Upper bound enforced by SetName; a longer name throws rather than being truncated.
        /// </summary>
        public const int MAXNAMELENGTH = 128;
        /// <summary>
        /// Matches the signature of Synchronize, which uses it to call itself again on the
        /// synchronizer thread through Invoke.
        /// </summary>
        public delegate void SyncFuncDelegate(GetSyncTypeFunc GetSyncType, SyncReasonType syncReason,
                        FileLoadReasonSubtype fileLoadReason);
        /// <summary>
        /// Bit flags that mirror NodeManager.DeviceState, so values combine. For example, a
        /// clipping device that is also being located reads 2048 | 8 = 2056. Clipped tests the 1
        /// &lt;&lt; 11 bit and IsLocateOn tests the 1 &lt;&lt; 3 bit.
        /// </summary>
        [Flags]
        public enum enDeviceState : uint
        {
            Normal = 0,
            Clipping = 1 << 11,
            Fault = 1 << 12,
            Warning = 1 << 13,
            Locate = 1 << 3,
            HiQnetBridging = 1 << 4,
            MCNotLocked = 1 << 16,
            PTPNotLocked = 1 << 17
        }

        /// <summary>
        /// Node-level change notifications raised through the NodeManager (after eObjectChangeType's values).
        /// </summary>
        public enum NodeModFlags : ulong
        {
            kModLocked = 8
        }



        #endregion File Updating Data Handling

        #region Events
        public delegate void NodeNameChangedHandler(Node node, string oldName, string newName);
        /// <summary>
        /// Raised by SetName unless noEvent is true, and by _LoadXml when the pre-load name is
        /// kept; subscribers receive the old and the new name.
        /// </summary>
        public event NodeNameChangedHandler NodeNameChanged;

        public delegate void NodeProductIndexChangedHandler(Node node);
        /// <summary>
        /// Raised on every ProductIndex assignment, including the one inside FromXml, even when the
        /// value does not change.
        /// </summary>
        public event NodeProductIndexChangedHandler NodeProductIndexChanged;

        public delegate void NodeOnlineStatusChangedHandler(Node node);
        /// <summary>
        /// Raised on every Online assignment, whether the new value is true or false.
        /// </summary>
        public event NodeOnlineStatusChangedHandler NodeOnlineStatusChanged;

        public delegate void NodeAddressChangedHandler(Node node);
        /// <summary>
        /// Raised only by AddressSetAndFireNotification, and only when the address really changed;
        /// the plain Address setter raises nothing.
        /// </summary>
        public event NodeAddressChangedHandler NodeAddressChanged;

        public delegate void NodeBusyStatusChangedHandler(Node node);
        /// <summary>
        /// Raised when the busy count goes from zero to one or back to zero, and by BusyClear when
        /// the count had been above zero.
        /// </summary>
        public event NodeBusyStatusChangedHandler NodeBusyStatusChanged;

        public delegate bool NodeDeviceLoadRequestHandler(Node node, string Filename);
        /// <summary>
        /// LoadXml calls every subscriber and returns the value from the last one it invoked, so
        /// with several subscribers only the final result counts.
        /// </summary>
        public event NodeDeviceLoadRequestHandler NodeDeviceLoadEvent;

        public delegate bool NodeDeviceLoadedHandler(Node node);
        /// <summary>
        /// Raised by _LoadXml after a Node element has been read and the name question settled.
        /// </summary>
        public event NodeDeviceLoadedHandler NodeDeviceLoadedEvent;

        public delegate void NodePresetRecalledHandler(Node node);
        /// <summary>
        /// Raised by the PresetNumber setter on every assignment.
        /// </summary>
        public event NodePresetRecalledHandler NodePresetRecalled;

        /// <summary>
        /// Backing delegate for FaultAttributeChange. Because the property exposes it, callers can
        /// replace the whole handler list by assignment instead of adding with +=.
        /// ProcessNodeFaultAttributes invokes it.
        /// </summary>
        private event AttribChangeHandler _FaultAttributeChange;
        public delegate void AttribChangeHandler(object sender);
        [Browsable(false)]
        public AttribChangeHandler FaultAttributeChange
        {
            get
            {
                return _FaultAttributeChange;
            }
            set
            {
                _FaultAttributeChange = value;
            }
        }

        public delegate void NodeSyncFinishedHandler(Node node);
        /// <summary>
        /// Declared virtual so a derived class can change how handlers are stored; nothing in this
        /// class raises it.
        /// </summary>
        public virtual event NodeSyncFinishedHandler SyncFinished;
        #endregion

        /// <summary>
        /// The containing collection. Parent accepts only NodeCollection instances, and ParentPath
        /// and FolderPath are empty while this is null.
        /// </summary>
        private NodeCollection _parent;

        #region Members
        /// <summary>
        /// Slot 0 holds the NodeManager; the NodeManager, Name and ClassName properties all read
        /// through that slot.
        /// </summary>
        private VirtualDeviceCollection _VirtualDevices = new VirtualDeviceCollection();
        /// <summary>
        /// Normally written through SafeInternalSetAddress, which keeps the NodeCollectionManager
        /// FlatNodes map keyed correctly. FromXml and Dispose write this field directly and bypass
        /// that map.
        /// </summary>
        private ushort _Address;
        private byte _ProductIndex;
        private bool _isDisposed;
        private bool _isRemoved = false;
        private ushort _presetNumber;
        /// <summary>
        /// Flags of the last message accepted by a NetworkReceive handler, stored after the
        /// source-node check.
        /// </summary>
        private ushort _LastFlags;
        /// <summary>
        /// Position in System View. FromXml reads it from X and Y elements, and _LoadXml restores
        /// it after a file load.
        /// </summary>
        private Point _locationHint = new Point();
        private bool _Online;
        private IQMessaging _Messaging;
        private NodeFirmwareUpdate nfu;
        private NodeFaultAttribute[] _faults;
        private List<NodeFaultAttributeItem> _faultAttributeItems = new List<NodeFaultAttributeItem>();
        /// <summary>
        /// Until ProductInfo is assigned, every node refers to the same static default instance, so
        /// a write through SetContainerType changes that shared object.
        /// </summary>
        private ProductInfo _productInfo = _nullProductInfo;
        private static ProductInfo _nullProductInfo = new ProductInfo(string.Empty, 0, string.Empty);
        private bool _enableFirmwareDeviceEvents = false;
        /// <summary>
        /// Exposed through SendFlagsToDevice; this class only stores the value.
        /// </summary>
        private bool _SendFlagsToDevice = true;

        /// <summary>
        /// True while the busy count still holds the increment made by the constructor. Synchronize
        /// and BusyClear clear it, and the Receive sync path uses it to tell whether a leftover
        /// count is expected.
        /// </summary>
        private bool _ConstructorSetBusy;
        /// <summary>
        /// Result of the last _LoadXml. FromXml sets it to false on a class mismatch or a failure
        /// to create a virtual device, so _LoadXml can report failure even though nothing threw.
        /// </summary>
        private bool _loadSuccess;
        /// <summary>
        /// Protected flag for derived classes; the HasAvbPool property reads ProductInfo, not this
        /// field.
        /// </summary>
        protected bool _HasAvbPool;
        #endregion

        #region Construction
        /// <summary>
        /// Copy constructor: takes only the address and online state through Assign. It does not
        /// run Initialize, does not set the busy mark and does not attach messaging.
        /// </summary>
        public Node(Node node)
        {
            Assign(node);
        }

        /// <summary>
        /// The order of these steps matters. Busy is raised first, so the node stays busy until
        /// Synchronize releases the constructor's mark. Initialize then loads the class name, class
        /// ID, product names and images from the ProductDefinitionNode attribute. Messaging is
        /// attached before Online because setting Online to true sends subscriptions through it.
        /// </summary>
        public Node(ushort address, bool online, IQMessaging msg)
        {
            Busy = true;
            _ConstructorSetBusy = true;
            Initialize();
            Address = address;
            Messaging = msg;
            Online = online;
        }
        public Node(ushort address, bool online, IQMessaging msg, XmlTextReader r)
            : this(address, online, msg)
        {
            Address = address;
            // The chained constructor already set Address. When the address argument is 0, the
            // setter rejects it, so the reason entry is keyed by the Address attribute from the
            // XML. FromXml then writes that same value into _Address, because Address is still 0,
            // and ClearFromXmlReason therefore removes the right entry.
            ushort Addr = Address != 0 ? Address : XmlConvert.ToUInt16(r.GetAttribute("Address"));
            // The load reason is registered before parsing, so code running inside FromXml can
            // query FromXmlReason; the entry is removed straight after.
            SetFromXmlReason(Addr, SyncReasonType.FileLoadReason, FileLoadReasonSubtype.VenueFileLoadReason);
            FromXml(r);
            ClearFromXmlReason();
        }

        // Used for Devices with EEPROM addresses
        public Node(ushort address, bool online, IQMessaging msg, XmlTextReader r, NodeInitCallback cb)
            : this(address, online, msg)
        {
            // The callback runs after the base constructor but before the file is read, so any
            // setup it performs is in place when FromXml starts.
            if (cb != null)
            {
                cb(address, online, msg);
            }
            // Uses the instance overload, keyed by the current Address. Unlike the other XML
            // constructor, it never takes the address from the file.
            SetFromXmlReason(SyncReasonType.FileLoadReason, FileLoadReasonSubtype.VenueFileLoadReason);
            FromXml(r);
            ClearFromXmlReason();
        }
        #endregion

        /// <summary>
        /// Returns the address alone or, when a NodeManager exists, the address followed by ": ",
        /// Path and a line break from AppendLine. For example, address 12 with no NodeManager
        /// yields "12".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Address.ToString());
            if (this.NodeManager != null)
            {
                sb.Append(": ");
                sb.AppendLine(Path);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The address is copied through the property, so the FlatNodes registry follows it.
        /// _Online is written directly, so no subscriptions are sent and NodeOnlineStatusChanged
        /// does not fire.
        /// </summary>
        public virtual void Assign(Node node)
        {
            Address = node._Address;
            _Online = node._Online;
        }

        #region User Interface

        #region Handling Images on the fly
        /// <summary>
        /// Holds the four images for one product; the static cache keeps one instance per product
        /// name.
        /// </summary>
        public class ImageCacher
        {
            public Image toolbox;
            public Image system;
            public Image wire;
            public Image tree;
        }

        /// <summary>
        /// Static cache shared by every node and keyed by product name; Initialize locks it while
        /// adding entries.
        /// </summary>
        private static Hashtable __ImageCacheList = new Hashtable();
        /// <summary>
        /// Returns the image named at position index of an attribute's image list, or null when the
        /// list is shorter. For example, a list of three names with index 3 gives null.
        /// </summary>
        private Image GetImageFromListByIndex(string[] list, uint index)
        {
            Image retval = null;
            if (list.Length > index)
            {
                retval = GetImageByName(list[index]);
            }
            return retval;
        }

        /// <summary>
        /// Searches in three steps and stops at the first hit: resources tied to the derived type,
        /// then anywhere in that type's assembly, then the assembly that AssemblyLoader.GetAssembly
        /// returns for the name. A null or empty name gives null without any lookup.
        /// </summary>
        private Image GetImageByName(string imageName)
        {
            Image retval = null;
            if (!string.IsNullOrEmpty(imageName))
            {
                //First search the derived class's assembly...
                retval = AssemblyLoader.GetImageFromAssemblyByType(this.GetType().Assembly, this.GetType(),
                    imageName);
                //Next, try the embedded assembly...
                if (retval == null)
                {
                    retval = AssemblyLoader.GetImageFromAssembly(this.GetType().Assembly, imageName);
                    //Finally the global cache is searched
                    if (retval == null)
                    {
                        retval = AssemblyLoader.GetImageFromAssembly(
                            AssemblyLoader.GetAssembly(imageName), imageName);
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Reads the ProductDefinitionNode attributes declared on the concrete type itself (inherit
        /// is false) and sets the class name, class ID and product-name table from them. A
        /// product's position in Products is the index used into every image list and later by
        /// ProductIndex, so the product at position 2 takes the third toolbox, system, wiring and
        /// tree images.
        /// </summary>
        private void Initialize()
        {
            object[] attrs = this.GetType().GetCustomAttributes(typeof(ProductDefinitionNode), false);
            foreach (ProductDefinitionNode pdn in attrs)
            {
                _ClassName = pdn.NodeManagerClassName;
                ClassID = pdn.NodeManagerClassID;
                _ProductNames = new string[pdn.Products.Length];
                uint fileOffset = 0;
                foreach (string product in pdn.Products)
                {
                    _ProductNames[fileOffset] = product;
                    // Images are built once per product name for the whole process; later nodes of
                    // the same product reuse the cached entry.
                    lock (__ImageCacheList)
                    {
                        if (!__ImageCacheList.ContainsKey(product) || __ImageCacheList[product] == null)
                        {
                            ImageCacher imageCache = new ImageCacher();
                            imageCache.toolbox = GetImageFromListByIndex(pdn.ToolBoxImages, fileOffset);
                            imageCache.system = GetImageFromListByIndex(pdn.SystemViewImages, fileOffset);
                            imageCache.wire = GetImageFromListByIndex(pdn.WireingImages, fileOffset);
                            imageCache.tree = GetImageFromListByIndex(pdn.TreeViewImages, fileOffset);
                            __ImageCacheList.Add(product, imageCache);
                        }
                    }
                    fileOffset++;
                }
            }
        }

        /// <summary>
        /// Returns the first ProductDefinitionNode declared directly on the concrete type, or null
        /// when the type has none.
        /// </summary>
        private ProductDefinitionNode GetProductDefinitonNode()
        {
            ProductDefinitionNode ret = null;
            object[] attrs = this.GetType().GetCustomAttributes(typeof(ProductDefinitionNode), false);
            if (attrs.Length > 0)
            {
                ret = attrs[0] as ProductDefinitionNode;
            }
            return ret;
        }
        #endregion Handling Images on the fly

        /// <summary>
        /// Resolves a protocol address to an object. It picks the virtual device from Addr.vd and
        /// lets that device search. The result is null when the collection returns nothing for that
        /// index.
        /// </summary>
        public Object FindObjectByAddress(IQNetAddress Addr)
        {
            VirtualDevice vd = VirtualDevices[Addr.vd];
            if (vd != null)
            {
                return vd.FindObjectByAddress(Addr);
            }

            return null;
        }

        /// <summary>
        /// Gets the preset numbers for this device. It loops through all of the actions to getting the LocalRecall property.
        /// </summary>
        /// <returns></returns>
        public List<ushort> GetDevicePresetNumbers()
        {
            // Adds one entry per venue action, in collection order; duplicates are kept. A
            // NodeManager must be present.
            List<ushort> ret = new List<ushort>();
            foreach (Action deviceAction in NodeManager.PossibleVenueActions.Collection)
            {
                ret.Add(deviceAction.uLocalRecall);
            }
            return ret;
        }

        /// <summary>
        /// Gets the output channel numbers for this device.
        /// </summary>
        /// <returns></returns>
        public List<int> GetDeviceChannelNumbers()
        {
            // Collects the Number of each Output channel in table order; other channel types are
            // skipped.
            List<int> ret = new List<int>();
            foreach (Channel deviceChannel in NodeManager.ChannelTable.Collection)
            {
                if (deviceChannel.Type == eChannelType.Output)
                {
                    ret.Add(deviceChannel.Number);
                }
            }
            return ret;
        }
        #endregion

        #region Load and Save Data
        /// <summary>
        /// Writes the Node information to XML.
        /// </summary>
        /// <param name="w"></param>
        public virtual void ToXml(XmlTextWriter w)
        {
            try
            {
                // Writes a Node element whose attributes hold name, group path, class name, class
                // ID, address and version, then a ProductIndex element, then one VIRTUAL_DEVICE
                // wrapper per virtual device. FromXml reads this layout back. No X or Y elements
                // are written here.
                w.WriteStartElement("Node");
                w.WriteAttributeString("Name", Name);
                w.WriteAttributeString("GroupPath", FolderPath);
                w.WriteAttributeString("ClassName", ClassName);
                w.WriteAttributeString("ClassID", ClassID.ToString());
                w.WriteAttributeString("Address", Address.ToString());
                w.WriteAttributeString("Version", NUMERIC.ONE.ToString());

                w.WriteElementString("ProductIndex", ProductIndex.ToString());

                // Save out the virtual devices
                foreach (VirtualDevice vd in VirtualDevices)
                {
                    // The wrapper carries the index. FromXml uses it to find or create the
                    // matching virtual device before handing the reader to that device.
                    w.WriteStartElement("VIRTUAL_DEVICE");
                    w.WriteAttributeString("VD_INDEX", null, vd.Index.ToString());
                    vd.ToXml(w);
                    w.WriteEndElement();
                }

                w.WriteEndElement();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// External Call for Checking against the stored class name or the compatible secondary class names.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool IsClassCompatible(string name)
        {
            // Public entry to the overridable check, so callers get whatever extra rules a derived
            // class adds.
            return IsValidClassName(name);
        }

        /// <summary>
        /// Overrideable method used for reporting on whether or not the given device XML is compatible
        /// with this device.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        protected virtual bool IsValidClassName(string name)
        {
            // An exact match with the current class name is accepted first. Otherwise the
            // ProductDefinitionNode, this time including inherited attributes, is checked for its
            // primary name and then each secondary name. For example, with primary Foo and
            // secondaries Foo2 and Foo3, "Foo3" is accepted and "Bar" is refused.
            if (_ClassName == name)
            {
                return true;
            }
            else
            {
                // Look at Product Definitions to look for secondary class names in the XML file.
                bool ret = false;
                object[] attrs = this.GetType().GetCustomAttributes(typeof(ProductDefinitionNode), true);
                if (attrs != null && attrs[NUMERIC.ZERO] is ProductDefinitionNode)
                {
                    ProductDefinitionNode pdn = (ProductDefinitionNode)attrs[NUMERIC.ZERO];
                    if (pdn.NodeManagerClassName == name)
                    {
                        ret = true;
                    }
                    else if (pdn.SecondaryClassNames != null)
                    {
                        foreach (string s in pdn.SecondaryClassNames)
                        {
                            if (s == name)
                            {
                                ret = true;
                                break;
                            }
                        }
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Loads the Node information from XML.
        /// </summary>
        /// <param name="r"></param>
        public virtual void FromXml(XmlTextReader r)
        {
            // Busy stays raised while parsing runs, and every exit path below lowers it again, so
            // the count stays balanced.
            Busy = true;

            // If this method gets called while reading a .whf file we're probably still on the <node/> tag.  Only reading to next
            // the next tag saves us from missing it.
            if (r.Name == "NODE")
            {
                r.Read();
            }

            // First determine if this is a legal class to load
            if (!IsValidClassName(r.GetAttribute("ClassName")))
            {
                // A class mismatch stops the load before anything changes. The message box appears
                // only when VerifyNameChange.FirstTimeForGroup is true, and _loadSuccess = false
                // tells _LoadXml that the load failed.
                Busy = false;
                _loadSuccess = false;
                if (VerifyNameChange.FirstTimeForGroup)
                {
                    MessageBox.Show("The file that you are trying to load does not match the destination device type.", TeltaNexStrings.APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                return;
            }

            // Keep the name and insertion point
            string name = r.GetAttribute("Name");

            // Only a node without an address takes one from the file. The field is written
            // directly, so FlatNodes is not updated and no address event fires.
            if (this.Address == 0)
            {
                _Address = XmlConvert.ToUInt16(r.GetAttribute("Address"));
            }

            // Name and path are read now, while the reader is still on the Node element, but
            // applied only after virtual device 0 has loaded.
            string path = r.GetAttribute("GroupPath");

            // Removes every virtual device except the NodeManager so that the file's set replaces
            // them; with a single device nothing is removed. The indexes are collected first
            // instead of being removed inside the enumeration.
            if (VirtualDevices.Count > NUMERIC.ONE)
            {
                // Find Virtual Devices that are not the NodeManager
                List<Byte> index = new List<Byte>();
                foreach (VirtualDevice vd in this.VirtualDevices)
                {
                    if (!(vd is NodeManager))
                    {
                        index.Add(vd.Index);
                    }
                }

                // Remove all non NodeManager Virtual Devices
                foreach (Byte b in index)
                {
                    this.VirtualDevices.Remove(b);
                }
            }


            #region NODE XML LOADER

            // Reads until the closing Node element. Empty elements are skipped before their name
            // is examined, and elements with other names are passed over.
            while (r.Read())
            {
                if (r.IsEmptyElement)
                {
                    continue;
                }

                if (r.NodeType == XmlNodeType.Element)
                {
                    switch (r.Name)
                    {
                        case "ProductIndex":
                            // Goes through the ProductIndex setter, so NodeProductIndexChanged
                            // fires during the load.
                            ProductIndex = XmlConvert.ToByte(r.ReadString());
                            break;

                        case "X":
                            // Parsed as Int16, so a value outside -32768 to 32767 makes XmlConvert
                            // throw.
                            _locationHint.X = XmlConvert.ToInt16(r.ReadString());
                            break;

                        case "Y":
                            _locationHint.Y = XmlConvert.ToInt16(r.ReadString());
                            break;

                        // Process all virtual devices.
                        case "VIRTUAL_DEVICE":
                            // Index 0 normally already exists as the NodeManager. Other indexes
                            // were removed above, so they are rebuilt from the file.
                            byte index = XmlConvert.ToByte(r.GetAttribute("VD_INDEX"));

                            if (!VirtualDevices.Contains(index))
                            {
                                // The virtual device shoud be in the XML file.
                                r.Read();

                                // After the reader steps into the wrapper, it sits on the virtual
                                // device's own element; that element's Name, Address and ClassID
                                // attributes drive creation.
                                string vdName = r.GetAttribute("Name");
                                uint address = Convert.ToUInt32(r.GetAttribute("Address"));
                                ushort classId = Convert.ToUInt16(r.GetAttribute("ClassID"));

                                // A creation failure is logged and ends the whole load with Busy
                                // lowered and _loadSuccess false. Only exceptions derived from
                                // SystemException are caught here; any other exception reaches the
                                // caller.
                                try
                                {
                                    // Create the virtual device for the XML.
                                    VirtualDevice virtDevice = VirtualDeviceFactory(classId, index);

                                    // Add the device to our collection. 
                                    VirtualDevices.Add(virtDevice);

                                    // Set the name and address.
                                    virtDevice.Name = vdName;
                                    virtDevice.Address = address;
                                }
                                catch (SystemException exp)
                                {
                                    RenriRa.Log(_Address,
                                            logType.Info,
                                            logCategory.Debug,
                                            logPriority.Trivial,
                                            DateTime.Now,
                                            "Problem creating VirtualDevice",
                                            "Problem creating VirtualDevice for Device: " +
                                            address + " : " +
                                            vdName + ". " +
                                            exp.Message);

                                    Busy = false;
                                    _loadSuccess = false;
                                    return;
                                }

                            }

                            // Now give the virtual device a chance to read in its data.
                            VirtualDevices[index].FromXml(r);

                            // If this is the main virtual devie, set the name and group path.
                            if (index == 0)
                            {
                                if (!string.IsNullOrEmpty(path))
                                {
                                    SetNameFromPath(path, true);
                                }
                                if (!string.IsNullOrEmpty(name))
                                {
                                    InitializeName(name);
                                }
                            }

                            break;
                    }
                }
                else if (r.NodeType == XmlNodeType.EndElement)
                {
                    // This signifies the end of the NODE element.
                    if (r.Name == "Node")
                    {
                        // Only the Node end tag ends the loop; other end tags are passed over.
                        break;
                    }
                }
            }

            #endregion NODE XML LOADER

            // Balances the Busy raised at the start. If this brings the count to zero, UpdateAll
            // replays every state-variable notification.
            Busy = false;
        }
        #endregion Load and Save Data

        #region Presets
        /// <summary>
        /// The preset methods delegate to PanelPresetInterface, which is this node cast to
        /// IPanelPresetSupport unless overridden. A node without that support gets null here.
        /// </summary>
        public virtual PanelPreset GetPanelPreset(PresetDescriptor findPreset)
        {
            if (PanelPresetInterface != null)
            {
                return PanelPresetInterface.GetPanelPreset(findPreset);
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Always returns a new collection, which is empty when the node has no panel preset
        /// support.
        /// </summary>
        public virtual PresetCollection GetPanelPresets()
        {
            PresetCollection ret = new PresetCollection();

            if (PanelPresetInterface != null)
            {
                ret.Add(PanelPresetInterface.GetPanelPresets());
            }
            return ret;
        }

        /// <summary>
        /// Returns false when presets are not supported, otherwise the interface's own result.
        /// </summary>
        public virtual bool AddPanelPreset(List<PanelPreset> presets)
        {
            if (PanelPresetInterface != null)
            {
                return PanelPresetInterface.AddPanelPreset(presets);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing when the node has no panel preset support.
        /// </summary>
        public virtual void UpdatePanelPreset(List<PanelPreset> updatePresets)
        {
            if (PanelPresetInterface != null)
            {
                PanelPresetInterface.UpdatePanelPreset(updatePresets);
            }
        }

        /// <summary>
        /// Does nothing when the node has no panel preset support.
        /// </summary>
        public virtual void RemovePanelPreset(List<PresetDescriptor> removePresets)
        {
            if (PanelPresetInterface != null)
            {
                PanelPresetInterface.RemovePanelPreset(removePresets);
            }
        }
        #endregion

        #region Housekeeping

        #region Dispose
        /// <summary>
        /// Marks the node disposed first, so a later Synchronize call returns without work. It then
        /// disposes the virtual devices, and assigning null to Messaging detaches every network
        /// handler. Clearing the address and references follows. NodeNameChanged is emptied, but
        /// the other events keep their subscribers.
        /// </summary>
        public virtual void Dispose()
        {
            this._isDisposed = true;
            this._VirtualDevices.Dispose();
            this.Messaging = null;
            this._Address = 0;
            NodeNameChanged = null;
            this._faults = null;
            if (_faultAttributeItems != null)
            {
                _faultAttributeItems.Clear();
                _faultAttributeItems = null;
            }
            this._productInfo = null;
            _parent = null;
        }
        [Browsable(false)]
        public bool IsDisposed
        {
            get
            {
                return _isDisposed;
            }
        }
        /// <summary>
        /// A flag set by callers; this class never reads it.
        /// </summary>
        [Browsable(false)]
        public bool IsRemoved
        {
            get
            {
                return _isRemoved;
            }
            set
            {
                _isRemoved = value;
            }
        }
        #endregion Dispose

        /// <summary>
        /// Writes Print.htm into a Temp folder under the common application data path and opens it
        /// with the shell's associated program. The current directory is switched to that folder so
        /// the HTML and the JPEG images, written under relative names, land together and the img
        /// tags resolve. The directory is restored afterwards.
        /// </summary>
        public void Print()
        {
            string path = System.IO.Path.Combine(Application.CommonAppDataPath, "Temp");
            string dir = Directory.GetCurrentDirectory();

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            Directory.SetCurrentDirectory(path);

            string filename = "Print.htm";

            StreamWriter s = File.CreateText(filename);
            // The print command writes this node's section and then each virtual device's section,
            // all into the same writer.
            Execute("print", s);
            s.Close();

            FileInfo lf = new FileInfo(filename);
            if (lf.Exists)
            {
                try
                {
                    // If no program can open the file, the user is told with a message box and the
                    // exception does not propagate.
                    System.Diagnostics.Process.Start(lf.FullName);
                }
                catch (Exception e)
                {
                    MessageBox.Show("There is no application available to load the file: '" + filename + "'. Exception is:\r\n" + e.Message, "Print", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            Directory.SetCurrentDirectory(dir);
        }

        /// <summary>
        /// Creates HTML text for printing a device profile using an html <image /> tag.  Overrideable for including a source list.
        /// </summary>
        /// <param name="s"></param>
        protected virtual void Print(StreamWriter s)
        {
            // Each call saves the System View image as a new JPEG named by a fresh GUID in the
            // current directory, so repeated prints do not overwrite earlier images.
            string imgFileFormat = "{0}.jpg";
            string imageFileName;
            Image systemViewJpeg;
            string path;
            Guid fileToken = Guid.NewGuid();



            imageFileName = string.Format(imgFileFormat, fileToken.ToString());
            systemViewJpeg = new Bitmap(this.SystemViewImage);
            systemViewJpeg.Save(imageFileName, System.Drawing.Imaging.ImageFormat.Jpeg);



            // Angle brackets in Path are replaced so they display as text in HTML; for example
            // "a<b>" becomes "a&lt b &gt".
            path = Path.Replace("<", "&lt ");
            path = path.Replace(">", " &gt");



            // Writes a heading with the product name, address and escaped path, followed by an img
            // tag that uses the relative image file name.
            s.Write(
                    String.Format("<p><font size=6>Device {0}: ({1}) {2}</font></p>", ProductName, Address, path) +
                    String.Format("<img src={0}>", imageFileName));
        }

        // Each class inheriting from node could then inherit from node and implement its own
        // version of execute to add commands to it's execute lists
        public virtual bool Execute(string cmd, params object[] args) // System.Object: the arguments are casts to writers, numbers and strings
        {
            // Commands match without regard to case. Arguments are unboxed with exact casts: mute
            // needs a boxed int and an eChannelType, and recallaction needs a byte and a ushort.
            // Passing a boxed int where a byte is expected throws InvalidCastException. Unknown
            // commands are logged and still return true.
            bool status = true;
            switch (cmd.ToLower())
            {
                case "print":
                    Print((StreamWriter)args[0]);
                    // The print command fails overall if any virtual device reports failure, but
                    // every device still runs first.
                    foreach (Object o in VirtualDevices)
                    {
                        if (!o.Execute(cmd, args))
                        {
                            status = false;
                        }
                    }
                    break;
                case "locate":
                    // Any argument other than "on", in any case, turns locate off.
                    switch (((string)args[0]).ToLower())
                    {
                        case "on":
                            Locate(true);
                            break;
                        default:
                            Locate(false);
                            break;
                    }
                    break;
                // These commands return true directly, whatever the overridden Mute, UnMute or
                // Solo does.
                case "unmuteall":
                    UnMute();
                    return true;

                case "muteall":
                    Mute();
                    return true;

                case "mute":
                    return Mute((int)args[0], (eChannelType)args[1]);

                case "unmute":
                    return UnMute((int)args[0], (eChannelType)args[1]);

                case "soloall":
                    Solo();
                    return true;

                case "solo":
                    return Solo((int)args[0], (eChannelType)args[1]);

                case "recallaction":
                    // Scope defaults to 0 and is read from a third argument only when exactly
                    // three arguments are given.
                    byte scope = 0;
                    if (args.Length == 3)
                    {
                        scope = (byte)args[2];
                    }
                    return NodeManager.SendRecall((byte)args[0], (ushort)args[1], scope);

                case "recallvenue":
                    return NodeManager.SendVenueRecall((ushort)args[0]);

                // Accepted without any action; status stays true.
                case "storestate":
                    break;

                case "recallstate":
                    break;

                default:
                    RenriRa.Log(Address, logType.Warning, logCategory.Operation, logPriority.Significant, DateTime.Now, "Device Command", "Unknown command:'" + cmd + "'");
                    break;
            }

            return status;
        }

        /// <summary>
        /// When on, sends the locate value ushort.MaxValue to the node's own address and again to
        /// the broadcast address; off sends 0 to both. Nothing is sent while offline or without
        /// messaging, but IsLocateOn is still updated, so the local Locate bit changes either way.
        /// </summary>
        public virtual void Locate(bool on)
        {
            if (on)
            {
                if (_Messaging != null && this.Online)
                {
                    _Messaging.SendLocate(ushort.MaxValue, _Messaging.FindGuidForNode(Address), this.IQAddress);
                    _Messaging.SendLocate(ushort.MaxValue, _Messaging.FindGuidForNode(Address),
                        new IQNetAddress(IQADDRESS.BROADCAST_ADDR));
                }
            }
            else
            {
                if (_Messaging != null && this.Online)
                {
                    _Messaging.SendLocate((ushort)NUMERIC.ZERO, _Messaging.FindGuidForNode(Address), this.IQAddress);
                    _Messaging.SendLocate((ushort)NUMERIC.ZERO, _Messaging.FindGuidForNode(Address),
                        new IQNetAddress(IQADDRESS.BROADCAST_ADDR));
                }
            }

            IsLocateOn = on;
        }

        /// <summary>
        /// Empty default. The mute and solo methods are virtual; the overloads taking a channel
        /// return false in this class.
        /// </summary>
        public virtual void Solo()
        {
        }

        public virtual bool Solo(int Number, eChannelType Type)
        {
            return false;
        }

        public virtual void Mute()
        {
        }

        public virtual bool UnMute(int Number, eChannelType Type)
        {
            return false;
        }

        public virtual void UnMute()
        {
        }

        public virtual bool Mute(int Number, eChannelType Type)
        {
            return false;
        }

        /// <summary>
        /// Posts the command through CommandBus with this node's address and class name; each
        /// receiver's AcceptsMessagesFrom decides whether it takes the command.
        /// </summary>
        public void SendCommandAll(string cmd, params object[] args) // System.Object: passed on to Execute
        {
            CommandBus.Instance.SendCommand(Address, this._ClassName, cmd, args);
        }

        /// <summary>
        /// The default policy accepts only an identical class name; for example, "Amp" accepts
        /// "Amp" but not "AmpV2".
        /// </summary>
        public virtual bool AcceptsMessagesFrom(string className)
        {
            // Allow default action of only if same file type.
            // Override to allow more relaxed messaging
            if (className == this._ClassName)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region File Load and Save
        /// <summary>
        /// Each of these refuses to save, with a message and false: a busy node, a file name longer
        /// than NUMERIC.TWO_HUNDRED_FIFTY_NINE characters, and an existing read-only or hidden
        /// file. Otherwise it writes a Device root carrying xml:lang, with a NODE element around
        /// the output of ToXml.
        /// </summary>
        public bool SaveXml(string filename)
        {
            if (this.Busy)
            {
                MessageBox.Show("This device is busy.  Please wait 30 seconds and try to save again.", "Devices Busy", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (filename.Length > NUMERIC.TWO_HUNDRED_FIFTY_NINE)
            {
                MessageBox.Show("File was NOT saved. Invalid path and/or file name", "Invalid file name", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                return false;
            }

            FileInfo lFile = new FileInfo(filename);
            if (lFile.Exists)
            {
                if ((lFile.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    MessageBox.Show("The file '" + filename + "' can not be written to because it is a read only file. ", "Save Device");
                    return false;
                }

                if ((lFile.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    MessageBox.Show("The file '" + filename + "' can not be written to because it is a hidden file. ", "Save Device");
                    return false;
                }
            }

            bool ret = true;
            // Created outside the try, so errors opening the file, such as a missing folder, reach
            // the caller instead of being logged.
            XmlTextWriter x = new XmlTextWriter(filename, null);
            x.Formatting = Formatting.Indented;
            x.IndentChar = '\t';
            x.Indentation = 1;

            try
            {
                // The culture pushed here is the one whose IETF tag is written as xml:lang.
                // _LoadXml switches to that culture when reading the file back, and the finally
                // block pops it on every path.
                TeltaNexCulture.PushSerializationVenueCulture();
                x.WriteStartElement("Device");
                x.WriteAttributeString("xml:lang", CultureInfo.CurrentCulture.IetfLanguageTag);
                x.WriteStartElement("NODE");
                ToXml(x);
                x.WriteEndElement();
                x.WriteEndElement();
            }
            catch (Exception exp)
            {
                // Write errors are logged and reported as false; the partly written file is closed
                // and left where it is.
                ret = false;
                RenriRa.Log(exp);
            }
            finally
            {
                if (x != null)
                {
                    x.Close();
                }

                TeltaNexCulture.PopVenueCulture();
            }
            return ret;
        }

        /// <summary>
        /// Loads one device file into this existing node. The culture named by the root's xml:lang,
        /// or en-US when there is none, becomes Application.CurrentCulture during the parse and is
        /// restored in finally. Online state, location, path and name are saved before FromXml and
        /// reconciled afterwards; IsKeepName decides which name survives.
        /// </summary>
        public bool _LoadXml(string filename)
        {
            _loadSuccess = true;
            System.Globalization.CultureInfo dropped = Application.CurrentCulture;
            XmlTextReader r = new XmlTextReader(filename);

            try
            {
                int foundDeviceElement = NUMERIC.ZERO;
                r.WhitespaceHandling = WhitespaceHandling.None;
                string culLang;

                try
                {
                    r.MoveToContent();
                    culLang = r.XmlLang;

                    // XmlLang is empty when the file has no xml:lang, so en-US is used. An unknown
                    // culture tag throws and is treated as "not a device file".
                    if (culLang == "")
                    {
                        culLang = "en-US";
                    }

                    Application.CurrentCulture = new CultureInfo(culLang);
                }
                catch (Exception)
                {
                    // The early return still runs the outer finally, which restores the culture
                    // and closes the reader.
                    MessageBox.Show("The file selected is not a " + TeltaNexStrings.APP_NAME + " device file", TeltaNexStrings.APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    LoadingBadFile = true;
                    return false;
                }

                while (r.Read())
                {
                    if (r.NodeType == XmlNodeType.Element)
                    {
                        switch (r.Name)
                        {
                            case "Node":
                                {
                                    // A second Node element after a non-empty one throws. The
                                    // outer catch then logs it and the load returns false. Empty
                                    // Node elements are not counted and are ignored.
                                    if (foundDeviceElement > NUMERIC.ZERO)
                                    {
                                        throw new Exception("Trying to load a file that is not a Device File.");
                                    }

                                    if (!r.IsEmptyElement)
                                    {
                                        foundDeviceElement++;
                                        // Saved so that loading a file cannot change connection
                                        // state, position or identity, even though FromXml may
                                        // overwrite them.
                                        bool tmpOnline = Online;
                                        Point tmpLocation = LocationHint;
                                        string tmpPath = Path;
                                        string tmpName = Name;

                                        // Marks this as a device-file load, so code reacting
                                        // during FromXml can tell it apart from a venue load.
                                        this.SetFromXmlReason(SyncReasonType.FileLoadReason, FileLoadReasonSubtype.DeviceFileLoadReason);
                                        FromXml(r);
                                        // Restoring Online runs its setter, so an online node
                                        // re-sends its event-log and state-variable subscriptions
                                        // and raises NodeOnlineStatusChanged.
                                        Online = tmpOnline;
                                        LocationHint = tmpLocation;

                                        // Keeping: the name derived from the pre-load path is
                                        // applied silently, then the pre-load name, and
                                        // NodeNameChanged reports the change. Replacing: the name
                                        // read from the file is captured, the pre-load path is
                                        // reapplied, and the captured name is set again.
                                        if (IsKeepName(tmpName))
                                        {
                                            SetNameFromPath(tmpPath, true);
                                            string formerName = Name;
                                            this.Name = tmpName;
                                            if (NodeNameChanged != null)
                                            {
                                                NodeNameChanged(this, formerName, tmpName);
                                            }
                                        }
                                        else
                                        {
                                            tmpName = Name;
                                            SetNameFromPath(tmpPath, true);
                                            this.Name = tmpName;
                                        }

                                        // Removed before the loaded event fires, so the entry
                                        // exists only during FromXml and the name reconciliation.
                                        ClearFromXmlReason();
                                        if (NodeDeviceLoadedEvent != null)
                                        {
                                            NodeDeviceLoadedEvent(this);
                                        }
                                    }
                                }
                                break;
                        }
                    }
                    else if (r.NodeType == XmlNodeType.EndElement)
                    {
                        // The loop ends at the closing Device element. A file with no Node element
                        // loads nothing and still returns true.
                        if (r.Name == "Device")
                        {
                            break;
                        }
                    }
                }
                // Also reached when FromXml rejected the class, because that path returns without
                // throwing; only _loadSuccess records the rejection.
                TeltaNexStorage.IsDirty = true;
            }
            catch (Exception exp)
            {
                _loadSuccess = false;
                RenriRa.Log(exp);
            }
            finally
            {
                // Runs on every exit, including the early return for an unreadable root.
                Application.CurrentCulture = dropped;
                if (r != null)
                {
                    r.Close();
                }
            }
            return _loadSuccess;
        }

        /// <summary>
        /// Returns true when the pre-load name (the argument) should win over the name FromXml just
        /// loaded (Name). Equal names keep silently, as do online nodes whose class passes the
        /// IsBssDevice check. Otherwise the global VerifyNameChange setting decides: Keep gives
        /// true and Replace gives false. Only when it is neither is the user asked, and Yes means
        /// keep.
        /// </summary>
        private bool IsKeepName(string name)
        {
            // if the name in the xml file is the same as the one on the device we don't need to check nuttin'
            if (Name == name)
            {
                return true;
            }

            // if the device is online don't show message for BSS devices
            if (this.Online && TeltaNexCommon.IsBssDevice(this.ClassName))
            {
                return true;
            }

            bool ret = false;

            if (VerifyNameChange.NameChangeSetting == VerifyNameChange.NameChangeType.Keep)
            {
                ret = true;
            }
            else if (VerifyNameChange.NameChangeSetting == VerifyNameChange.NameChangeType.Replace)
            {
                ret = false;
            }
            else
            {
                VerifyNameChange message = new VerifyNameChange(name, Name);
                if (message.ShowDialog() == DialogResult.Yes)
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Does not read the file itself; it asks each NodeDeviceLoadEvent subscriber to. A control
        /// created on another thread is called with a blocking Invoke, because the bool result is
        /// needed. Returns false when there are no subscribers. A disposed target is logged and
        /// skipped, which leaves the previous result unchanged.
        /// </summary>
        public bool LoadXml(string filename)
        {
            bool ret = false;
            if (NodeDeviceLoadEvent != null)
            {
                object[] args = new object[]
                {
                    this,
                    filename
                };

                foreach (Delegate d in NodeDeviceLoadEvent.GetInvocationList())
                {
                    NodeDeviceLoadRequestHandler target = (NodeDeviceLoadRequestHandler)d;

                    if (typeof(ISynchronizeInvoke).IsAssignableFrom(target.Target.GetType()))
                    {
                        if (((Control)target.Target).InvokeRequired)
                        {
                            if (!((Control)target.Target).Disposing && !((Control)target.Target).IsDisposed)
                            {
                                if (((Control)target.Target).IsHandleCreated)
                                {
                                    ret = (bool)((ISynchronizeInvoke)target.Target).Invoke(target, args);
                                }
                                else
                                {
                                    // A control without a handle cannot marshal, so its handler
                                    // runs on the calling thread.
                                    ret = (bool)d.DynamicInvoke(args);
                                }
                            }
                            else
                            {
                                RenriRa.Log((ushort)NUMERIC.ZERO, logType.Error, logCategory.Debug,
                                    logPriority.Significant, DateTime.Now, "ISynchronizeInvokeable control",
                                    "disposed or being disposed");
                            }
                        }
                        else
                        {
                            ret = (bool)d.DynamicInvoke(args);
                        }
                    }
                    else
                    {
                        ret = (bool)d.DynamicInvoke(args);
                    }
                }
            }
            return ret;
        }

        #endregion File Load and Save

        #region Messaging

        /// <summary>
        /// The class ID is ignored by default and the index-only overload decides. Both return null
        /// here, so a derived node must override one of them before FromXml or SendGetVirtualDevice
        /// can build devices.
        /// </summary>
        public virtual VirtualDevice VirtualDeviceFactory(ushort classID, byte vdIndex)
        {
            return VirtualDeviceFactory(vdIndex);
        }

        public virtual VirtualDevice VirtualDeviceFactory(byte vdIndex)
        {
            return null;
        }

        /// <summary>
        /// Returns null here; the overload that takes a parent supplies the parent's virtual device
        /// index.
        /// </summary>
        public virtual Object ObjectFactory(ushort classID, uint address, byte vdIndex)
        {
            return null;
        }

        /// <summary>
        /// Default VDIndex is this Objects parent containers VDIndex
        /// </summary>
        /// <param name="classID"></param>
        /// <param name="address"></param>
        /// <param name="parent"></param>
        /// <returns></returns>
        public virtual Object ObjectFactory(ushort classID, uint address, Object parent)
        {
            // parent must be non-null and attached to a virtual device; for example, a child of
            // virtual device 2 is created with vdIndex 2.
            return ObjectFactory(classID, address, parent.VirtualDevice.Index);
        }

        /// <summary>
        /// Null default; derived devices supply state variables here and forms below.
        /// </summary>
        public virtual StateVariable StateVariableFactory(ushort classID, ushort index, Object o)
        {
            return null;
        }

        public virtual FormProxy FormFactory(FormId formId, FormTypes formType)
        {
            return null;
        }

        [Browsable(false)]
        public ProductInfo ProductInfo
        {
            get
            {
                return _productInfo;
            }
            set
            {
                _productInfo = value;
            }
        }

        [Browsable(false)]
        public DeviceCategory Category
        {
            get
            {
                return _productInfo.Category;
            }
        }

        [Browsable(false)]
        public DeviceContainerType ContainerType
        {
            get
            {
                return GetContainerType();
            }
            set
            {
                SetContainerType(value);
            }
        }

        /// <summary>
        /// True for both Rack and VRack containers.
        /// </summary>
        public bool IsRackType
        {
            get
            {
                return (this.ContainerType == DeviceContainerType.Rack
                      || this.ContainerType == DeviceContainerType.VRack);
            }
        }

        [PropertyOrder(120)]
        [Category("General")]
        [DisplayName("Channel Count")]
        [Description("The number of output channels on this device.")]
        public int NumberOfChannels
        {
            get
            {
                return this.ProductInfo.DeviceInfo.NumberOfChannels;
            }
        }

        #endregion

        #region IDeviceInfo Members

        /// <summary>
        /// Internal and virtual; returns None when ProductInfo is null.
        /// </summary>
        internal virtual DeviceContainerType GetContainerType()
        {
            if (_productInfo != null)
            {
                return _productInfo.ContainerType;
            }
            else
            {
                return DeviceContainerType.None;
            }
        }

        /// <summary>
        /// Both venue-data capability flags return false in this class and are virtual.
        /// </summary>
        [Browsable(false)]
        public virtual bool DeviceSupportsVenueData
        {
            get
            {
                return false;
            }
        }

        [Browsable(false)]
        public virtual bool DeviceSupportsVenueDataV3
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Writes into ProductInfo. For a node still using the shared default instance, this
        /// changes what every other such node sees.
        /// </summary>
        public virtual void SetContainerType(DeviceContainerType value)
        {
            if (_productInfo != null)
            {
                _productInfo.ContainerType = value;
            }
        }

        [Browsable(false)]
        public ushort AvbTalkerBlockVersion
        {
            // Both AVB block versions read as 0 when ProductInfo is null.
            get
            {
                if (_productInfo != null)
                {
                    return _productInfo.AvbTalkerBlockVersion;
                }
                else
                {
                    return (ushort)0;
                }
            }
        }

        [Browsable(false)]
        public ushort AvbListenerBlockVersion
        {
            get
            {
                if (_productInfo != null)
                {
                    return _productInfo.AvbListenerBlockVersion;
                }
                else
                {
                    return (ushort)0;
                }
            }
        }

        /// <summary>
        /// True whenever EthernetAVB is non-null, which in the base means the node implements
        /// IEthernetAVB.
        /// </summary>
        [Browsable(false)]
        public bool HasAvb
        {
            get
            {
                return (this.EthernetAVB != null);
            }
        }

        /// <summary>
        /// Returns false when ProductInfo is null; the neighbouring flags read ProductInfo without
        /// that check.
        /// </summary>
        [Browsable(false)]
        public bool HasAvbPool
        {
            get
            {
                return ((_productInfo == null) ? false : _productInfo.HasAvbPool);
            }
        }

        [Browsable(false)]
        public bool HasScheduler
        {
            get
            {
                return _productInfo.HasScheduler;
            }
        }

        [Browsable(false)]
        public bool HasMediaPlayer
        {
            get
            {
                return _productInfo.HasMediaPlayer;
            }
        }

        [Browsable(false)]
        public bool AllowsNameChange
        {
            get
            {
                return _productInfo.AllowsNameChange;
            }
        }

        [Browsable(false)]
        public bool IsUsb
        {
            get
            {
                return _productInfo.IsUsb;
            }
        }

        [Browsable(false)]
        public double RackWidthUnits
        {
            get
            {
                return _productInfo.RackWidthUnits;
            }
        }

        /// <summary>
        /// Routed through the internal virtual GetRackHeightUnits, which returns 0.0 when
        /// ProductInfo is null.
        /// </summary>
        [Browsable(false)]
        public double RackHeightUnits
        {
            get
            {
                return GetRackHeightUnits();
            }
        }

        [Browsable(false)]
        internal virtual double GetRackHeightUnits()
        {
            if (_productInfo != null)
            {
                return _productInfo.RackHeightUnits;
            }
            else
            {
                return 0.0;
            }
        }

        [Browsable(false)]
        public bool FirmwareDeviceEventsEnabled
        {
            get
            {
                return _enableFirmwareDeviceEvents;
            }
            set
            {
                _enableFirmwareDeviceEvents = value;
            }
        }

        [Browsable(false)]
        public NodeFirmwareUpdate Nfu
        {
            get
            {
                return nfu;
            }
            set
            {
                nfu = value;
            }
        }

        [Browsable(false)]
        public bool SendFlagsToDevice
        {
            get
            {
                return _SendFlagsToDevice;
            }
            set
            {
                _SendFlagsToDevice = value;
            }
        }

        [Browsable(false)]
        public virtual NodeFaultAttribute[] Faults
        {
            get
            {
                return _faults;
            }
            set
            {
                _faults = new NodeFaultAttribute[value.Length];
                _faults = value;
            }
        }

        /// <summary>
        /// The configured fault bits. ProcessNodeFaultAttributes updates each item's Value when a
        /// matching attribute arrives.
        /// </summary>
        [Browsable(false)]
        public List<NodeFaultAttributeItem> FaultAttributeItems
        {
            get
            {
                return _faultAttributeItems;
            }
            set
            {
                _faultAttributeItems = value;
            }
        }

        /// <summary>
        /// Virtual property that returns a fixed string in this class.
        /// </summary>
        [Browsable(false)]
        public virtual string ProductExtension
        {
            get
            {
                return "TeltaNex";
            }
        }

        [Browsable(false)]
        public ushort LastFlags
        {
            get
            {
                return _LastFlags;
            }
        }

        /// <summary>
        /// Casts slot 0 of VirtualDevices, so it throws InvalidCastException if that slot holds
        /// another type. Several callers treat a null result as "no manager yet".
        /// </summary>
        [Browsable(false)]
        public NodeManager NodeManager
        {
            get
            {
                return (NodeManager)VirtualDevices[0];
            }
        }
        #endregion

        #region Name

        /// <summary>
        /// The property-grid entry for the name. It refuses any backslash outright, checks the
        /// rename permission, assigns Name, fires the SetName change notification through
        /// NodeManager and marks storage dirty. A user without the permission sees a message and
        /// nothing changes.
        /// </summary>
        [Category("\t\tGeneral")]
        [DisplayName("Device Name")]
        [PropertyOrder(100)]
        [Description("The name of this device.")]
        public virtual string DeviceName
        {
            get
            {
                return Name;
            }
            set
            {
                if (value.Contains(@"\"))
                {  // slashes are now reserved for workgroup paths.
                    MessageBox.Show("A device name can not contain the '\\' character.", TeltaNexStrings.APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (NodeManager.IsDoable(eNmPermissions.DeviceRename))
                {
                    Name = value;
                    NodeManager.FireChangeNotification(this, NodeManager.SvDesc.SetName);
                    TeltaNexStorage.IsDirty = true;
                }
                else
                {
                    MessageBox.Show("You do not have rights to change the DeviceName.", TeltaNexStrings.APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// The name is stored on virtual device 0 and reads as empty until that device exists.
        /// </summary>
        [Browsable(false)]
        public virtual string Name
        {
            get
            {
                if (VirtualDevices.Contains(NUMERIC.ZERO))
                    return VirtualDevices[NUMERIC.ZERO].Name;
                else
                    return string.Empty;
            }
            set
            {
                // An unchanged value returns before the permission check, so assigning the same
                // name never shows a prompt.
                if (value != Name)
                {
                    if (!NodeManager.IsDoable(eNmPermissions.DeviceRename))
                    {
                        MessageBox.Show("You do not have rights to change the DeviceName.", TeltaNexStrings.APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    SetName(value, false);
                }
            }
        }

        /// <summary>
        /// A name containing the workgroup separator is treated as a path and reduced through
        /// SetNameFromPath; both branches raise NodeNameChanged.
        /// </summary>
        internal void InitializeName(string name)
        {
            if (name.Contains(TeltaNexStrings.WORKGROUP_SEPARATOR))
            {
                SetNameFromPath(name);
            }
            else
            {
                SetName(name, /*noEvent=*/false);
            }
        }

        /// <summary>
        /// Internal setter with no permission check. Same or empty names are ignored, names over
        /// MAXNAMELENGTH throw, and backslashes follow the rules below. The value goes to virtual
        /// device 0 if it exists, and NodeNameChanged fires unless noEvent is set, even when there
        /// is no device 0 to hold the name.
        /// </summary>
        internal void SetName(string name, bool noEvent)
        {
            if (Name == name || name == string.Empty)
            {
                return;
            }

            string formerName = Name;

            // Name too long
            if (name.Length > MAXNAMELENGTH)
            {
                // For example, a 129-character name throws here, so the caller gets an exception
                // rather than a message box.
                throw new Exception("A device name attribute can not exceed " + MAXNAMELENGTH + " characters in length.");
            }

            // slashes are now reserved for workgroup paths.
            if (name.Contains(@"\"))
            {
                // Ignore leading slashes
                string s = name.TrimStart(new char[] { '\\' });
                // Leading backslashes are tolerated and the name is stored untrimmed: "\Amp"
                // passes with t = -1, and so does "\\Amp". "Rack\Amp" gives t = 4, and "\" alone
                // leaves an empty string; both of these are refused.
                int t = s.IndexOf(@"\");
                // name is invalid.  send error message
                if (s.Length == NUMERIC.ZERO || t != -1)
                {
                    MessageBox.Show("A device name can not contain the '\\' character.", TeltaNexStrings.APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            if (VirtualDevices.Contains((byte)NUMERIC.ZERO))
            {
                if (VirtualDevices[(byte)NUMERIC.ZERO].Name != name)
                {
                    VirtualDevices[(byte)NUMERIC.ZERO].Name = name;
                }
            }

            if (!noEvent && NodeNameChanged != null)
            {
                NodeNameChanged(this, formerName, name);
            }
        }

        /// <summary>
        /// Raises NodeNameChanged; the two-argument form can suppress it.
        /// </summary>
        public void SetNameFromPath(string folderPath)
        {
            SetNameFromPath(folderPath, false);
        }

        public void SetNameFromPath(string folderPath, bool noEvent)
        {
            // NodeCollectionManager.GetName extracts the name part of the path, and SetName's
            // rules then apply, so an empty result is ignored.
            SetName(NodeCollectionManager.GetName(folderPath), noEvent);
        }

        /// <summary>
        /// Public route to SetName that skips the permission check Name performs.
        /// </summary>
        public void SetNameBackDoor(string name)
        {
            SetName(name, false);
        }

        /// <summary>
        /// True when str contains either of two fixed GUID strings.
        /// </summary>
        private bool ContainsGUID(string str)
        {
            if (str.IndexOf("{1D098AB2-DF4E-4247-AD37-9D02B41E04C8}") != -1 || str.IndexOf("{3748C4D5-9985-46f9-9FCE-A188F8BAA2E1}") != -1)
                return true;

            return false;
        }
        #endregion

        #region properties

        #region Class Name

        [Browsable(false)]
        protected internal string _ClassName
        {
            // Reading goes through ClassName, so before device 0 exists it returns the backing
            // field.
            get { return this.ClassName; }
            set
            {
                // When the primary Virtual Device is created it will reference the internal variable __ClassName.
                // So, if this is called before the creation of the primary virtual device I'd better put the class
                // name in the internal variable.
                if (VirtualDevices.Contains((byte)NUMERIC.ZERO))
                {
                    // For now we only change the className for the primary object.
                    VirtualDevices[(byte)NUMERIC.ZERO]._ClassName = value;
                }
                else
                {
                    __ClassName = value;
                }
            }
        }
        private string __ClassName = "";

        [Category("\t\tGeneral")]
        [DisplayName("Class Name")]
        [PropertyOrder(120)]
        [Description("The type of this device.")]
        public string ClassName
        {
            get
            {
                // When the primary Virtual Device is created it will reference the internal variable __ClassName.
                if (VirtualDevices.Contains((byte)NUMERIC.ZERO))
                {
                    // For now we only change the className for the primary object.
                    return VirtualDevices[(byte)NUMERIC.ZERO].ClassName;
                }
                else
                {
                    return __ClassName;
                }
            }
        }
        #endregion Class Name

        #region Class ID

        private ushort _ClassID;

        [Browsable(false)]
        public ushort ClassID
        {
            get { return _ClassID; }
            protected internal set { _ClassID = value; }
        }
        #endregion Class ID

        #region Device Location

        [Browsable(false)]
        [Description("The location of the Device on System View.")]
        public Point LocationHint
        {
            get
            {
                return _locationHint;
            }
            set
            {
                _locationHint = value;
            }
        }
        #endregion Device Location

        #region ItemWidth, ItemHeight, ItemImage

        /// <summary>
        /// The size comes from SystemViewImage, so a product without a cached system image reports
        /// the 200 by 50 fallback bitmap.
        /// </summary>
        [Browsable(false)]
        public int ItemWidth
        {
            get
            {
                return SystemViewImage.Width;
            }
        }

        [Browsable(false)]
        public int ItemHeight
        {
            get
            {
                return SystemViewImage.Height;
            }
        }

        [Browsable(false)]
        public Image ItemImage
        {
            get
            {
                return SystemViewImage;
            }
        }
        #endregion

        #region Product Index, Product Group

        /// <summary>
        /// Setting this raises NodeProductIndexChanged on every assignment. Control subscribers on
        /// another thread are queued with BeginInvoke and run later; all other subscribers run on
        /// the caller's thread.
        /// </summary>
        [Browsable(false)]
        public virtual byte ProductIndex
        {
            get
            {
                return _ProductIndex;
            }
            set
            {
                _ProductIndex = value;
                if (NodeProductIndexChanged != null)
                {
                    object[] args = new object[]
                {
                    this
                };

                    foreach (Delegate d in NodeProductIndexChanged.GetInvocationList())
                    {
                        NodeProductIndexChangedHandler target = (NodeProductIndexChangedHandler)d;

                        if (typeof(ISynchronizeInvoke).IsAssignableFrom(target.Target.GetType()))
                        {
                            if (((Control)target.Target).InvokeRequired)
                            {
                                if (!((Control)target.Target).Disposing && !((Control)target.Target).IsDisposed)
                                {
                                    if (((Control)target.Target).IsHandleCreated)
                                    {
                                        ((Control)target.Target).BeginInvoke(target, args);
                                    }
                                    else
                                    {
                                        d.DynamicInvoke(args);
                                    }
                                }
                                else
                                {
                                    RenriRa.Log((ushort)NUMERIC.ZERO, logType.Error, logCategory.Debug,
                                        logPriority.Significant, DateTime.Now, "ISynchronizeInvokeable control",
                                        "disposed or being disposed");
                                }
                            }
                            else
                            {
                                target.DynamicInvoke(args);
                            }
                        }
                        else
                        {
                            target.DynamicInvoke(args);
                        }
                    }
                }
            }
        }
        #endregion

        #region SelectionMask
        [Browsable(false)]
        public virtual Rectangle SelectionMask
        {
            get
            {
                return new Rectangle(0, 0, 0, 0);
            }
        }
        #endregion

        #region Product Name

        internal string[] _ProductNames;

        /// <summary>
        /// Indexes the product table directly, so an index at or beyond the number of products
        /// declared in the attribute throws IndexOutOfRangeException.
        /// </summary>
        [Browsable(false)]
        public virtual string ProductName
        {
            get
            {
                return _ProductNames[_ProductIndex];
            }
        }
        #endregion	

        #region Pictures
        /// <summary>
        /// Looked up in the static cache by the current product name; null when the product has no
        /// cache entry.
        /// </summary>
        [Browsable(false)]
        public System.Drawing.Image ToolBoxImage
        {
            get
            {
                ImageCacher imageCache = (ImageCacher)__ImageCacheList[_ProductNames[_ProductIndex]];
                if (imageCache != null)
                {
                    return imageCache.toolbox;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Falls back to a new blank 200 by 50 bitmap, created on each call, when the product names
        /// or the cached system image are missing.
        /// </summary>
        [Browsable(false)]
        public virtual System.Drawing.Image SystemViewImage
        {
            get
            {
                if (_ProductNames != null)
                {
                    ImageCacher imageCache = (ImageCacher)__ImageCacheList[_ProductNames[_ProductIndex]];
                    if (imageCache != null && imageCache.system != null)
                        return imageCache.system;
                }

                return new Bitmap(200, 50);
            }
        }

        [Browsable(false)]
        public System.Drawing.Image WiringImage
        {
            get
            {
                ImageCacher imageCache = (ImageCacher)__ImageCacheList[_ProductNames[_ProductIndex]];
                if (imageCache != null)
                {
                    return imageCache.wire;
                }
                else
                {
                    return null;
                }
            }
        }

        [Browsable(false)]
        public System.Drawing.Image TreeViewImage
        {
            get
            {
                ImageCacher imageCache = (ImageCacher)__ImageCacheList[_ProductNames[_ProductIndex]];
                if (imageCache != null)
                {
                    return imageCache.tree;
                }
                else
                {
                    return null;
                }
            }
        }
        #endregion

        #region Messaging
        /// <summary>
        /// Assigning the instance already held, including null over null, does nothing, so handlers
        /// are never attached twice to the same object. A non-null value is stored and every
        /// NetworkReceive handler is attached to it.
        /// </summary>
        [Browsable(false)]
        public IQMessaging Messaging
        {
            get
            {
                return _Messaging;
            }
            set
            {
                if (_Messaging == value)
                {
                    return;
                }

                if (value != null)
                {
                    _Messaging = value;
                    // Subscribe to Callback Notifications
                    _Messaging.ReceiveMultiSvSet += new IQMessaging.ReceiveMultiSvSetHandler(NetworkReceive_MultiSvSet);
                    _Messaging.ReceiveMultiObjectSvSet += new IQMessaging.ReceiveMultiObjectSvSetHandler(NetworkReceive_MultiObjectSvSet);
                    _Messaging.ReceiveMultiSvSetPercent += new IQMessaging.ReceiveMultiSvSetPercentHandler(NetworkReceive_MultiSvSetPercent);
                    _Messaging.ReceiveMultiSvGet += new IQMessaging.ReceiveMultiSvGetHandler(NetworkReceive_MultiSvGet);
                    _Messaging.ReceiveMultiSvGetInfo += new IQMessaging.ReceiveMultiSvGetInfoHandler(NetworkReceive_MultiSvGetInfo);
                    _Messaging.ReceiveMultiSvGetPercent += new IQMessaging.ReceiveMultiSvGetPercentHandler(NetworkReceive_MultiSvGetPercent);
                    _Messaging.ReceiveMultiSvGetPercentInfo += new IQMessaging.ReceiveMultiSvGetPercentInfoHandler(NetworkReceive_MultiSvGetPercentInfo);
                    _Messaging.ReceiveMultiSvGetValueString += new IQMessaging.ReceiveMultiSvGetValueStringHandler(NetworkReceive_MultiSvGetValueString);
                    _Messaging.ReceiveMultiSvGetValueStringInfo += new IQMessaging.ReceiveMultiSvGetValueStringInfoHandler(NetworkReceive_MultiSvGetValueStringInfo);
                    _Messaging.ReceiveMultiSvBump += new IQMessaging.ReceiveMultiSvBumpHandler(NetworkReceive_MultiSvBump);
                    _Messaging.ReceiveMultiSvBumpPercent += new IQMessaging.ReceiveMultiSvBumpPercentHandler(NetworkReceive_MultiSvBumpPercent);

                    _Messaging.ReceiveRequestAddress += new IQMessaging.ReceiveRequestAddressHandler(NetworkReceive_RequestAddress);
                    _Messaging.ReceiveAddressUsed += new IQMessaging.ReceiveAddressUsedHandler(NetworkReceive_AddressUsed);

                    _Messaging.ReceiveMultiSvGetAttributes += new IQMessaging.ReceiveMultiSvGetAttributesHandler(NetworkReceive_MultiSvGetAttributes);
                    _Messaging.ReceiveMultiSvGetAttributesInfo += new IQMessaging.ReceiveMultiSvGetAttributesInfoHandler(NetworkReceive_MultiSvGetAttributesInfo);
                    _Messaging.ReceiveMultiSvSetAttributes += new IQMessaging.ReceiveMultiSvSetAttributesHandler(NetworkReceive_MultiSvSetAttributes);
                    _Messaging.ReceiveGetAttributes += new IQMessaging.ReceiveGetAttributesHandler(NetworkReceive_GetAttributes);
                    _Messaging.ReceiveGetAttributesInfo += new IQMessaging.ReceiveGetAttributesInfoHandler(NetworkReceive_GetAttributesInfo);
                    _Messaging.ReceiveSetAttributes += new IQMessaging.ReceiveSetAttributesHandler(NetworkReceive_SetAttributes);

                    _Messaging.ReceiveMultiSvSubscribe += new IQMessaging.ReceiveMultiSvSubscribeHandler(NetworkReceive_MultiSvSubscribe);
                    _Messaging.ReceiveMultiSvSubscribeString += new IQMessaging.ReceiveMultiSvSubscribeStringHandler(NetworkReceive_MultiSvSubscribeString);
                    _Messaging.ReceiveMultiSvSubscribePercent += new IQMessaging.ReceiveMultiSvSubscribePercentHandler(NetworkReceive_MultiSvSubscribePercent);
                    _Messaging.ReceiveMultiSvUnsubscribe += new IQMessaging.ReceiveMultiSvUnsubscribeHandler(NetworkReceive_MultiSvUnsubscribe);

                    _Messaging.ReceiveSvSubscribeAll += new IQMessaging.ReceiveSvSubscribeAllHandler(NetworkReceive_SvSubscribeAll);
                    _Messaging.ReceiveSvUnsubscribeAll += new IQMessaging.ReceiveSvUnsubscribeAllHandler(NetworkReceive_SvUnsubscribeAll);

                    _Messaging.ReceiveSubscribeEventLog += new IQMessaging.ReceiveSubscribeEventLogHandler(NetworkReceive_SubscribeEventLog);
                    _Messaging.ReceiveEventLogSubscriptionData += new IQMessaging.ReceiveEventLogSubscriptionDataHandler(NetworkReceive_EventLogSubscriptionData);

                    _Messaging.ReceiveCreateVD += new IQMessaging.ReceiveCreateVDHandler(NetworkReceive_CreateVD);
                    _Messaging.ReceiveEndCreateVD += new IQMessaging.ReceiveEndCreateVDHandler(NetworkReceive_EndCreateVD);
                    _Messaging.ReceiveDescribeVD += new IQMessaging.ReceiveDescribeVDHandler(NetworkReceive_DescribeVD);

                    _Messaging.ReceiveGetVdList += new IQMessaging.ReceiveGetVdListHandler(NetworkReceive_GetVdList);
                    _Messaging.ReceiveGetVdListInfo += new IQMessaging.ReceiveGetVdListInfoHandler(NetworkReceive_GetVdListInfo);

                    _Messaging.ReceiveSetSvList += new IQMessaging.ReceiveSetSvListHandler(NetworkReceive_SetSvList);
                    _Messaging.ReceiveGetSvList += new IQMessaging.ReceiveGetSvListHandler(NetworkReceive_GetSvList);
                    _Messaging.ReceiveGetSvListInfo += new IQMessaging.ReceiveGetSvListInfoHandler(NetworkReceive_GetSvListInfo);

                    _Messaging.ReceiveGetObjectList += new IQMessaging.ReceiveGetObjectListHandler(NetworkReceive_GetObjectList);
                    _Messaging.ReceiveGetObjectListInfo += new IQMessaging.ReceiveGetObjectListInfoHandler(NetworkReceive_GetObjectListInfo);
                    _Messaging.ReceiveSetObjectList += new IQMessaging.ReceiveSetObjectListHandler(NetworkReceive_SetObjectList);

                    _Messaging.ReceiveGetVdIoList += new IQMessaging.ReceiveGetVdIoListHandler(NetworkReceive_GetVdIoList);
                    _Messaging.ReceiveGetVdIoListInfo += new IQMessaging.ReceiveGetVdIoListInfoHandler(NetworkReceive_GetVdIoListInfo);
                    _Messaging.ReceiveSetVdIoList += new IQMessaging.ReceiveSetVdIoListHandler(NetworkReceive_SetVdIoList);

                    _Messaging.ReceiveGetVenueTableInfo += new IQMessaging.ReceiveGetVenueTableInfoHandler(NetworkReceive_GetVenueTableInfo);
                    _Messaging.ReceiveACK += new IQMessaging.ReceiveACKHandler(NetworkReceive_ReceiveACK);
                    _Messaging.ReceiveStoreVenue += new IQMessaging.ReceiveStoreVenueHandler(_Messaging_ReceiveStoreVenue);
                    _Messaging.ReceiveRecallVenue += new IQMessaging.ReceiveRecallVenueHandler(_Messaging_ReceiveRecallVenue);

                    _Messaging.ReceiveRequestEventLog += new IQMessaging.ReceiveRequestEventLogHandler(NetworkReceive_ReceiveRequestEventLog);
                    _Messaging.ReceiveRequestEventLogInfo += new IQMessaging.ReceiveRequestEventLogInfoHandler(NetworkReceive_ReceiveRequestEventLogInfo);
                }
                else
                {
                    // Null detaches the same handlers from the current instance and then clears
                    // the field; Dispose relies on this.
                    _Messaging.ReceiveMultiSvSet -= new IQMessaging.ReceiveMultiSvSetHandler(NetworkReceive_MultiSvSet);
                    _Messaging.ReceiveMultiObjectSvSet -= new IQMessaging.ReceiveMultiObjectSvSetHandler(NetworkReceive_MultiObjectSvSet);
                    _Messaging.ReceiveMultiSvSetPercent -= new IQMessaging.ReceiveMultiSvSetPercentHandler(NetworkReceive_MultiSvSetPercent);
                    _Messaging.ReceiveMultiSvGet -= new IQMessaging.ReceiveMultiSvGetHandler(NetworkReceive_MultiSvGet);
                    _Messaging.ReceiveMultiSvGetInfo -= new IQMessaging.ReceiveMultiSvGetInfoHandler(NetworkReceive_MultiSvGetInfo);
                    _Messaging.ReceiveMultiSvGetPercent -= new IQMessaging.ReceiveMultiSvGetPercentHandler(NetworkReceive_MultiSvGetPercent);
                    _Messaging.ReceiveMultiSvGetPercentInfo -= new IQMessaging.ReceiveMultiSvGetPercentInfoHandler(NetworkReceive_MultiSvGetPercentInfo);
                    _Messaging.ReceiveMultiSvGetValueString -= new IQMessaging.ReceiveMultiSvGetValueStringHandler(NetworkReceive_MultiSvGetValueString);
                    _Messaging.ReceiveMultiSvGetValueStringInfo -= new IQMessaging.ReceiveMultiSvGetValueStringInfoHandler(NetworkReceive_MultiSvGetValueStringInfo);
                    _Messaging.ReceiveMultiSvBump -= new IQMessaging.ReceiveMultiSvBumpHandler(NetworkReceive_MultiSvBump);
                    _Messaging.ReceiveMultiSvBumpPercent -= new IQMessaging.ReceiveMultiSvBumpPercentHandler(NetworkReceive_MultiSvBumpPercent);

                    _Messaging.ReceiveRequestAddress -= new IQMessaging.ReceiveRequestAddressHandler(NetworkReceive_RequestAddress);
                    _Messaging.ReceiveAddressUsed -= new IQMessaging.ReceiveAddressUsedHandler(NetworkReceive_AddressUsed);

                    _Messaging.ReceiveMultiSvGetAttributes -= new IQMessaging.ReceiveMultiSvGetAttributesHandler(NetworkReceive_MultiSvGetAttributes);
                    _Messaging.ReceiveMultiSvGetAttributesInfo -= new IQMessaging.ReceiveMultiSvGetAttributesInfoHandler(NetworkReceive_MultiSvGetAttributesInfo);
                    _Messaging.ReceiveMultiSvSetAttributes -= new IQMessaging.ReceiveMultiSvSetAttributesHandler(NetworkReceive_MultiSvSetAttributes);
                    _Messaging.ReceiveGetAttributes -= new IQMessaging.ReceiveGetAttributesHandler(NetworkReceive_GetAttributes);
                    _Messaging.ReceiveGetAttributesInfo -= new IQMessaging.ReceiveGetAttributesInfoHandler(NetworkReceive_GetAttributesInfo);
                    _Messaging.ReceiveSetAttributes -= new IQMessaging.ReceiveSetAttributesHandler(NetworkReceive_SetAttributes);

                    _Messaging.ReceiveMultiSvSubscribe -= new IQMessaging.ReceiveMultiSvSubscribeHandler(NetworkReceive_MultiSvSubscribe);
                    _Messaging.ReceiveMultiSvSubscribeString -= new IQMessaging.ReceiveMultiSvSubscribeStringHandler(NetworkReceive_MultiSvSubscribeString);
                    _Messaging.ReceiveMultiSvSubscribePercent -= new IQMessaging.ReceiveMultiSvSubscribePercentHandler(NetworkReceive_MultiSvSubscribePercent);
                    _Messaging.ReceiveMultiSvUnsubscribe -= new IQMessaging.ReceiveMultiSvUnsubscribeHandler(NetworkReceive_MultiSvUnsubscribe);

                    _Messaging.ReceiveSvSubscribeAll -= new IQMessaging.ReceiveSvSubscribeAllHandler(NetworkReceive_SvSubscribeAll);
                    _Messaging.ReceiveSvUnsubscribeAll -= new IQMessaging.ReceiveSvUnsubscribeAllHandler(NetworkReceive_SvUnsubscribeAll);

                    _Messaging.ReceiveSubscribeEventLog -= new IQMessaging.ReceiveSubscribeEventLogHandler(NetworkReceive_SubscribeEventLog);
                    _Messaging.ReceiveEventLogSubscriptionData -= new IQMessaging.ReceiveEventLogSubscriptionDataHandler(NetworkReceive_EventLogSubscriptionData);

                    _Messaging.ReceiveCreateVD -= new IQMessaging.ReceiveCreateVDHandler(NetworkReceive_CreateVD);
                    _Messaging.ReceiveEndCreateVD -= new IQMessaging.ReceiveEndCreateVDHandler(NetworkReceive_EndCreateVD);
                    _Messaging.ReceiveDescribeVD -= new IQMessaging.ReceiveDescribeVDHandler(NetworkReceive_DescribeVD);

                    _Messaging.ReceiveGetVdList -= new IQMessaging.ReceiveGetVdListHandler(NetworkReceive_GetVdList);
                    _Messaging.ReceiveGetVdListInfo -= new IQMessaging.ReceiveGetVdListInfoHandler(NetworkReceive_GetVdListInfo);

                    _Messaging.ReceiveSetSvList -= new IQMessaging.ReceiveSetSvListHandler(NetworkReceive_SetSvList);
                    _Messaging.ReceiveGetSvList -= new IQMessaging.ReceiveGetSvListHandler(NetworkReceive_GetSvList);
                    _Messaging.ReceiveGetSvListInfo -= new IQMessaging.ReceiveGetSvListInfoHandler(NetworkReceive_GetSvListInfo);

                    _Messaging.ReceiveGetObjectList -= new IQMessaging.ReceiveGetObjectListHandler(NetworkReceive_GetObjectList);
                    _Messaging.ReceiveGetObjectListInfo -= new IQMessaging.ReceiveGetObjectListInfoHandler(NetworkReceive_GetObjectListInfo);
                    _Messaging.ReceiveSetObjectList -= new IQMessaging.ReceiveSetObjectListHandler(NetworkReceive_SetObjectList);

                    _Messaging.ReceiveGetVdIoList -= new IQMessaging.ReceiveGetVdIoListHandler(NetworkReceive_GetVdIoList);
                    _Messaging.ReceiveGetVdIoListInfo -= new IQMessaging.ReceiveGetVdIoListInfoHandler(NetworkReceive_GetVdIoListInfo);
                    _Messaging.ReceiveSetVdIoList -= new IQMessaging.ReceiveSetVdIoListHandler(NetworkReceive_SetVdIoList);

                    _Messaging.ReceiveGetVenueTableInfo -= new IQMessaging.ReceiveGetVenueTableInfoHandler(NetworkReceive_GetVenueTableInfo);
                    _Messaging.ReceiveACK -= new IQMessaging.ReceiveACKHandler(NetworkReceive_ReceiveACK);
                    _Messaging.ReceiveStoreVenue -= new IQMessaging.ReceiveStoreVenueHandler(_Messaging_ReceiveStoreVenue);
                    _Messaging.ReceiveRecallVenue -= new IQMessaging.ReceiveRecallVenueHandler(_Messaging_ReceiveRecallVenue);

                    _Messaging.ReceiveRequestEventLog -= new IQMessaging.ReceiveRequestEventLogHandler(NetworkReceive_ReceiveRequestEventLog);
                    _Messaging.ReceiveRequestEventLogInfo -= new IQMessaging.ReceiveRequestEventLogInfoHandler(NetworkReceive_ReceiveRequestEventLogInfo);

                    _Messaging = null;
                }
            }
        }
        #endregion

        #region Addressing
        /// <summary>
        /// A new node-level protocol address is built from Address on each call.
        /// </summary>
        [Browsable(false)]
        public IQNetAddress IQAddress
        {
            get
            {
                return new IQNetAddress(Address);
            }
        }

        [DisplayName("Device Address")]
        [PropertyOrder(110)]
        [ReadOnly(true)]
        [Description("The HiQnet address of this device.")]
        [Category("\t\tGeneral")]
        public virtual ushort Address
        {
            get
            {
                return _Address;
            }
            set
            {
                // Invalid or unchanged values are dropped silently by SafeInternalSetAddress.
                SafeInternalSetAddress(value);
            }
        }

        /// <summary>
        /// Tests bit 11 (2048) of CurrentDeviceState, which reads as Normal when there is no
        /// NodeManager.
        /// </summary>
        [Browsable(false)]
        public virtual bool Clipped
        {
            get
            {
                enDeviceState state = CurrentDeviceState;
                if ((state & enDeviceState.Clipping) != 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The protected setter fires NodePresetRecalled on every assignment, even when the number
        /// is unchanged.
        /// </summary>
        [Browsable(false)]
        public virtual ushort PresetNumber
        {
            get
            {
                return _presetNumber;
            }
            protected set
            {
                _presetNumber = value;
                if (NodePresetRecalled != null)
                {
                    NodePresetRecalled(this);
                }
            }
        }

        /// <summary>
        /// Write-only. It applies the address as Address does and also raises NodeAddressChanged
        /// when the address really changed.
        /// </summary>
        [Browsable(false)]
        public virtual ushort AddressSetAndFireNotification
        {
            set
            {
                if (SafeInternalSetAddress(value))
                {
                    if (NodeAddressChanged != null)
                    {
                        NodeAddressChanged(this);
                    }
                }
            }
        }

        /// <summary>
        /// Accepts only a value above 0, below the broadcast address and different from the current
        /// address. The FlatNodes map is re-keyed: moving from 3 to 5 removes the key for 3, stores
        /// 5 in the field, then maps the key for 5 to this node. For 0, the broadcast value or the
        /// same address it returns false and changes nothing.
        /// </summary>
        private bool SafeInternalSetAddress(ushort value)
        {
            if (value > NUMERIC.ZERO && value < IQADDRESS.BROADCAST_ADDR && _Address != value)
            {
                NodeCollectionManager manager = NodeCollectionManager.Instance;
                if (manager != null)
                {
                    HiQnetDeviceKey oldKey = new HiQnetDeviceKey(_Address);
                    manager.FlatNodes.Remove(oldKey);
                }

                this._Address = value;

                if (manager != null)
                {
                    HiQnetDeviceKey newKey = new HiQnetDeviceKey(_Address);
                    manager.FlatNodes[newKey] = this;
                }

                return true;
            }
            return false;
        }
        #endregion

        #region VirtualDevices
        /// <summary>
        /// The setter replaces the whole collection; Dispose disposes whatever collection the field
        /// holds at that time.
        /// </summary>
        [Browsable(false)]
        public virtual VirtualDeviceCollection VirtualDevices
        {
            get
            {
                return _VirtualDevices;
            }
            set
            {
                _VirtualDevices = value;
            }
        }
        #endregion	

        #region Device Components Interfaces

        /// <summary>
        /// Each interface accessor here is this node cast to the interface, null when the concrete
        /// class does not implement it. They are virtual, so a derived node may return a different
        /// object.
        /// </summary>
        [Browsable(false)]
        public virtual IPanelPresetSupport PanelPresetInterface
        {
            get
            {
                return this as IPanelPresetSupport;
            }
        }

        /// <summary>
        /// Indicates if this device has the ScheduledDeviceInterface
        /// </summary>
        [Browsable(false)]
        public virtual IScheduledDeviceInterface SchedulerInterface
        {
            get
            {
                return (this as IScheduledDeviceInterface);
            }
        }

        [Browsable(false)]
        public virtual ILockFrontPanel LockFrontPanelInterface
        {
            get
            {
                return (this as ILockFrontPanel);
            }
        }

        [Browsable(false)]
        public virtual IEthernetAVB EthernetAVB
        {
            get
            {
                return (this as IEthernetAVB);
            }
        }

        [Browsable(false)]
        public virtual IMediaChannels MediaChannels
        {
            get
            {
                return (this as IMediaChannels);
            }
        }

        /// <summary>
        /// Returns false in this class. When true, Synchronize goes ahead even if IsNewConfig
        /// returns false.
        /// </summary>
        [Browsable(false)]
        public virtual bool SupportACForcedSend
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Indicates the platform that this node belongs to.
        /// </summary>
        [Browsable(false)]
        public string Brand
        {
            get
            {
                return this.ProductInfo.Brand;
            }
        }

        /// <summary>
        /// Indicates the family that this node belongs to.
        /// </summary>
        [Browsable(false)]
        public string Family
        {
            get
            {
                return this.ProductInfo.DeviceInfo.Family;
            }
        }

        /// <summary>
        /// Indicates the model that this node belongs to.
        /// </summary>
        [Browsable(false)]
        public string Model
        {
            get
            {
                return this.ProductInfo.DeviceInfo.Model;
            }
        }
        #endregion
        #endregion properties

        #region Send and Request Data

        /// <summary>
        /// Pushes every virtual device to the device; this base version ignores SendWithPresets.
        /// </summary>
        public virtual void SendData(bool SendWithPresets)
        {
            foreach (VirtualDevice vd in VirtualDevices)
            {
                vd.SendVirtualDevice();
            }
        }

        /// <summary>
        /// Starts the receive sequence. SendGetVirtualDevices raises Busy and asks the device for
        /// its virtual-device list, and the reply arrives in ReceiveGetVdListInfo.
        /// </summary>
        public virtual void RequestData()
        {
            SendGetVirtualDevices();
        }
        /// <summary>
        /// Runs RequestData on a new thread named "RequestData" and does not wait for it.
        /// </summary>
        private void _RequestData()
        {
            ThreadStart thr = new ThreadStart(this.RequestData);
            Thread check = new Thread(thr);
            check.Name = "RequestData";
            check.Start();
        }

        /// <summary>
        /// Unboxes the thread argument, which must be a bool.
        /// </summary>
        private void __SendData(object o)
        {
            SendData((bool)o);
        }
        /// <summary>
        /// Runs SendData on a new thread named "SendData" and does not wait for it.
        /// </summary>
        private void _SendData(bool SendWithPresets)
        {
            ParameterizedThreadStart thr = new ParameterizedThreadStart(__SendData);
            Thread check = new Thread(thr);
            check.Name = "SendData";
            check.Start(SendWithPresets);
        }

        /// <summary>
        /// The base version reports every configuration as new, so Synchronize always consults
        /// GetSyncType for an online node.
        /// </summary>
        public virtual bool IsNewConfig(byte[] LocalConfigState, byte[] RemoteConfigState)
        {
            return true;
        }
        /// <summary>
        /// Decides the sync direction for an online node. It re-enters itself on the
        /// NodeCollectionManager synchronizer thread with a blocking Invoke, asks GetSyncType which
        /// way to sync, and finally releases the busy mark the constructor placed.
        /// </summary>
        public void Synchronize(GetSyncTypeFunc GetSyncType, SyncReasonType syncReason,
                                FileLoadReasonSubtype fileLoadReason)
        {
            //
            // See if they called us to cancel the sync this node
            //
            if (_isDisposed)
            {
                return;
            }

            //
            // We want to always sync from a constructor thread.  If we are
            // not already on the correct thread, we should call this procedure
            // (again) from the constructor thread and when we return, just close.
            //
            if (NodeCollectionManager.Synchronizer != null && NodeCollectionManager.Synchronizer.InvokeRequired)
            {
                //
                // Call this procedure again, this time from the constructor thread.
                //
                NodeCollectionManager.Synchronizer.Invoke(
                        new SyncFuncDelegate(Synchronize),
                        new object[] { GetSyncType, syncReason, fileLoadReason });

                //
                // We don't need to do anything more.
                //
                return;
            }

            // 
            // Continue to set up the virtual devices based on the online
            // state.  We should just get called once to synchronize with the
            // online node.
            //
            if (this.Online)
            {
                // Always true with the base IsNewConfig.
                if (this.IsNewConfig(this.NodeManager.ConfigState, this.NodeManager.RemoteConfigState) || this.SupportACForcedSend)
                {
                    SyncType syncType = GetSyncType(this, syncReason, fileLoadReason);
                    switch (syncType)
                    {
                        case SyncType.ClearBusy:
                            break;

                        case SyncType.Receive:
                            RenriRa.Trace((int)LogLevel.L3, "SyncType RequestData() Called (" + this.Address + ")");
                            // If the constructor's mark has already been released but the count is
                            // still above zero, the count is forced to zero without a
                            // notification, so the Busy raised by RequestData starts from a clean
                            // count.
                            if (!this._ConstructorSetBusy && this._busycount != NUMERIC.ZERO)
                            {
                                // This condition should not happen.
                                // But, it will help to reset the busy count back to zero.
                                RenriRa.Log(
                                    this.Address,
                                    logType.Warning,
                                    logCategory.Debug,
                                    logPriority.Normal,
                                    DateTime.Now,
                                    "Synchronize.Receive:",
                                    "_busycount==" + this._busycount.ToString());
                                this._busycount = NUMERIC.ZERO;
                            }
                            this.RequestData();
                            break;
                        case SyncType.Send:
                            RenriRa.Trace((int)LogLevel.L3,
                                          "SyncType SendData(false) Called (" + this.Address + ")");
                            this.SendData(false);
                            break;
                        case SyncType.SendWithPresets:
                            RenriRa.Trace((int)LogLevel.L3, "SyncType SendData(true) Called (" + this.Address + ")");
                            this.SendData(true);
                            break;
                        case SyncType.None:
                            {
                                RenriRa.Trace((int)LogLevel.L3, "SyncType none Called");
                                // Returns before the release of the constructor mark below, so on
                                // this path the node stays busy until BusyClear or a later
                                // Synchronize releases it.
                                return;
                            }
                    }
                }
            }

            // Releases exactly the one increment from the constructor; ClearBusy, offline nodes
            // and the other sync types all end here. For example, with Receive: the constructor
            // gives 1, SendGetVirtualDevices makes it 2, this release brings it to 1, and the
            // device's replies bring it to 0.
            if (this._ConstructorSetBusy)
            {
                this._ConstructorSetBusy = false;
                this.Busy = false;
            }
        }
        #endregion

        #region Group Management Methods
        /// <summary>
        /// The value is stored first. Going online copies the discovered node's software version
        /// into the NodeManager and subscribes to the device's event log and to all state variables
        /// at the maximum meter rate. The change event is raised for both directions, with control
        /// subscribers queued by BeginInvoke.
        /// </summary>
        [Browsable(false)]
        public virtual bool Online
        {
            get
            {
                return _Online;
            }
            set
            {
                _Online = value;
                if (_Online)
                {
                    NodeCollectionManager manager = NodeCollectionManager.Instance;
                    if (manager != null)
                    {
                        OnlineNode onlineNode = manager.DiscoveryManager.GetOnlineNode(this.Address);
                        if (onlineNode != null)
                        {
                            if (this.NodeManager != null)
                            {
                                this.NodeManager.SoftwareVersion = onlineNode.SoftwareVersion;
                            }
                        }
                    }

                    // Messaging must be set by now for the state-variable subscription below; the
                    // event-log call returns false when Messaging is null.
                    this.SendSubscribeEventLog(RenriRa.MaxMessageLength, (uint)eLogLevel.All);
                    this.SendSvSubscribeAll((byte)eSubscriptionType.SUBSCRIBE_ALL, (ushort)eMeterSubscriptionRate.SUBSCRIPTION_RATE_MAX);
                }

                if (this.NodeOnlineStatusChanged != null)
                {
                    object[] args = new object[] 
                    {
                        this
                    };

                    foreach (Delegate d in this.NodeOnlineStatusChanged.GetInvocationList())
                    {
                        NodeOnlineStatusChangedHandler target = (NodeOnlineStatusChangedHandler)d;

                        if (typeof(ISynchronizeInvoke).IsAssignableFrom(target.Target.GetType()))
                        {
                            if (((Control)target.Target).InvokeRequired)
                            {
                                if (!((Control)target.Target).Disposing && !((Control)target.Target).IsDisposed)
                                {
                                    if (((Control)target.Target).IsHandleCreated)
                                    {
                                        ((Control)target.Target).BeginInvoke(target, args);
                                    }
                                    else
                                    {
                                        d.DynamicInvoke(args);
                                    }
                                }
                                else
                                {
                                    RenriRa.Log((ushort)NUMERIC.ZERO, logType.Error, logCategory.Debug,
                                        logPriority.Significant, DateTime.Now, "ISynchronizeInvokeable control",
                                        "disposed or being disposed");
                                }
                            }
                            else
                            {
                                target.DynamicInvoke(args);
                            }
                        }
                        else
                        {
                            target.DynamicInvoke(args);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads bit 1 &lt;&lt; 3 (8) of NodeManager.DeviceState. The setter returns early when the
        /// bit already matches, so no notification is sent. Otherwise it flips the bit, for example
        /// turning 8192 (Warning) into 8200, and writes the whole value back through
        /// CurrentDeviceState, which fires the NodeManager change notification. The setter needs a
        /// NodeManager.
        /// </summary>
        [Browsable(false)]
        [Description("Indicates if the locate function is running on the physical device.")]
        public virtual bool IsLocateOn
        {
            get
            {
                if (this.NodeManager == null)
                {
                    return false;
                }
                return ((this.NodeManager.DeviceState & (uint)enDeviceState.Locate) != NUMERIC.ZERO);
            }
            set
            {
                if (value)
                {
                    if ((this.NodeManager.DeviceState & (uint)enDeviceState.Locate) != NUMERIC.ZERO)
                    {
                        return;
                    }
                    this.NodeManager.DeviceState |= (uint)enDeviceState.Locate;
                }
                else
                {
                    if ((this.NodeManager.DeviceState & (uint)enDeviceState.Locate) == NUMERIC.ZERO)
                    {
                        return;
                    }
                    this.NodeManager.DeviceState &= (uint)~enDeviceState.Locate;
                }

                this.CurrentDeviceState = (enDeviceState)this.NodeManager.DeviceState;
            }
        }

        /// <summary>
        /// The nesting count behind Busy: each true adds one and each false removes one. Only the
        /// steps from 0 to 1 and from 1 to 0 are announced.
        /// </summary>
        private int _busycount;
        [Browsable(false)]
        public bool Busy
        {
            get
            {
                if (_busycount == NUMERIC.ZERO)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            // For example, true, true, false, false gives counts 1, 2, 1, 0. Notifications come at
            // the first and last step, and UpdateAll runs before the last one. A false at 0 is
            // ignored, so extra releases cannot push the count below zero.
            set
            {
                bool updateLib = false;
                if (value)
                {
                    if (_busycount == NUMERIC.ZERO)
                    {
                        updateLib = true;
                    }
                    _busycount++;
                }
                else if (_busycount > NUMERIC.ZERO)
                {
                    _busycount--;
                    if (_busycount == NUMERIC.ZERO)
                    {
                        // Resend all state variable notifications once the device is no longer busy.
                        updateLib = true;
                        UpdateAll();
                    }
                }

                if (updateLib)
                {
                    NotifyBusyChanged();
                }
            }
        }
        /// <summary>
        /// Same dispatch as the other node events. A control target on another thread gets
        /// BeginInvoke if its handle exists and a direct call if not; a disposed control is logged
        /// and skipped. Other targets run synchronously.
        /// </summary>
        private void NotifyBusyChanged()
        {
            if (this.NodeBusyStatusChanged != null)
            {
                object[] args = new object[]
                {
                    this
                };

                foreach (Delegate d in this.NodeBusyStatusChanged.GetInvocationList())
                {
                    NodeBusyStatusChangedHandler target = (NodeBusyStatusChangedHandler)d;

                    if (typeof(ISynchronizeInvoke).IsAssignableFrom(target.Target.GetType()))
                    {
                        if (((Control)target.Target).InvokeRequired)
                        {
                            if (!((Control)target.Target).Disposing && !((Control)target.Target).IsDisposed)
                            {
                                if (((Control)target.Target).IsHandleCreated)
                                {
                                    ((Control)target.Target).BeginInvoke(target, args);
                                }
                                else
                                {
                                    d.DynamicInvoke(args);
                                }
                            }
                            else
                            {
                                RenriRa.Log((ushort)NUMERIC.ZERO, logType.Error, logCategory.Debug,
                                    logPriority.Significant, DateTime.Now, "ISynchronizeInvokeable control",
                                    "disposed or being disposed");
                            }
                        }
                        else
                        {
                            target.DynamicInvoke(args);
                        }
                    }
                    else
                    {
                        target.DynamicInvoke(args);
                    }
                }
            }
        }
        // This method is to fire state variable change notifications in a recursive manner to get around the .Net Bug where
        // you can't access stateVariables contained within forms/controls.
        private void UpdateObject(Object o)
        {
            // Replays every change kind except Disposed for each state variable of o, then
            // recurses into the child objects. Children are copied with ToArray first, so changes
            // to the collection during notifications do not disturb the loop.
            foreach (StateVariable sv in o.StateVariables.Collection)
            {
                foreach (eSvChangeType change in Enum.GetValues(typeof(eSvChangeType)))
                {
                    if (change != eSvChangeType.Disposed)
                    {
                        sv.FireAppNotification(this, change);
                    }
                }
            }

            foreach (Object child in o.Objects.Collection.ToArray())
            {
                UpdateObject(child);
            }
        }

        /// <summary>
        /// Tells InUpdateAll subscribers whether a full replay is starting (true) or has finished
        /// (false).
        /// </summary>
        public class UpdateAllEventArgs : EventArgs
        {
            private bool _inUpdateAll;
            public bool InUpdateAll
            {
                get
                {
                    return _inUpdateAll;
                }
            }

            public UpdateAllEventArgs(bool inUpdateAll)
            {
                _inUpdateAll = inUpdateAll;
            }
        }
        public delegate void InUpdateAllHandler(object sender, UpdateAllEventArgs e);
        public event InUpdateAllHandler InUpdateAll;
        /// <summary>
        /// Replays all state-variable notifications for every virtual device on the synchronizer
        /// thread. When called from another thread it queues itself with BeginInvoke and returns at
        /// once, so the replay happens later. InUpdateAll brackets the replay with true and then
        /// false.
        /// </summary>
        private void UpdateAll()
        {
            ISynchronizeInvoke sync = NodeCollectionManager.Synchronizer;
            if (sync != null && sync.InvokeRequired)
            {
                sync.BeginInvoke(
                    new VoidFunctionDelegate(this.UpdateAll), new object[0]);
                return;
            }
            if (InUpdateAll != null)
            {
                InUpdateAll(this, new UpdateAllEventArgs(true));
            }

            // Put the collection into an ArrayList so that we can use the UpdateObject method and avoid the Enumerator Error: InvalidOperationException 
            // The UI thread can interfear while we are making these calls and we need to circumvent the enumerator with the use of the array list.
            ArrayList list = new ArrayList();
            foreach (VirtualDevice vd in this.VirtualDevices)
            {
                list.Add(vd);
            }

            // Now do the update.
            foreach (VirtualDevice vd in list)
            {
                UpdateObject(vd);
            }
            if (InUpdateAll != null)
            {
                InUpdateAll(this, new UpdateAllEventArgs(false));
            }
        }

        /// <summary>
        /// Forces the count and the constructor mark to zero whatever requests are outstanding. It
        /// always replays notifications, but announces the change only if the node had been busy: a
        /// count of 3 goes to 0 with one NotifyBusyChanged, while a count of 0 gets only the
        /// replay.
        /// </summary>
        public void BusyClear()
        {
            bool updateLib = !(_busycount == NUMERIC.ZERO);

            _busycount = NUMERIC.ZERO;
            _ConstructorSetBusy = false;

            UpdateAll();
            if (updateLib)
            {
                NotifyBusyChanged();
            }
        }

        /// <summary>
        /// Virtual capability flags that return true in this class.
        /// </summary>
        public virtual bool SupportsMute()
        {
            return true;
        }

        public virtual bool SupportsDeviceFiles()
        {
            return true;
        }

        public virtual bool SupportsCustomMonitorPanel()
        {
            return true;
        }
        #endregion

        #region Protocol Data Handling

        /// <summary>
        /// Asks each virtual device to send all of its state variables.
        /// </summary>
        public virtual void SendAllStateVariables()
        {
            foreach (VirtualDevice vd in VirtualDevices)
            {
                vd.SendAllStateVariables();
            }
        }

        /// <summary>
        /// Raises Busy before sending, and ReceiveGetVdListInfo lowers it when the list arrives.
        /// Messaging must be set.
        /// </summary>
        public virtual bool SendGetVirtualDevices()
        {
            Busy = true;

            return Messaging.SendGetVDList(string.Empty, IQAddress);
        }

        /// <summary>
        /// Passes a node-0 address as the first argument and this node's address as the
        /// destination; returns whether the send succeeded. Messaging must be set.
        /// </summary>
        public virtual bool SendSvSubscribeAll(byte SubscribeType, ushort SensorRate)
        {
            bool ret = false;
            if (Messaging.SendSvSubscribeAll(new IQNetAddress((ushort)0), SubscribeType, SensorRate, true, this.IQAddress))
            {
                ret = true;
            }
            return ret;
        }

        public virtual bool SendSvUnSubscribeAll(byte SubscribeType)
        {
            bool ret = false;
            if (Messaging.SendSvUnSubscribeAll(new IQNetAddress((ushort)0), SubscribeType, this.IQAddress))
            {
                ret = true;
            }
            return ret;
        }

        public bool SendGetVdList(string WorkGroupPath)
        {
            return Messaging.SendGetVDList(WorkGroupPath, this.IQAddress);
        }

        /// <summary>
        /// Replies with this node's list: one VD_DATA of index and class ID per virtual device, in
        /// collection order.
        /// </summary>
        public bool SendGetVdListInfo(string WorkgroupPath)
        {
            VD_DATA[] vds = new VD_DATA[VirtualDevices.Count];

            int i = 0;
            foreach (VirtualDevice vd in VirtualDevices)
            {
                vds[i++] = new VD_DATA(vd.Index, vd.ClassID);
            }

            return Messaging.SendGetVDListInfo(WorkgroupPath, vds, this.IQAddress);
        }

        /// <summary>
        /// Both event-log calls return false without sending when Messaging is null.
        /// </summary>
        public bool SendSubscribeEventLog(ushort MaxMessageLength, uint InterestMask)
        {
            if (Messaging == null)
            {
                return false;
            }
            return Messaging.SendSubscribeEventLog(MaxMessageLength, InterestMask, this.IQAddress);
        }
        public bool SendUnsubscribeEventLog(uint InterestMask)
        {
            if (Messaging == null)
            {
                return false;
            }
            return Messaging.UnsubscribeEventLog(InterestMask, this.IQAddress);
        }

        #endregion Protocol Load and Save

        #region Protocol Notifications

        /// <summary>
        /// The protocol hooks below are empty defaults for derived devices, except
        /// ReceiveGetVdList, which answers with SendGetVdListInfo.
        /// </summary>
        public virtual void ReceiveSvSubscribeAll(IQNetAddress Addr, byte Type, ushort Rate)
        {
        }

        public virtual void ReceiveSvUnsubscribeAll(IQNetAddress Addr, byte Type)
        {
        }

        public virtual void ReceiveSubscribeEventLog(ushort MaxMessageSize, uint InterestMask)
        {
        }

        /// <summary>
        /// Priority 0 gives Info, 1 Warning and 2 Error; any other byte, such as 7, falls back to
        /// Info.
        /// </summary>
        private logType MapEventToLogType(byte Priority)
        {
            switch (Priority)
            {
                case 0:
                    return logType.Info;
                case 1:
                    return logType.Warning;
                case 2:
                    return logType.Error;
            }
            return logType.Info;
        }
        /// <summary>
        /// Logs each subscribed entry against this node's address with the mapped type, stamped
        /// with the local time of receipt rather than the entry's own time.
        /// </summary>
        public virtual void ReceiveEventLogSubscriptionData(EventLogData[] Events)
        {
            foreach (EventLogData Entry in Events)
            {
                RenriRa.Log(Address,
                    MapEventToLogType(Entry.Priority),
                    logCategory.Operation, logPriority.Trivial, DateTime.Now,
                    "Subcribed Error Log Data",
                    Entry.Info + "\r\nDetails:  " + Entry.ToString());
            }
        }

        public virtual void ReceiveCreateVD()
        {
        }

        public virtual void ReceiveEndCreateVD()
        {
        }

        public virtual void ReceiveGetVdList(string WorkgroupPath)
        {
            SendGetVdListInfo(WorkgroupPath);
        }

        public virtual void ReceiveEndCreateVDACK(byte vdIndex)
        {
        }

        public virtual void ReceiveEndDescribeVDACK(byte vdIndex)
        {
        }

        /// <summary>
        /// Only the two virtual-device acknowledgements are handled. An end-describe
        /// acknowledgement is also passed to NetworkReceive_DescribeVD; when its flags carry the
        /// ACK bit, that lowers Busy once, matching the Busy raised for that device in
        /// SendGetVirtualDevice.
        /// </summary>
        public virtual void ReceiveACK(IQNetHeader Header)
        {
            switch ((METHODS)Header.Method)
            {
                case METHODS.IQMETHOD_END_CREATE_VD_ACK:
                    ReceiveEndCreateVDACK(Header.Src.vd);
                    break;
                case METHODS.IQMETHOD_END_DESCRIBE_VD_ACK:
                    ReceiveEndDescribeVDACK(Header.Src.vd);
                    NetworkReceive_DescribeVD(Header.Dest, Header.Src, Header.Flags);
                    break;
            }
        }

        /// <summary>
        /// For a non-zero index, rebuilds the virtual device from the factory, replacing any
        /// existing one, asks the device to describe it, and raises Busy until the describe
        /// acknowledgement arrives. Index 0 is the NodeManager, which is kept and refreshed by
        /// requesting all its attributes. Errors here are logged, not thrown.
        /// </summary>
        public virtual void SendGetVirtualDevice(ushort classId, byte vdIndex)
        {
            try
            {
                if (vdIndex != NUMERIC.ZERO)
                {
                    this.VirtualDevices.Remove(vdIndex);
                    this.VirtualDevices.Add(this.VirtualDeviceFactory(classId, vdIndex));
                    this.VirtualDevices[vdIndex].SendDescribeVD();
                    this.Busy = true;
                }
                else
                {
                    this.NodeManager.SendGetAllAttributes();
                }
            }
            catch (System.Exception e)
            {
                RenriRa.Log(0, logType.Warning, logCategory.Debug, logPriority.Normal, DateTime.Now, "VirtualDeviceFactory", e.ToString());
            }
        }

        /// <summary>
        /// Same sequence without the class ID and without exception handling, so errors reach the
        /// caller.
        /// </summary>
        public virtual void SendGetVirtualDevice(byte vdIndex)
        {
            if (vdIndex != NUMERIC.ZERO)
            {
                this.VirtualDevices.Remove(vdIndex);
                VirtualDevice vd = this.VirtualDeviceFactory(vdIndex);
                this.VirtualDevices.Add(vd);
                this.VirtualDevices[vdIndex].SendDescribeVD();
                this.Busy = true;
                return;
            }
            this.NodeManager.SendGetAllAttributes();
        }

        /// <summary>
        /// Requests each listed virtual device, then releases the Busy raised by
        /// SendGetVirtualDevices. For example, a list of 0, 1 and 2 adds two (for devices 1 and 2)
        /// and removes one, so the node stays busy until both describe acknowledgements arrive.
        /// </summary>
        public virtual void ReceiveGetVdListInfo(string WorkgroupaPath, VD_DATA[] vds)
        {
            for (int i = 0; i < vds.Length; i++)
            {
                SendGetVirtualDevice(vds[i].ClassID, vds[i].Index);
            }
            Busy = false;   // the list SendGetVirtualDevices asked for is here
        }

        /// <summary>
        /// Ignores other nodes and null or empty lists. The entries go to the overridable
        /// ReceivedEventLogData first, and then each is logged with the device's own timestamp.
        /// Priorities 0 to 2 set the type and log priority; other values leave the LogEntry
        /// defaults.
        /// </summary>
        private void NetworkReceive_ReceiveRequestEventLogInfo(EventLogData[] entries, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }

            if (entries == null || entries.Length == 0)
            {
                return;
            }

            ReceivedEventLogData(entries);

            foreach (EventLogData data in entries)
            {
                LogEntry msg = new LogEntry();
                msg.Node = Src.node;
                msg.DateTime = data.DateTime;
                switch (data.Priority)
                {
                    case 0:
                        msg.Type = logType.Info;
                        msg.Priority = logPriority.Trivial;
                        break;
                    case 1:
                        msg.Type = logType.Warning;
                        msg.Priority = logPriority.Normal;
                        break;
                    case 2:
                        msg.Type = logType.Error;
                        msg.Priority = logPriority.Significant;
                        break;
                }
                msg.Category = logCategory.Operation;
                msg.EventName = "Received Device Log Message";
                msg.EventDetail = data.ToString();
                RenriRa.Log(msg);
            }
        }

        /// <summary>
        /// Only logs that the request arrived.
        /// </summary>
        private void NetworkReceive_ReceiveRequestEventLog(IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            // Logs that RequestEventLog was received as well as RequestEventLogInfo
            RenriRa.Log(Src.node, logType.Error, logCategory.Debug, logPriority.Significant, DateTime.Now, "RequestEventLog Received", "RequestEventLog Received");
        }

        /// <summary>
        /// Reads NodeManager.DeviceState as flags, or Normal when there is no NodeManager. The
        /// setter writes the raw value and fires the DeviceState change notification, so it needs a
        /// NodeManager.
        /// </summary>
        [Browsable(false)]
        public virtual enDeviceState CurrentDeviceState
        {
            get
            {
                // This value is initialized in the constructor.
                if (this.NodeManager == null)
                {
                    return enDeviceState.Normal;
                }
                else
                {
                    return (enDeviceState)(this.NodeManager.DeviceState);
                }
            }
            set
            {
                // If another ID were used for the device state this function would have to support
                // multiple state variables. It is the responsability of the node manager to decide
                // which SVs or Attributes to modify.

                // This value is initialized in the constructor.
                this.NodeManager.DeviceState = (uint)value;
                this.NodeManager.FireChangeNotification(this, this.NodeManager.SvDesc.DeviceState);
            }
        }

        private void NetworkReceive_RequestAddress(ushort Address, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != Address)
            {
                return;
            }
            _LastFlags = Flags;
            RenriRa.Trace((int)LogLevel.L3, "Missing body");
        }

        private void NetworkReceive_AddressUsed(IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            RenriRa.Trace((int)LogLevel.L3, "Missing body");
        }

        // Set an Attribute
        private void NetworkReceive_MultiSvSet(SV_DATA_VAL[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            // Most handlers below follow this pattern: drop messages whose source node is not this
            // device, store the flags, resolve the full source address to an object with
            // FindObjectByAddress, and pass the payload to it, tracing when no object matches.
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvSet(SVs);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        /// <summary>
        /// Public, unlike the handlers around it, but it filters and dispatches the same way.
        /// </summary>
        public void NetworkReceive_MultiObjectSvSet(OBJ_SV_LIST[] OsSvList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiObjectSvSet(OsSvList);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        private void NetworkReceive_MultiSvSetPercent(SV_DATA_PERCENT[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvSetPercent(SVs);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        // Request an Attribute
        private void NetworkReceive_MultiSvGet(ushort[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvGet(SVs);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        // Response to an Attribute Request
        private void NetworkReceive_MultiSvGetInfo(SV_DATA_VAL[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvGetInfo(SVs);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        // Request an Attribute As percentage
        private void NetworkReceive_MultiSvGetPercent(ushort[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvGetPercent(SVs);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        // Response to an Attribute Request, As percentage
        private void NetworkReceive_MultiSvGetPercentInfo(SV_DATA_PERCENT[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;

            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvGetPercentInfo(SVs);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        // Request an Attribute As string
        private void NetworkReceive_MultiSvGetValueString(ushort[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvGetValueString(SVs);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        // Response to an Attribute Request, As string
        private void NetworkReceive_MultiSvGetValueStringInfo(SV_DATA_STRING[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvGetValueStringInfo(SVs);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        private void NetworkReceive_MultiSvBump(SV_DATA_VAL[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvBump(SVs);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        private void NetworkReceive_MultiSvBumpPercent(SV_DATA_PERCENT[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvBumpPercent(SVs);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        // Request Attributes
        private void NetworkReceive_MultiSvGetAttributes(MULTI_ATTRIB_LIST_DATA[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvGetAttributes(Attributes);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        // Response to an Attribute Request
        private void NetworkReceive_MultiSvGetAttributesInfo(MULTI_ATTRIB_LIST_INFO[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags, IQFRAME frame)
        {
            // Attribute info is applied only while the node is online; replies that arrive after
            // it went offline are dropped.
            if (Src.node != this.Address || !this.Online)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvGetAttributesInfo(Attributes, frame);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        private void NetworkReceive_MultiSvSetAttributes(MULTI_ATTRIB_LIST_INFO[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags, IQFRAME frame)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvSetAttributes(Attributes, frame);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        /// <summary>
        /// Only stores the flags; the request is not answered here.
        /// </summary>
        private void NetworkReceive_GetAttributes(ushort[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
        }

        // Response to an Attribute Request
        private void NetworkReceive_GetAttributesInfo(ATTRIB_DATA[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            // Online-only, like the multi form. Fault attributes are checked before the payload
            // reaches the addressed object, and that check runs even when no object matches.
            if (Src.node != this.Address || !this.Online)
            {
                return;
            }
            _LastFlags = Flags;

            ProcessNodeFaultAttributes(Attributes);

            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveSetAttributes(Attributes);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        /// <summary>
        /// Compares each received attribute with every configured fault item; a match sets the
        /// item's Value from the attribute value and the item's mask through Bit.Get.
        /// FaultAttributeChange fires once, after the whole pass, if anything matched. Nothing
        /// happens when no fault items are configured.
        /// </summary>
        protected void ProcessNodeFaultAttributes(ATTRIB_DATA[] Attributes)
        {
            bool fire = false;

            if (this._faultAttributeItems.Count > NUMERIC.ZERO)
            {
                foreach (ATTRIB_DATA data in Attributes)
                {
                    foreach (NodeFaultAttributeItem nfai in this._faultAttributeItems)
                    {
                        if (nfai.NodeFaultAttribute.AttribID == data.ID)
                        {
                            nfai.Value = Bit.Get((uint)data.Val, (byte)nfai.NodeFaultAttribute.Mask);
                            fire = true;
                        }
                    }
                }

                if (fire && this.FaultAttributeChange != null)
                {
                    this.FaultAttributeChange(this);
                }
            }
        }

        /// <summary>
        /// Empty hook for derived devices.
        /// </summary>
        public virtual void SendDeviceEventInitialState()
        {
        }

        // Set an Attribute
        //
        private void NetworkReceive_SetAttributes(ATTRIB_DATA[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveSetAttributes(Attributes);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        // Subscribe to a Device Attribute
        private void NetworkReceive_MultiSvSubscribe(SUBSCRIBE_DATA[] List, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvSubscribe(List);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        // This is a duplicate of the MultiSvSubscribe method but for clients running the 1.3 spec
        private void NetworkReceive_MultiSvSubscribeString(IQNetAddress Addr, ushort[] SubscriptionList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvSubscribeString(Addr, SubscriptionList);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        private void NetworkReceive_MultiSvSubscribePercent(SUBSCRIBE_DATA[] SubscriptionsList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                // The percent variant also passes the addresses and flags on to the object.
                o.ReceiveMultiSvSubscribePercent(SubscriptionsList, Dest, Src, Flags);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        private void NetworkReceive_MultiSvUnsubscribe(IQNetAddress Addr, ushort[] SubscriptionList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveMultiSvUnsubscribe(Addr, SubscriptionList);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        private void NetworkReceive_SvSubscribeAll(IQNetAddress Addr, byte Type, ushort Rate, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;

            // The subscribe-all, event-log and virtual-device handlers call this node's own
            // overridable Receive methods instead of resolving an object.
            ReceiveSvSubscribeAll(Addr, Type, Rate);
            return;
        }

        private void NetworkReceive_SvUnsubscribeAll(IQNetAddress Addr, byte Type, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;

            ReceiveSvUnsubscribeAll(Addr, Type);
            return;
        }

        private void NetworkReceive_SubscribeEventLog(ushort MaxMessageSize, uint InterestMask, IQNetAddress Dest, IQNetAddress Src, ushort flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = flags;

            ReceiveSubscribeEventLog(MaxMessageSize, InterestMask);
            return;
        }

        private void NetworkReceive_EventLogSubscriptionData(EventLogData[] Events, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;

            ReceiveEventLogSubscriptionData(Events);
            return;
        }

        private void NetworkReceive_CreateVD(IQNetAddress Dest, IQNetAddress Src, ushort Flags, byte VdAddr, ushort VdClassId, byte StoreAction, byte DataType, ushort StoreId)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            ReceiveCreateVD();
        }

        private void NetworkReceive_EndCreateVD(IQNetAddress Dest, IQNetAddress Src, ushort Flags, byte VdAddr)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;

            ReceiveEndCreateVD();
            return;
        }

        private void NetworkReceive_DescribeVD(IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;

            // An acknowledgement only lowers Busy. A describe request itself goes to the addressed
            // virtual device, and other object types are ignored.
            if ((Flags & FLAGS.IQMSGFLAG_ACK) == FLAGS.IQMSGFLAG_ACK)
            {
                this.Busy = false; // This method has sideeffects
                return;
            }

            Object o = FindObjectByAddress(Src);
            if (o != null)
            {
                if (o is VirtualDevice)
                {
                    ((VirtualDevice)o).ReceiveDescribeVD();
                }
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        private void NetworkReceive_GetVdList(string WorkgroupPath, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;

            ReceiveGetVdList(WorkgroupPath);
        }
        private void NetworkReceive_GetVdListInfo(string WorkgroupPath, VD_DATA[] vds, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;

            // Continues the sequence started by RequestData.
            ReceiveGetVdListInfo(WorkgroupPath, vds);
            return;
        }

        private void NetworkReceive_SetSvList(SV_LIST_DATA[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveSetSvList(SVs);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }
        private void NetworkReceive_GetSvList(IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);
            if (o != null)
            {
                o.ReceiveGetSvList();
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }
        private void NetworkReceive_GetSvListInfo(SV_LIST_DATA[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveGetSvListInfo(SVs);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        /**
         * Get Object List goes out to a specific IQAddress and returns the objects BELOW it in the heirarchial order.   
         * IE)  Getting Virutal Device 1 will give back Objects in index 1.  
         *      Getting Virutal Device 1 to the node Address will give back objects in Object 0
         *      Getting Virutal Device 1 to the PIO node Address will give back PIO 1 instances.
         */
        private void NetworkReceive_GetObjectList(IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveGetObjectList();
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        /**
* Get Object List goes out to a specific IQAddress and returns the objects BELOW it in the heirarchial order.   
* IE)  Getting Virutal Device 1 will give back Objects in index 1.  
*      Getting Virutal Device 1 to the node Address will give back objects in Object 0
*      Getting Virutal Device 1 to the PIO node Address will give back PIO 1 instances.
*/
        private void NetworkReceive_GetObjectListInfo(OBJ_DATA[] Objs, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            uint address;

            if (o != null)
            {
                // The addressed object's children are cleared before rebuilding, so a null list
                // leaves it with none. Each entry is created through ObjectFactory, with its
                // address masked by LOW_24_BIT_MASK and the object as parent.
                o.Objects.Collection.Clear();
                if (Objs == null)
                {
                    return;
                }
                foreach (OBJ_DATA od in Objs)
                {
                    address = od.Address & IQADDRESS.LOW_24_BIT_MASK;
                    o.Objects.Add(ObjectFactory(od.ClassID, address, o));
                }
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        /**
        * Set Object List has several addressing modes.   
        * IE)  Setting Virutal Device 1 will set objects only in index 1.  The Object list array is automatically padded with Index 0's
        *      Setting Virutal Device 1 to the node Address will set objects in Object 0
        *      Setting Virutal Device 1 to the PIO node Address will set PIO 1 instances.
        */
        private void NetworkReceive_SetObjectList(OBJ_DATA[] objs, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            // A null list returns before the source check and before the flags are stored.
            if (objs == null)
            {
                return;
            }
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null)
            {
                o.ReceiveSetObjectList(objs);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        private void NetworkReceive_GetVdIoList(IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            // The virtual-device IO list handlers only store flags and trace a missing object; no
            // payload is applied.
            Object o = FindObjectByAddress(Src);

            if (o == null)
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        private void NetworkReceive_GetVdIoListInfo(ushort SourceNode, ROUTING_DATA_LIST_LIST[] VdList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o == null)
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        
        private void NetworkReceive_SetVdIoList(ushort SourceNode, ROUTING_DATA_LIST_LIST[] VdList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o == null)
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        private void NetworkReceive_GetVenueTableInfo(VenueMapping[] mappings, bool localRecallDataTypeIsString,
                            IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;

            // Forwarded only when a NodeManager exists.
            if (NodeManager != null)
            {
                NodeManager.ReceiveGetVenueTableInfo(mappings, localRecallDataTypeIsString);
            }
        }
        /// <summary>
        /// Store and recall requests are handled only when the resolved object is a virtual device;
        /// anything else is traced as not found.
        /// </summary>
        void _Messaging_ReceiveStoreVenue(byte StoreAction, ushort StoreNumber, string WorkgroupPath, byte Scope, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null && o is VirtualDevice)
            {
                VirtualDevice vd = (VirtualDevice)o;
                vd.ReceiveStore(StoreAction, StoreNumber, WorkgroupPath, Scope);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        void _Messaging_ReceiveRecallVenue(byte StoreAction, ushort StoreNumber, string WorkgroupPath, byte Scope, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (Src.node != this.Address)
            {
                return;
            }
            _LastFlags = Flags;
            Object o = FindObjectByAddress(Src);

            if (o != null && o is VirtualDevice)
            {
                VirtualDevice vd = (VirtualDevice)o;
                vd.ReceiveRecall(StoreAction, StoreNumber, WorkgroupPath, Scope);
            }
            else
            {
                RenriRa.Trace((int)LogLevel.L3, "Object Address (" + Src.ToString() + ") Not found");
            }
        }

        /// <summary>
        /// Filters on the header's source node before calling the overridable ReceiveACK.
        /// </summary>
        private void NetworkReceive_ReceiveACK(IQNetHeader Header)
        {
            if (Header.Src.node != this.Address)
            {
                return;
            }

            ReceiveACK(Header);
        }

        #endregion Protocol Notifications

        #region NodeAddressAccessor Members
        /// <summary>
        /// Returns the fixed string "none" without renaming anything.
        /// </summary>
        public virtual string UpdateChannelName(int channelNumber, string newChannelName)
        {
            return "none";
        }

        /// <summary>
        /// Hook called with each non-empty device log reply before its entries are logged.
        /// </summary>
        public virtual void ReceivedEventLogData(EventLogData[] Entries)
        {
        }

        /// <summary>
        /// Explicit interface member that returns the node address.
        /// </summary>
        ushort NodeAddressAccessor.GetNodeAddress()
        {
            return Address;
        }
        #endregion

        #region DataBase Push

        /// <summary>
        /// Pushes the state variables of each virtual device's direct objects, then those of the
        /// virtual device itself; nested child objects are not visited.
        /// </summary>
        internal void PushToDataBase()
        {
            foreach (VirtualDevice vd in VirtualDevices)
            {
                foreach (Object o in vd.Objects)
                {
                    foreach (StateVariable sv in o.StateVariables.Collection)
                    {
                        sv.PushToDataBase();
                    }
                }
                foreach (StateVariable sv in vd.StateVariables.Collection)
                {
                    sv.PushToDataBase();
                }
            }
        }

        #endregion

        #region IVenueItem Members

        [Browsable(false)]
        public string Path
        {
            // The parent's Path followed by Name; without a parent, Path is just Name.
            get { return ParentPath + Name; }
        }

        [Browsable(false)]
        public string ParentPath
        {
            get
            {
                if (_parent == null)
                {
                    return string.Empty;
                }
                return _parent.Path;
            }
        }

        [Browsable(false)]
        public string FolderPath
        {
            // Unlike Path, this is empty without a parent rather than the bare name.
            get
            {
                if (_parent == null)
                {
                    return string.Empty;
                }
                return _parent.FolderPath + Name;
            }
        }
        #endregion

        #region IHaveVenueData Members

        [Browsable(false)]
        public VenueData VenueData
        {
            // Without a NodeManager a new empty VenueData is returned, so changes made to it are
            // not kept.
            get
            {
                if (NodeManager != null)
                {
                    return NodeManager.VenueData;
                }
                return new VenueData();
            }
        }

        /// <summary>
        /// Reads FolderPath but writes by deriving a name from the given path, raising
        /// NodeNameChanged; GroupPathNoEvent does the same without the event.
        /// </summary>
        [Browsable(false)]
        public virtual string GroupPath
        {
            get
            {
                return FolderPath;
            }
            set
            {
                SetNameFromPath(value);
            }
        }
        [Browsable(false)]
        public virtual string GroupPathNoEvent
        {
            get
            {
                return GroupPath;
            }
            set
            {
                SetNameFromPath(value, true);
            }
        }

        private string _loadSimPath;
        [Browsable(false)]
        public string LoadSimGroupPath
        {
            get
            {
                return _loadSimPath;
            }
            // Stores the path and also applies it as a name through LoadSimName, which raises
            // NodeNameChanged.
            set
            {
                _loadSimPath = value;
                LoadSimName = value;
            }
        }

        [Browsable(false)]
        public string LoadSimName
        {
            get
            {
                return Name;
            }
            set
            {
                SetNameFromPath(value);
            }
        }

        public event ParentChangedHandler ParentChanged;

        [Browsable(false)]
        public IVenueItem Parent
        {
            get
            {
                return _parent;
            }
            // Values that are not a NodeCollection are ignored, and an unchanged parent returns
            // early. Key is captured before the swap and passed to ParentChanged; VenueDataChanged
            // may then push the new venue attributes to the device.
            set
            {
                NodeCollection newParent = value as NodeCollection; // if it isn't a NodeCollection we don't want to set parent, if its null set it null
                if (value != null && newParent == null) // not a nodeCollection, and its not null
                {
                    return;
                }

                if (_parent == value)
                {
                    return;
                }

                IVenueElementKey formKey = Key;

                _parent = newParent;

                if (ParentChanged != null)
                {
                    ParentChanged(this, formKey);
                }

                VenueDataChanged();
            }
        }

        /// <summary>
        /// This method sets the parent with out firing the late bind.  This method is used by NodeCollection.
        /// </summary>
        /// <param name="parent"></param>
        public void SetParentBackDoor(IVenueItem parent)
        {
            // Skips ParentChanged and VenueDataChanged; anything that is not a NodeCollection
            // leaves the parent null.
            this._parent = parent as NodeCollection;
        }

        // Whenever parent changes the venue data needs need to change as well.
        public void VenueDataChanged()
        {
            // Acts only for a node with a NodeManager that discovery currently lists as online,
            // and only when ProductInfo.ImplementsVenueData. If the online copy differs from the
            // NodeManager copy and the node is not an ISortableArrayDevice, it sends the parent
            // name, name and priority attributes. V3 devices also get location and plus-group:
            // five IDs in that case, three otherwise.
            OnlineNode onlineNode = GetOnlineNode();

            if (NodeManager == null || onlineNode == null)
            {
                return;
            }

            VenueData onlineVenueData = onlineNode.VenueData;
            VenueData nodeManagerVenueData = NodeManager.VenueData;

            if (ProductInfo.ImplementsVenueData)
            {
                List<ushort> listOfAttribs = new List<ushort>();

                // I don't want this method to spam a device, so only do this if the venue data is different.
                // Make sure this device isn't a sortable ARRAY device.  When you cut a device directly in to an array we don't want to change the parent data an have it say its no longer sorted in the array.
                if (!(this is ISortableArrayDevice) && !onlineVenueData.Equals(nodeManagerVenueData))
                {
                    listOfAttribs.Add(ATTRIB.eVenueDataParentName);
                    listOfAttribs.Add(ATTRIB.eVenueDataName);
                    listOfAttribs.Add((ushort)ATTRIB.eVenueDataPriority);

                    if (this.ProductInfo.ImplementsVenueDataV3)
                    {
                        listOfAttribs.Add(ATTRIB.eVenueDataLocation);
                        listOfAttribs.Add(ATTRIB.eVenueDataPlusGroup);
                    }
                }

                if (listOfAttribs.Count > NUMERIC.ZERO)
                {
                    NodeManager.SendSetAttributes(listOfAttribs.ToArray());
                }
            }
        }

        /// <summary>
        /// Null when no NodeCollectionManager instance exists or discovery does not know this
        /// address.
        /// </summary>
        private OnlineNode GetOnlineNode()
        {
            NodeCollectionManager manager = NodeCollectionManager.Instance;
            if (manager == null)
            {
                return null;
            }
            return manager.DiscoveryManager.GetOnlineNode(this.Address);
        }
        #endregion

        #region IQueryFromXmlReason Members
        /// <summary>
        /// Looks up the entry for the current Address under the shared lock; with no entry the
        /// answer defaults to FileLoadReason.
        /// </summary>
        [Browsable(false)]
        public SyncReasonType FromXmlReason
        {
            get
            {
                lock (_fromXmlReason)
                {
                    QueryFromXmlReasonItem item = null;
                    if (_fromXmlReason.TryGetValue(Address, out item) && item != null)
                    {
                        return item.FromXmlReason;
                    }
                    else
                    {
                        return SyncReasonType.FileLoadReason;
                    }
                }
            }
        }
        /// <summary>
        /// Without an entry, the dictionary indexer throws KeyNotFoundException, which is logged
        /// and turned into UnknownFileLoadReason.
        /// </summary>
        [Browsable(false)]
        public FileLoadReasonSubtype FromXmlReasonSubtype
        {
            get
            {
                try
                {
                    lock (_fromXmlReason)
                    {
                        return _fromXmlReason[Address].FromXmlReasonSubtype;
                    }
                }
                catch (Exception exp)
                {
                    RenriRa.Log((ushort)NUMERIC.ZERO, logType.Warning, logCategory.Debug, logPriority.Significant, DateTime.Now, "get_FileLoadReasonSubtype", exp.ToString());
                    return FileLoadReasonSubtype.UnknownFileLoadReason;
                }
            }
        }
        /// <summary>
        /// Static map from address to pending load reason, shared by all nodes and guarded by
        /// locking the dictionary itself. An entry lives from SetFromXmlReason until
        /// ClearFromXmlReason.
        /// </summary>
        private static Dictionary<ushort, QueryFromXmlReasonItem> _fromXmlReason = new Dictionary<ushort, QueryFromXmlReasonItem>();

        /// <summary>
        /// The first writer wins: an existing entry for the address is kept, so a nested call
        /// cannot change the reason until it is cleared. For example, if a venue load registers
        /// address 12 and a device-file load for 12 follows, the venue reason is still reported.
        /// </summary>
        public static void SetFromXmlReason(ushort nodeID, SyncReasonType fromXmlReason, FileLoadReasonSubtype fromXmlReasonSubtype)
        {
            lock (_fromXmlReason)
            {
                if (!_fromXmlReason.ContainsKey(nodeID))
                {
                    _fromXmlReason[nodeID] = new QueryFromXmlReasonItem(nodeID, fromXmlReason, fromXmlReasonSubtype);
                }
            }
        }

        public void SetFromXmlReason(SyncReasonType fromXmlReason, FileLoadReasonSubtype fromXmlReasonSubtype)
        {
            Node.SetFromXmlReason(this.Address, fromXmlReason, fromXmlReasonSubtype);
        }

        /// <summary>
        /// Keyed by the current Address, so an entry registered before the address changes stays in
        /// the table.
        /// </summary>
        public void ClearFromXmlReason()
        {
            lock (_fromXmlReason)
            {
                _fromXmlReason.Remove(this.Address);
            }
        }

        public static void ClearFromXmlReason(ushort nodeID)
        {
            lock (_fromXmlReason)
            {
                _fromXmlReason.Remove(nodeID);
            }
        }

        /// <summary>
        /// Removes every node's entry.
        /// </summary>
        public static void ClearFromXmlReasons()
        {
            lock (_fromXmlReason)
            {
                _fromXmlReason.Clear();
            }
        }
        #endregion

        #region IVenueDevice Members

        [Browsable(false)]
        public IVenueElementKey Key
        {
            get
            {
                return new HiQnetDeviceKey(Address);
            }
        }

        public static event VenueLoadedHandler VenueLoadedEvent;

        /// <summary>
        /// Static: raises VenueLoadedEvent for all subscribers, not for one particular node.
        /// </summary>
        public static void HandleVenueLoaded()
        {
            if (VenueLoadedEvent != null)
            {
                VenueLoadedEvent();
            }
        }
        #endregion

        #region ICanBeExported Members

        [Browsable(false)]
        public bool CanBeExported
        {
            // A busy node cannot be exported.
            get
            {
                return !Busy;
            }
        }
        #endregion
    }
}
