using System;
using System.Xml;
using System.ComponentModel;
using System.Data.Common;
using System.Collections;
using System.Collections.Generic;
using TELTANEX.VALRIBEX;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.AccessControl;


namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// VD class
    /// </summary>
    /// 
    public class VirtualDevice : Object, IDisposable
    {
        const int __XMLVersionTag = 1;
        /// <summary>
        /// Constructor
        /// </summary>
        /// 
        public VirtualDevice(UInt16 classID, byte index, Node node) : base(classID, 0, node)
        {
            // The base is given address 0, and only the Index byte is then written into it. Every
            // other byte of the address stays 0 here.
            Index = index;
        }
        /// <summary>
        /// Copy Constructor - required to properly handle _Parent
        /// </summary>
        /// <param name="vd"></param>
        public VirtualDevice(VirtualDevice vd) : base(vd)
        {
            Assign(vd);
        }
        /// <summary>
        /// make a unique copy
        /// </summary>
        /// <returns></returns>
        public VirtualDevice Clone()
        {
            VirtualDevice v = Node.VirtualDeviceFactory(ClassID, Index);
            v.Assign(this);

            // clear v.Objects collection
            foreach (Object o in v.Objects.Collection)
                o.Dispose();
            // Whatever the factory put into the new device is disposed and dropped, so v ends up
            // holding only copies of this device's children.
            v.Objects.Collection.Clear();


            foreach (Object o in this.Objects.Collection)
            {
                // If a child with this address is already in v, it is overwritten in place and
                // re-parented rather than added a second time.
                if (!v.Objects.Contains(o.Address))
                {
                    Object newObj = o.Clone(v);
                    v.Objects.Add(newObj);
                }
                else
                {
                    // re-assign child's parent to assigned VirtualDevice clone
                    v.Objects[o.Address].Assign(o);
                    v.Objects[o.Address].Parent = v;
                }
            }

            return v;
        }

        /// <summary>
        /// creates an unbound copy of this VirtualDevice that may be used to reference device
        /// parameters in a "disconnected" world.
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// 1. used by Presets
        /// 2. Note that returned VirtualDevice is NOT bound to any device. Don't try and use SendXXX
        ///    functions on this VD.
        /// </remarks>
        public VirtualDevice MakeDeadCopy()
        {
            VirtualDevice v = Node.VirtualDeviceFactory(ClassID, Index);

            v.Assign(this);

            // The copy is detached from the network, so changing it sends nothing. MakeLive
            // switches sending back on for the whole tree.
            v.SendStateVariablesToNetwork = false;

            // clear v.Objects collection
            foreach (Object o in v.Objects.Collection)
                o.Dispose();
            v.Objects.Collection.Clear();


            foreach (Object o in this.Objects.Collection)
            {
                // If a child with this address is already in v, it is overwritten in place and
                // re-parented rather than added a second time.
                if (!v.Objects.Contains(o.Address))
                {
                    Object newObj = o.Clone(v);
                    v.Objects.Add(newObj);
                }
                else
                {
                    // re-assign child's parent to assigned VirtualDevice clone
                    v.Objects[o.Address].Assign(o);
                    v.Objects[o.Address].Parent = v;
                }
            }

            return v;
        }

        public void MakeLive()
        {
            // force all objects to send state variables
            // doing this in the constructor slows down the creation process
            // so quite in-efficient

            MakeAllObjectsLive(this);
        }

        /// <summary>
        /// This walks depth first through every descendant, not just direct children, setting the
        /// flag on each one.
        /// </summary>
        private void MakeAllObjectsLive(Object obj)
        {
            obj.SendStateVariablesToNetwork = true;

            foreach (Object o in obj.Objects)
            {
                MakeAllObjectsLive(o);
            }
        }


        /// <summary>
        /// Assign
        /// </summary>
        /// 
        public virtual void Assign(VirtualDevice v)
        {
            Index = v.Index;
            base.Assign(v);
        }

        #region Xml
        /// <summary>
        /// save data to Xml
        /// </summary>
        public override void ToXml(System.Xml.XmlTextWriter w)
        {
            try
            {
                // The base content goes first. FromXml reads in the same order.
                base.ToXml(w);
                w.WriteStartElement("VirtualDevice");
                w.WriteAttributeString("Index", Index.ToString());

                // The format version is written with every device so saved files can be told
                // apart.
                w.WriteAttributeString("Version", __XMLVersionTag.ToString());
                w.WriteEndElement();
            }
            catch (Exception) { throw; }
        }

        public override void FromXml(XmlTextReader r)
        {
            base.FromXml(r);
            // This must mirror ToXml, where the base content is written before the VirtualDevice
            // element. If the next node is not that element, Index is left unchanged.
            r.Read();		// moves to VirtualDevice element
            if (r.Name == "VirtualDevice")
            {
                // A missing Index attribute converts to 0. A value above 255 throws an
                // OverflowException.
                Index = Convert.ToByte(r.GetAttribute("Index"));
            }
        }
        #endregion Xml

        #region Properties
        /// <summary>
        /// IQAddress
        /// </summary>
        /// 
        [Browsable(false)]
        public IQNetAddress IQAddress
        {
            // Object part 0 marks this address as the device itself rather than one of its
            // objects.
            get {  return new IQNetAddress(Node.Address, Index, 0);  }
        }

        /// <summary>
        /// Find the State Variable that matches IQNetAddress passed in
        /// </summary>
        /// <param name="IQAddress"></param>
        /// <returns>Object or null</returns>
        /// 
        /// <remarks>
        /// tries to find the object
        /// by enumerating "down" the tree
        /// this vd
        /// object1
        /// object2||
        /// |if Object2 has child objects - we search them too!
        /// 
        /// it could be done by jumping to the specific type of object 
        /// (instead of the generic Object class)
        /// Ex .. vdbraccadCont543dev2 ->   
        ///      Container Container = (Container)fbd..._vdCont.Objects[543];
        ///      I wanted to send minimum amount of information
        /// 
        /// </remarks>
        /// 
        public override Object FindObjectByAddress(IQNetAddress Addr)
        {
            // Obj 0 addresses the device itself, which is the value IQAddress produces. Any other
            // address is searched depth first through the children. The first match wins, and null
            // means nothing matched.
            if (Addr.Obj == 0)
            {
                return this;
            }
            else
            {
                Object r;
                foreach (Object o in Objects.Collection)
                {

                    r = o.FindObjectByAddress(Addr);
                    if (r != null)
                    {
                        return r;
                    }
                }
                return null;
            }
        }
        
        #endregion Properties

        #region Network
        /// <summary>
        /// Let classes override the "default" setting of VDs. 
        /// For NodeManager, I want default SetName, but NOT default set Flags
        /// Currently, default flags is not implemented
        /// Setting in NodeManager would cause exception when doing Send.
        /// </summary>
        public virtual void SendCustomCreateVD()
        {
            SendSetName(Name);
            SendSetFlags(Flags);
        }
        
        /// <summary>
        /// SendVirutalDevice - creates VD at current address with current ClassID, name, flags and all objects 
        /// and their children. Recursive.
        /// Notes: In Venus, a creation specifies all child objects and their values.
        /// In IQ, a creation only specifies the (class, name, flags). If values are not sent,
        /// default values are used.
        /// So to use IQ, we need to present a high level to make it look like Venus.
        /// </summary>
        /// 

        //"Venus" style creation
        public void SendVirtualDevice()
        {
            // A NodeManager skips the create and end messages and its children. It sends only its
            // own state variables and the custom create step.
            if (!(this is NodeManager))
            {
                // Order matters here. Create comes first, then the object list, then child values,
                // our own values and name or flags. End create, which requests an ack, comes last.
                Messaging.SendCreateVD(IQAddress,
                        Messaging.MyAddress,
                        this.Index,
                        this.ClassID,
                        (byte)0,        // itemID
                        (byte)0,        // itemClass
                        (UInt16)0);     // size


                SendSetObjectList();


                // objects internally will check SendStateVariablesToNetwork flag
                // before actually sending state variables

                foreach (Object o in Objects.Collection)
                {
                    o.SendAllStateVariables();
                }
            }

            // Send my state variables.
            SendAllStateVariables();
            // Name and flags are sent after the state variables. Subclasses may narrow this step
            // through SendCustomCreateVD.
            SendCustomCreateVD();

            if (!(this is NodeManager))
            {
                Messaging.SendEndCreateVD(this.IQAddress,
                    Messaging.MyAddress,
                    FLAGS.IQMSGFLAG_REQACK,
                    this.Index);
            }
        }


        public override bool SendGetAttributesInfo(UInt16[] Attribs)
        {
            // When the node is offline, nothing is sent and false is returned.
            if (!Node.Online)
                return false;

            // There is one entry per requested ID. IDs other than Name and State get only their ID
            // set, with Type and Val left at their defaults.
            ATTRIB_DATA[] list = new ATTRIB_DATA[Attribs.Length];

            int i = 0;
            foreach (UInt16 ID in Attribs)
            {
                list[i] = new ATTRIB_DATA();

                list[i].ID = ID;
                if (ID == (UInt16)GetSetAttributes.Name)
                {
                    list[i].Type = eSvValueTypes.eString;
                    list[i].Val = this.Name;
                }
                else if (ID == (UInt16)GetSetAttributes.State)
                {
                    list[i].Type = eSvValueTypes.eUInt16;
                    list[i].Val = this.Flags;
                }
                i++;
            }

            return Messaging.SendGetAttributesInfo(list, IQAddress);
        }

        public override bool SendSetAttributes(UInt16[] Attribs)
        {
            if (!Node.Online)
                return false;

            // There is one entry per requested ID. IDs other than Name and State get only their ID
            // set, with Type and Val left at their defaults.
            ATTRIB_DATA[] list = new ATTRIB_DATA[Attribs.Length];

            int i = 0;
            foreach (UInt16 ID in Attribs)
            {
                list[i] = new ATTRIB_DATA();

                list[i].ID = ID;
                if (ID == (UInt16)GetSetAttributes.Name)
                {
                    list[i].Type = eSvValueTypes.eString;
                    list[i].Val = this.Name;
                }
                else if (ID == (UInt16)GetSetAttributes.State)
                {
                    list[i].Type = eSvValueTypes.eUInt16;
                    list[i].Val = this.Flags;
                }
                i++;
            }

            return Messaging.SendSetAttributes(list, IQAddress);
        } 


        public bool SendCreateVD()
        {
            if (!Node.Online)
                return false;

            return Messaging.SendCreateVD(IQAddress,
                            (byte)0,
                            (UInt16)0,
                            (byte)0,
                            (byte)0,
                            (UInt16)0);

        }

        public bool SendEndCreateVD()
        {
            if (!Node.Online)
                return false;

            return Messaging.SendEndCreateVD(IQAddress, (byte)0);

        }

        public bool SendDescribeVD()
        {
            if (!Node.Online)
                return false;

            return Messaging.SendDescribeVD(IQAddress,
                Messaging.MyAddress,
                FLAGS.IQMSGFLAG_REQACK);

        }
        
        public bool SendGetVdIoList()
        {
            if (!Node.Online)
                return false;

            return false;
        }

        public bool SendGetVdIoListInfo()
        {
            if (!Node.Online)
                return false;

            return false;
        }

        public bool SendSetVdIoList()
        {
            if (!Node.Online)
                return false;

            return false;
        }
        #endregion Network

        #region Receive
        public override void ReceiveSetAttributes(ATTRIB_DATA[] AttributeList)
        {
            // A null list is ignored, and an empty list changes nothing.
            if (AttributeList == null)
                return;

            foreach (ATTRIB_DATA a in AttributeList)
            {

                if (a.ID == (UInt16)GetSetAttributes.Name)
                {
                    // The type check is exact, so a value of another type leaves Name unchanged
                    // without any error.
                    if (a.Val.GetType() == typeof(System.String))
                        Name = (String)a.Val;
                }
                else if (a.ID == (UInt16)GetSetAttributes.State)
                {
                    // The type check is exact, so a boxed Int32 or any other type leaves Flags
                    // unchanged.
                    if (a.Val.GetType() == typeof(UInt16))
                        Flags = (UInt16)a.Val;
                }
            }
        }

        public virtual void ReceiveDescribeVD()
        {
        }


        public virtual void ReceiveStore(
            byte StoreAction,
            UInt16 StoreNumber,
            string WorkgroupPath,
            byte Scope)
        {
        }

        public virtual void ReceiveRecall(
            byte StoreAction,
            UInt16 StoreNumber,
            string WorkgroupPath,
            byte Scope)
        {
        }

        #endregion Receive

        #region Properties
        /// <summary>
        /// Index
        /// </summary>
        /// 
        [Browsable(false)]
        public byte Index
        {
            // Index has no field of its own. It lives in byte b3 of _Address, so setting it
            // rewrites only that byte and keeps the other three.
            get
            {
                FourByte new4Byte = new FourByte(_Address);
                return new4Byte.b3;
            }

            set
            {
                FourByte new4Byte = new FourByte(_Address);
                new4Byte.b3 = value;
                _Address = new4Byte.uval;
            }
        }


        [Browsable(false)]
        public override eObjectIcons ExplorerIcon
        {
            get{
                    return eObjectIcons.VD;
               }
        }
        #endregion Properties
    }

    #region VirtualDevice Collection class
    /// <summary>
    /// VirtualDevice Collection
    /// </summary>
    public class VirtualDeviceCollection : IDisposable, IEnumerable
    {
        /// <summary>
        /// Devices are keyed by Index. SortedDictionary makes enumeration run in ascending Index
        /// order.
        /// </summary>
        private SortedDictionary<byte, VirtualDevice> _Collection = new SortedDictionary<byte, VirtualDevice>();

        /// <summary>
        /// constructor.
        /// </summary>
        public VirtualDeviceCollection()
        {
        }

        /// <summary>
        /// count
        /// </summary>		
        public int Count
        {
            get
            {
                return _Collection.Count;
            }
        }

        /// <summary>
        /// Contains
        /// </summary>		
        public bool Contains(byte index)
        {
            return _Collection.ContainsKey(index);
        }


        public void Add(VirtualDevice v)
        {
            // A duplicate Index throws. Use the indexer to replace an existing entry.
            if (Contains(v.Index))
            {
                throw new Exception("Can't add duplicate VirtualDevice");
            }

            _Collection[v.Index] = v;

        }


        public void Remove(byte Index)
        {
            VirtualDevice vd = null;
            if (_Collection.TryGetValue(Index, out vd))
            {
                // The device is disposed before it is removed. Callers must not use it afterwards.
                vd.Dispose();
                _Collection.Remove(Index);
            }
        }
      

        /// <summary>
        /// get obj
        /// </summary>	
        public VirtualDevice this[byte index]
        {
            get
            {
                VirtualDevice v = null;
                // A missing index returns null instead of throwing.
                if(_Collection.TryGetValue(index, out v))
                {
                    return v;
                }
                return null;
            }
            set
            {
                // The setter replaces any existing entry without disposing it and without checking
                // that value.Index equals the key.
                _Collection[index] = value;
            }
        }

        #region IEnumerable
        /// <summary>
        /// get enumerator for this collection 
        /// </summary>
        /// <returns></returns>
        public IEnumerator GetEnumerator()
        {
            return _Collection.Values.GetEnumerator();
        }

        #endregion IEnumerable

        /// <summary>
        /// makes a copy of this collection - references are maintained
        /// so that GroupFold Fold can be copied to Object class tree.
        /// </summary>
        /// <returns></returns>
        public VirtualDeviceCollection Clone()
        {
            // This is a shallow copy that shares the same device instances. Calling Clear or
            // Dispose on the copy disposes devices the original still holds.
            VirtualDeviceCollection f = new VirtualDeviceCollection();
            foreach (VirtualDevice vd in _Collection.Values)
            {
                f.Add(vd);
            }
            return f;
        }

        public void Clear()
        {
            // Every device is disposed, not only removed from the collection.
            foreach (VirtualDevice vd in _Collection.Values)
            {
                vd.Dispose();
            }
            _Collection.Clear();
        }
        #region sorted collections
        private enum SortOrder : byte { Name }
        private class SortedList : IEnumerator
        {
            private ArrayList SortedVDs;
            /// <summary>
            /// -1 means positioned before the first item, where Current returns null.
            /// </summary>
            private int pos = -1;
            public SortedList(VirtualDeviceCollection VDCollection, SortOrder So)
            {
                // The devices are snapshotted when enumeration starts, so later changes to the
                // collection do not show up in this pass.
                SortedVDs = new ArrayList();

                // copy into custom array that we can sort
                foreach (VirtualDevice vd in VDCollection)
                {
                    SortedVDs.Add(vd);
                }

                IComparer Comparer;
                switch (So)
                {
                    // Any unknown sort order falls back to sorting by name.
                    default:
                    case SortOrder.Name:
                        Comparer = new NameOrderClass();
                        break;
                }
                
                SortedVDs.Sort(Comparer);
            }
            #region implementation of IEnumerator
            public void Reset()
            {
                pos = -1;
            }
            public object Current
            {
                get
                {
                    if (pos == -1)
                        return null;
                    return SortedVDs[pos];
                }
            }


            public bool MoveNext()
            {
                // Once MoveNext has reached the end it stays false until Reset is called.
                if (pos + 1 < SortedVDs.Count)
                {
                    pos++;
                    return true;
                }
                return false;
            }
            #endregion implementation of IEnumerator
        }


        public class NameOrderClass : IComparer
        {
            int IComparer.Compare(object x, object y) // System.Object: IComparer's signature
            {
                // string.Compare is culture sensitive, and a null Name sorts before any non-null
                // one.
                return string.Compare(((VirtualDevice)x).Name, ((VirtualDevice)y).Name);
            }
        }

        private class SortedCollection : IEnumerable
        {
            private VirtualDeviceCollection _VDCollection;
            private SortOrder _So;

            public SortedCollection(VirtualDeviceCollection VDCollection, SortOrder so)
            {
                _VDCollection = VDCollection;
                _So = so;
            }

            #region Implementation of IEnumerable
            /// <summary> 
            /// Returns enumerator based on sort order
            /// </summary>
            /// <returns></returns>
            public IEnumerator GetEnumerator()
            {
                return new SortedList(_VDCollection, _So);
            }
            #endregion Implementation of IEnumerable
        }

        public IEnumerable NameOrderedCollection
        {
            get
            {
                // The sorted view works from its own collection of the same device references.
                // Adding or removing on this collection later does not change it.
                VirtualDeviceCollection sc = new VirtualDeviceCollection();
                foreach (VirtualDevice v in this)
                {
                    sc.Add(v);
                }
                return new SortedCollection(sc, SortOrder.Name);
            }
        }

        #endregion


        #region IDisposable Members

        public void Dispose()
        {
            // Disposing the collection disposes every device it holds.
            Clear();
        }

        #endregion
    }
    #endregion
}
