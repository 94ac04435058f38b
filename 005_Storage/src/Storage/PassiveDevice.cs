/*
 * Models a venue-tree device that carries only descriptive product data. It is built either from a
 * ProductInfo or by loading its passiveDevice XML element, and most device properties read
 * straight through to ProductInfo.DeviceInfo. Assigning ProductInfo fills a static image cache
 * keyed by product name, which ItemImage, ItemWidth and ItemHeight read, so devices of the same
 * product share one set of images. Path strings join the parent NodeCollection's paths with Name.
 * Renames, ID label changes and parent changes are announced through events, and Online always
 * reports false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Storage.Interfaces;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Storage
{
    public class PassiveDevice : IVenueDevice, IVenueItem, ISimpleVenueItem, IDisposable, ICanBeExported, ISupportLinqXml, IDeviceInfo, IHaveVenueData
    {
        #region Constructors
        /// <summary>
        /// ProductInfo is assigned first because both name steps read it: _name is seeded with the
        /// model directly, then SetName swaps in the product name unless that is empty or equal. A
        /// fresh Guid makes the device's Key unique.
        /// </summary>
        public PassiveDevice(UInt16 address, bool online, IQMessaging msg, ProductInfo pi)
        {
            ProductInfo = pi;
            _name = _productInfo.DeviceInfo.Model;
            DeviceId = Guid.NewGuid();
            SetName(ProductInfo.ProductName, false);
        }

        /// <summary>
        /// DeviceId stays Guid.Empty here, so FromXml adopts the id attribute; deviceInfo is read
        /// into the placeholder ProductInfo created by the field initializer.
        /// </summary>
        public PassiveDevice(UInt16 address, bool online, IQMessaging msg, XmlTextReader r)
        {
            FromXml(r);
        }

        /// <summary>
        /// The chained constructor reads XML into the placeholder ProductInfo first; assigning pi
        /// afterwards replaces that object, so later DeviceInfo reads come from pi unless pi is
        /// null, which the setter ignores.
        /// </summary>
        public PassiveDevice(UInt16 address, bool online, IQMessaging msg, XmlTextReader r, ProductInfo pi)
            : this(address, online, msg, r)
        {
            ProductInfo = pi;
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Only references are dropped; images stay in the static cache for other instances of the
        /// same product.
        /// </summary>
        public void Dispose()
        {
            _productInfo = null;
            _parent = null;
        }

        #endregion

        #region Private Members
        private readonly string PASSIVE_DEVICE = "passiveDevice";
        private readonly UInt16 CLASSID = 8001;
        #endregion

        #region ICanBeInVenueList Members

        /// <summary>
        /// ClassName and ProductName both return the same ProductInfo.ProductName value.
        /// </summary>
        public string ClassName
        {
            get { return ProductInfo.ProductName; }
        }

        public UInt16 ClassId
        {
            get { return CLASSID; }
        }

        public string ProductName
        {
            get { return ProductInfo.ProductName; }
        }
        #endregion
        #region IHaveDeviceInfo Members


        /// <summary>
        /// Shared by every PassiveDevice and locked on itself wherever it is read or written;
        /// entries are added but never removed.
        /// </summary>
        private static Dictionary<string, Node.ImageCacher> _imageCache =
            new Dictionary<string, Node.ImageCacher>();

        private ProductInfo _productInfo = new ProductInfo(string.Empty, 0, string.Empty);
        public ProductInfo ProductInfo
        {
            get { return _productInfo; }
            set
            {
                // A null assignment is ignored and the previous product info is kept.
                if (value == null)
                    return;

                _productInfo = value;

                Node.ImageCacher cache;
                lock (_imageCache)
                {
                    // Only the first ProductInfo seen for a product name loads images; later ones
                    // with the same name reuse that entry even if their image paths differ.
                    if (!_imageCache.ContainsKey(_productInfo.ProductName))
                    {
                        cache = new Node.ImageCacher();

                        // A missing file leaves that image null, and ItemImage then falls back to
                        // a blank bitmap.
                        if (File.Exists(_productInfo.VenueViewImage))
                        {
                            // System and wire images are loaded separately from the same file, so
                            // they are distinct Image objects.
                            cache.system = Image.FromFile(_productInfo.VenueViewImage);
                            cache.wire = Image.FromFile(_productInfo.VenueViewImage);
                        }
                        if (File.Exists(_productInfo.TreeViewImage))
                        {
                            cache.tree = Image.FromFile(_productInfo.TreeViewImage);
                        }
                        _imageCache.Add(value.ProductName, cache);
                    }
                }
            }
        }
        [System.ComponentModel.Browsable(false)]
        public Image ItemImage
        {
            // Returns the cached system image, or a new blank 200x50 bitmap when there is no cache
            // entry or no image; in that case ItemWidth and ItemHeight report 200 and 50.
            get
            {
                lock (_imageCache)
                {
                    if (_imageCache.ContainsKey(_productInfo.ProductName))
                    {
                        Node.ImageCacher cache = _imageCache[_productInfo.ProductName];
                        return cache.system != null
                                   ? cache.system
                                   : new Bitmap(200, 50);
                    }
                }
                return new Bitmap(200, 50);
            }
        }
        #endregion

        #region IVenueItem Members

        [System.ComponentModel.Browsable(false)]
        public string Path
        {
            // No separator is inserted, so any separator must already end the parent's Path.
            get { return (ParentPath + Name); }
        }

        [System.ComponentModel.Browsable(false)]
        public string ParentPath
        {
            get { return _parent == null ? string.Empty : _parent.Path; }
        }

        [System.ComponentModel.Browsable(false)]
        public string FolderPath
        {
            // A device with no parent has an empty FolderPath even though Path still returns its
            // Name.
            get { return _parent == null ? string.Empty : _parent.FolderPath + Name; }
        }

        private string _name;
        [System.ComponentModel.Browsable(false)]
        public string Name
        {
            get { return _name; }
            set { SetName(value, false); }
        }

        private string _idLabel;
        [System.ComponentModel.Browsable(false)]
        public string IDLabel
        {
            get { return _idLabel; }
            set { SetIDLabel(value); }
        }

        public delegate void NameChangedHandler(IVenueItem item, string oldName, string newName);
        private NameChangedHandler _nameChanged;
        public event NameChangedHandler NameChanged
        {
            add { _nameChanged += value; }
            remove { _nameChanged -= value; }
        }

        private Point _locationHint = new Point();

        [System.ComponentModel.Browsable(false)]
        public Point LocationHint
        {
            get { return _locationHint; }
            set { _locationHint = value; }
        }

        [System.ComponentModel.Browsable(false)]
        public Int32 ItemWidth { get { return ItemImage.Width; } }

        [System.ComponentModel.Browsable(false)]
        public Int32 ItemHeight { get { return ItemImage.Height; } }

        private NodeCollection _parent;
        [System.ComponentModel.Browsable(false)]
        public IVenueItem Parent
        {
            get { return _parent; }
            // Same reference does nothing; a non-null value that is not a NodeCollection is
            // silently ignored; null detaches. The key is captured before the change and handed to
            // ParentChanged subscribers.
            set
            {
                if (ReferenceEquals(_parent, value)) return;
                NodeCollection nc = value as NodeCollection;
                if (value != null && nc == null) return;

                IVenueElementKey key = Key;
                _parent = nc;
                if (_parentChanged != null)
                {
                    _parentChanged(this, key);
                }
            }
        }

        private Guid _deviceId;
        /// <summary>
        /// GenerateNewKey replaces this Guid, which changes every Key produced afterwards.
        /// </summary>
        protected Guid DeviceId
        {
            get { return _deviceId; }
            set { _deviceId = value; }
        }
        public void GenerateNewKey()
        {
            DeviceId = Guid.NewGuid();
        }

        private event ParentChangedHandler _parentChanged; 
        public event ParentChangedHandler ParentChanged
        {
            add { _parentChanged += value; }
            remove { _parentChanged -= value; }
        }

        /// <summary>
        /// Sets the parent without the reference check or the ParentChanged event; anything that is
        /// not a NodeCollection becomes null.
        /// </summary>
        public void SetParentBackDoor(IVenueItem parent)
        {
            _parent = parent as NodeCollection;
        }

        /// <summary>
        /// A name containing the workgroup separator is treated as a path and reduced to its name
        /// part by NodeCollectionManager.GetName.
        /// </summary>
        internal void InitializeName(string name)
        {
            if (name.Contains(TeltaNexStrings.WORKGROUP_SEPARATOR))
            {
                SetNameFromPath(name);
            }
            else
            {
                SetName(name, false);
            }
        }

        /// <summary>
        /// The rules apply in order: an equal, null or empty name is ignored, a name over 128
        /// characters throws, and a backslash check follows. Leading backslashes are trimmed only
        /// for the check, so "\Amp" is accepted and stored as "\Amp". "A\B" (index 1) and "\"
        /// (empty after trimming) show a message box and leave the name unchanged.
        /// </summary>
        internal void SetName(string name, bool noEvent)
        {
            if (Name == name || string.IsNullOrEmpty(name))
                return;

            string oldName = Name;

            if (name.Length > 128)
            {
                throw new Exception("A device name attribute can not exceed " + 128 + " characters in length.");
            }

            // A device name can not contain the '\' character.
            if (name.Contains(@"\"))
            {
                string trimmedName = name.TrimStart(new char[] { '\\' });
                int index = trimmedName.IndexOf(@"\");
                if ((trimmedName.Length == 0) || (index != -1))
                {
                    System.Windows.Forms.MessageBox.Show("A device name can not contain the '\\' character.", TeltaNexStrings.APP_NAME,
                                         System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return;
                }
            }

            _name = name;

            // NameChanged fires after assignment with old and new names; noEvent suppresses it for
            // silent renames.
            if(!noEvent && _nameChanged != null)
                _nameChanged(this, oldName, name);
        }

        public delegate void IDLabelChangedHandler(PassiveDevice sender);
        private IDLabelChangedHandler _idLabelChanged;

        /// <summary>
        /// Null, empty or whitespace-only values are ignored, so the label cannot be cleared here.
        /// The stored value is trimmed, but the equality test uses the untrimmed input.
        /// </summary>
        private void SetIDLabel(string value)
        {
            if (_idLabel != null && _idLabel.Equals(value))
                return;

            if (string.IsNullOrEmpty(value))
                return;

            string newValue = value.Trim();
            if (string.IsNullOrEmpty(newValue))
                return;

            _idLabel = newValue;

            if (_idLabelChanged != null)
                _idLabelChanged(this);
        }

        public event PassiveDevice.IDLabelChangedHandler IDLabelChanged
        {
            add { _idLabelChanged += value; }
            remove { _idLabelChanged -= value; }
        }

        public void SetNameFromPath(string folderPath)
        {
            SetNameFromPath(folderPath, false);
        }

        public void SetNameFromPath(string folderPath, bool noEvent)
        {
            SetName(NodeCollectionManager.GetName(folderPath), noEvent);
        }
        #endregion

        #region IVenueDevice Members
        /// <summary>
        /// Method for getting a venue Audio Unit key.
        /// </summary>
        /// <returns>
        /// Returns a key to be used to reference this device in venue.
        /// </returns>
        public IVenueElementKey Key
        {
            // A new key object wrapping _deviceId is built on every call.
            get
            {
                return new PassiveDeviceKey(_deviceId);
            }
        }

        /// <summary>
        /// Gets the device category of the audio unit.
        /// </summary>
        public DeviceCategory Category
        {
            get { return _productInfo.DeviceInfo.Category; }
        }

        /// <summary>
        /// Gets the device container type of the audio unit.
        /// </summary>
        public DeviceContainerType ContainerType
        {
            get { return _productInfo.DeviceInfo.ContainerType; }
            // The setter writes into DeviceInfo, which IsRackType also reads.
            set { _productInfo.DeviceInfo.ContainerType = value; }
        }

        /// <summary>
        /// Provides the user number of channels on the device.
        /// </summary>
        public int NumberOfChannels
        {
            get { return _productInfo.DeviceInfo.NumberOfChannels; }
        }

        /// <summary>
        /// Provides the rack width in rack units.
        /// </summary>
        public double RackWidthUnits
        {
            get { return _productInfo.DeviceInfo.RackWidthUnits; }
        }

        /// <summary>
        /// Provides the rack height in rack units.
        /// </summary>
        public double RackHeightUnits
        {
            get { return _productInfo.DeviceInfo.RackHeightUnits; }
        }

        /// <summary>
        /// Returns TRUE if device allows changing its name.
        /// </summary>
        public bool AllowsNameChange
        {
            get { return _productInfo.DeviceInfo.AllowsNameChange; }
        }

        /// <summary>
        /// Returns TRUE if device has an AVB connection.
        /// </summary>
        public bool HasAvb
        {
            get { return _productInfo.DeviceInfo.HasAvb; }
        }

        /// <summary>
        /// Returns TRUE if device has an AVB Pool.
        /// </summary>
        public bool HasAvbPool
        {
            get { return _productInfo.DeviceInfo.HasAvbPool; }
        }

        /// <summary>
        /// Returns TRUE if device has a UI Scheduler
        /// </summary>
        public bool HasScheduler
        {
            get { return _productInfo.DeviceInfo.HasScheduler; }
        }

        /// <summary>
        /// Returns TRUE if device has a Media player.
        /// </summary>
        public bool HasMediaPlayer
        {
            get { return _productInfo.DeviceInfo.HasMediaPlayer; }
        }

        /// <summary>
        /// Returns TRUE if device can use USB for IP connection.
        /// </summary>
        public bool IsUsb
        {
            get { return _productInfo.DeviceInfo.IsUsb; }
        }

        /// <summary>
        /// Device brand.
        /// </summary>
        public string Brand
        {
            get { return _productInfo.DeviceInfo.Brand; }
        }

        /// <summary>
        /// Device family.
        /// </summary>
        public string Family
        {
            get { return _productInfo.DeviceInfo.Family; }
        }

        /// <summary>
        /// Device model.
        /// </summary>
        public string Model
        {
            get { return _productInfo.DeviceInfo.Model; }
        }

        /// <summary>
        /// Bootstrap information.
        /// </summary>
        /// <returns>True/false.</returns>
        public bool SupportsDeviceFiles()
        {
            return false;
        }

        public bool SupportsMute()
        {
            return false;
        }

        public bool SupportsCustomMonitorPanel()
        {
            return false;
        }

        /// <summary>
        /// A passive device never reports online, and assignments are discarded.
        /// </summary>
        public bool Online
        {
            get { return false; }
            set { return; }
        }
        #endregion

        #region ToXml/FromXml
        //////////////////////////////////////////////////////////////////////////
        public void ToXml(XmlTextWriter w)
        {
            // Builds the element with ToXml() and flushes the writer after writing it.
            XElement deviceElement =ToXml();
            deviceElement.WriteTo(w);

            w.Flush();
        }

        public XElement ToXml()
        {
            // The id comes from Key, and a missing ID label is written as an empty string so the
            // attribute is always present.
            XElement deviceElement = new XElement(PASSIVE_DEVICE,
                new XAttribute("Name", Name),
                new XAttribute("id", Key.Value.ToString()),
                new XAttribute("ClassName", ClassName),
                new XAttribute("GroupPath", FolderPath),
                new XAttribute("IDLabel", _idLabel == null ? string.Empty : _idLabel),
                _productInfo.DeviceInfo.ToXml()
                );
            return deviceElement;
        }

        public void FromXml(XmlTextReader r)
        {
            // When positioned on a NODE element from a group file, one Read steps inward so the
            // subtree loaded below starts at the device element.
            if (r.Name != PASSIVE_DEVICE)
            {
                if (r.Name == "NODE")
                {
                    // this is used for ripping the devices out of group files.
                    r.Read();
                }
            }

            
            // Any parse failure is logged and swallowed, so the device may be left partly filled.
            try
            {
                XElement deviceElement = XElement.Load(r.ReadSubtree());
                FromXml(deviceElement);
            }
            catch (Exception e)
            {
                TELTANEX.VALRIBEX.TeltaNexEventLog.RenriRa.Log(e);
            }
        }

        public void FromXml(XElement dataElement)
        {
            // Name goes through the property, so SetName's length and backslash rules and the
            // NameChanged event apply.
            if (dataElement == null) return;

            XAttribute nameAttribute = dataElement.Attribute("Name");
            if (nameAttribute != null)
                Name = nameAttribute.Value;

            XAttribute idAttirbute = dataElement.Attribute("id");
            // The id is adopted only while _deviceId is still empty, so a device that already has
            // a Guid keeps it. A value that is not a Guid throws, and that is caught only when
            // called through the reader overload.
            if (idAttirbute != null)
                if (_deviceId.Equals(Guid.Empty))
                {
                    _deviceId = new Guid(idAttirbute.Value);
                }

            XAttribute idLabelAttribute = dataElement.Attribute("IDLabel");
            // Assigned directly, bypassing SetIDLabel, so no trimming or event happens and an
            // empty label can be stored.
            if (idLabelAttribute != null)
                _idLabel = idLabelAttribute.Value;

            XElement deviceInfoElement = dataElement.Element("deviceInfo");
            if (deviceInfoElement != null)
            {
                // deviceInfo is read into the current ProductInfo's DeviceInfo rather than into a
                // new object.
                _productInfo.DeviceInfo.FromXml(deviceInfoElement);
            }
        }
        #endregion
        #region IHaveVenueData Members

        public void VenueDataChanged()
        {
            
        }

        #endregion

        #region ICanBeExported Members

        public bool CanBeExported
        {
            get { return true; }
        }
        #endregion

        #region IHaveVenueData Members
        /// <summary>
        /// A fresh VenueData is populated from this device on every read.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public VenueData VenueData { get { return TELTANEX.VALRIBEX.Storage.VenueData.Populate(this); } }

        #endregion

        public bool IsRackType
        {
            // True for both Rack and VRack container types.
            get { return ContainerType == DeviceContainerType.Rack || ContainerType == DeviceContainerType.VRack; }
        }


    }
}
