/*
 * Holds one device node's management settings and venue recall table, and keeps them in step with
 * the live device over Messaging and with saved XML files. These settings are the serial number,
 * software version, four user names and passwords, the admin password, four per-role function
 * permission masks, address mode, and config and device state. Outgoing changes arrive as typed
 * notifications in FireNetNotification, or as calls to the Send* methods, which pack values into
 * ATTRIB_DATA arrays addressed to IQAddress. Replies come back through ReceiveSetAttributes and
 * ReceiveGetVenueTableInfo, which write the values into the same fields. IsDoable combines
 * device-class rules, AccessControlManager and the four permission masks to decide whether an
 * operation is allowed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using TELTANEX.VALRIBEX.AccessControl;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.Utils;


namespace TELTANEX.VALRIBEX.Storage
{
    public class NodeManager : VirtualDevice
    {
	    /// <summary>
	    /// Raw 16-bit value exchanged as the DeveloperAccessRights attribute, saved to XML and
	    /// copied by Assign.
	    /// </summary>
	    private ushort _DeveloperAccessRights;
		/// <summary>
		/// One-byte HopCount attribute, sent and received as Unsigned8.
		/// </summary>
		private byte _HopCount;
		/// <summary>
		/// Size reported by the device as VenueTableSize; SendSetAllAttributes filters it out, so
		/// it is only read, not pushed.
		/// </summary>
		private ushort _VenueTableSize;
		/// <summary>
		/// Permission bit mask for the first access role; bits are set and cleared per function tag
		/// by SetACDeviceFunctions and read back through DevFuncPerms.
		/// </summary>
		private uint _DevFuncPermsA;
		/// <summary>
		/// Permission bit mask for the second access role, maintained the same way as
		/// _DevFuncPermsA.
		/// </summary>
		private uint _DevFuncPermsB;
		/// <summary>
		/// Permission bit mask for the third access role.
		/// </summary>
		private uint _DevFuncPermsC;
		/// <summary>
		/// Permission bit mask for the fourth access role.
		/// </summary>
		private uint _DevFuncPermsD;
		private byte _AddressMode;
		/// <summary>
		/// Local config state sent as the RemoteConfigState attribute; it starts null, and
		/// SendSetAttributes substitutes a one-byte array in that case.
		/// </summary>
		private byte[] _ConfigState;
		/// <summary>
		/// Bit field whose Locked, Online and CheckingSignal bits are kept in step with the device
		/// by SetDeviceStateBits.
		/// </summary>
		private uint _DeviceState;
		
		/// <summary>
		/// Reads the config state from the discovery manager's record for this node's address
		/// rather than from _ConfigState, so it reflects what the device last reported.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public byte[] RemoteConfigState
		{
			get 
			{ 
				// The discovery manager is used without a null check here, unlike OnlineVenueData
				// below.
				DiscoveryManager manager = NodeCollectionManager.Instance.DiscoveryManager;
				// A null result means the discovery manager holds no online entry for this
				// address.
				OnlineNode node = manager.GetOnlineNode(Node.Address);
				if (node != null)
				{
					return node.ConfigState; 
				}
				// Null when the node is not currently known as online.
				return null;
			}
		}

		/// <summary>
		/// Plain access to the raw bits; unlike SetDeviceStateBits, the setter replaces every bit
		/// at once.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public uint DeviceState
		{
			get { return _DeviceState; }
			set { _DeviceState = value; }
		}
		
		#region Our data members
		/// <summary>
		/// Written as the Version attribute of the NodeManager XML element.
		/// </summary>
		private const int __XMLVersionTag = 1;
		/// <summary>
		/// Starts as an empty array, so ToXml leaves out the SerialNumber element until a value has
		/// been set.
		/// </summary>
		private byte[] _SerialNumber = new byte[0];
		private string _SoftwareVersion = "";
		private string _UserNameA = "";
		private string _UserNameB = "";
		private string _UserNameC = "";
		private string _UserNameD = "";
		/// <summary>
		/// Password buffers default to 16 zero bytes; ToXml writes each one's actual length, so
		/// arrays of other lengths also round-trip.
		/// </summary>
		private byte[] _UserPasswordA = new byte[16];
		private byte[] _UserPasswordB = new byte[16];
		private byte[] _UserPasswordC = new byte[16];
		private byte[] _UserPasswordD = new byte[16];
		private byte[] _AdminPassword = new byte[16];
        #endregion
        #region Properties
        /// <summary>
        /// Catalogue of recall actions the device offers; ReceiveGetVenueTableInfo resolves
        /// received actions against it by string or by numeric key.
        /// </summary>
        private ActionCollection _PossibleVenueActions = new ActionCollection();
        [System.ComponentModel.Browsable(false)]
        public virtual ActionCollection PossibleVenueActions
        {
            get
            {
                return this._PossibleVenueActions;
            }
            set
            {
                this._PossibleVenueActions = value;
            }
        }

        /// <summary>
        /// Venue recall numbers mapped to lists of actions; rebuilt from the device by
        /// ReceiveGetVenueTableInfo and pushed by SendSetVenueTable.
        /// </summary>
        private VenueRecallCollection _VenueTable = new VenueRecallCollection();
        [System.ComponentModel.Browsable(false)]
        public virtual VenueRecallCollection VenueTable
        {
            get
            {
                return this._VenueTable;
            }
            set
            {
                this._VenueTable = value;
            }
        }

        /// <summary>
        /// Replaced by a fresh copy in Assign.
        /// </summary>
        private ChannelCollection _ChannelTable = new ChannelCollection();
        [System.ComponentModel.Browsable(false)]
        public virtual ChannelCollection ChannelTable
        {
            get
            {
                return this._ChannelTable;
            }
            set
            {
                this._ChannelTable = value;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public VenueData VenueData
        {
            // do not cache the venueData as the container folder path may change and
            // could leave the in memory venue data stranded if the NodeManager is changed to be viewable/editable when offline
            get
            {
                // Populate runs on every get, so each read builds a new VenueData from the node's
                // current state.
                return VenueData.Populate(Node);
            }
        }

        /// <summary>
        /// Returns the venue data held by the online node record, but only after that record has
        /// received V3 venue data.
        /// </summary>
        public VenueData OnlineVenueData
        {
            get 
            {
                // Unlike RemoteConfigState, this tolerates a missing discovery manager and returns
                // null.
                DiscoveryManager manager = NodeCollectionManager.Instance.DiscoveryManager;
                if (manager != null)
                {
                    OnlineNode node = manager.GetOnlineNode(Node.Address);
                    // A node that is online but has not yet received V3 venue data also yields
                    // null.
                    if (node != null && node.VenueDataV3Received)
                    {
                        return node.VenueData;
                    }
                }
                return null; 
            }
        }

        /// <summary>
        /// Reads the folder path from the node; setting it renames the node from the given path.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public string GroupPath
        {
            get { return Node.FolderPath; }
            set
            {
                Node.SetNameFromPath(value);
            }
        }

        #endregion
        #region Constructors
        /// <summary>
        /// The classID argument is passed to the base constructor, but the class name and ID kept
        /// here are then taken from the node itself.
        /// </summary>
        public NodeManager(ushort classID, Node node)
            : base(classID, 0, node)
        {
            _ClassName = node.ClassName;
            _ClassID = node.ClassID;
        }
        /// <summary>
        /// Copy constructor: the base copy runs first, then Assign copies this class's fields.
        /// </summary>
        public NodeManager(NodeManager nm)
            : base(nm)
        {
            Assign(nm);
        }
        #endregion
        #region Assign
        /// <summary>
        /// Copies every NodeManager field from nm after the base state; the three collections are
        /// rebuilt through their copy constructors.
        /// </summary>
        public virtual void Assign(NodeManager nm)
        {
            base.Assign(nm);

            // Byte arrays are assigned by reference, so the two managers share the same serial and
            // password arrays until one of them is replaced.
            _SerialNumber = nm._SerialNumber;
            _SoftwareVersion = nm._SoftwareVersion;
            _DeveloperAccessRights = nm._DeveloperAccessRights;
            _HopCount = nm._HopCount;
            _VenueTableSize = nm._VenueTableSize;
            _UserNameA = nm._UserNameA;
            _UserNameB = nm._UserNameB;
            _UserNameC = nm._UserNameC;
            _UserNameD = nm._UserNameD;
            _UserPasswordA = nm._UserPasswordA;
            _UserPasswordB = nm._UserPasswordB;
            _UserPasswordC = nm._UserPasswordC;
            _UserPasswordD = nm._UserPasswordD;
            _AdminPassword = nm._AdminPassword;
            _DevFuncPermsA = nm._DevFuncPermsA;
            _DevFuncPermsB = nm._DevFuncPermsB;
            _DevFuncPermsC = nm._DevFuncPermsC;
            _DevFuncPermsD = nm._DevFuncPermsD;
            _ConfigState = nm._ConfigState;
            _AddressMode = nm._AddressMode;
            _DeviceState = nm._DeviceState;
            // New collection objects are built from nm's, so replacing or editing the collection
            // list on one manager does not affect the other.
            PossibleVenueActions = new ActionCollection(nm.PossibleVenueActions);
            VenueTable = new VenueRecallCollection(nm.VenueTable);
            ChannelTable = new ChannelCollection(nm.ChannelTable);
        }
        #endregion
        #region Serialization

     
        /// <summary>
        /// Writes the base object's XML first, then a NodeManager element holding scalar
        /// attributes, base64 byte-array child elements and the nested venue table.
        /// </summary>
        public override void ToXml(XmlTextWriter w)
        {
            try
            {
                // Base content is written before the NodeManager element; FromXml reads in the
                // same order, calling base.FromXml before looking for this element.
                base.ToXml(w);
                
                // Everything up to the matching WriteEndElement below becomes part of this one
                // element, including the venue table.
                w.WriteStartElement("NodeManager");
                // The version written here is the constant 1.
                w.WriteAttributeString("Version", __XMLVersionTag.ToString());
                w.WriteAttributeString("SoftwareVersion", _SoftwareVersion.ToString());
                w.WriteAttributeString("DeveloperAccessRights", _DeveloperAccessRights.ToString());
		        w.WriteAttributeString("HopCount", _HopCount.ToString());
		        w.WriteAttributeString("VenueTableSize", _VenueTableSize.ToString());
		        w.WriteAttributeString("UserNameA", _UserNameA);
		        w.WriteAttributeString("UserNameB", _UserNameB);
		        w.WriteAttributeString("UserNameC", _UserNameC);
		        w.WriteAttributeString("UserNameD", _UserNameD);
		        w.WriteAttributeString("DevFuncPermsA", _DevFuncPermsA.ToString());
		        w.WriteAttributeString("DevFuncPermsB", _DevFuncPermsB.ToString());
		        w.WriteAttributeString("DevFuncPermsC", _DevFuncPermsC.ToString());
		        w.WriteAttributeString("DevFuncPermsD", _DevFuncPermsD.ToString());
		        w.WriteAttributeString("AddressMode", _AddressMode.ToString());
                w.WriteAttributeString("DeviceState", _DeviceState.ToString());
		        
                byte[] ba;
                // The serial number is written only when non-empty; on reading, a missing element
                // leaves the current value in place.
                if (_SerialNumber != null && _SerialNumber.Length > 0) 
                { 
                    w.WriteStartElement("SerialNumber"); 
                    ba = _SerialNumber; 
                    w.WriteAttributeString("Len", ba.Length.ToString()); 
                    w.WriteBase64(ba, 0, ba.Length); 
                    w.WriteEndElement(); 
                }
                // Each password element carries its byte count in Len, followed by its base64
                // content; FromXml uses Len to size the read buffer.
                w.WriteStartElement("UserPasswordA"); ba = _UserPasswordA; w.WriteAttributeString("Len", ba.Length.ToString()); w.WriteBase64(ba, 0, ba.Length); w.WriteEndElement();
                w.WriteStartElement("UserPasswordB"); ba = _UserPasswordB; w.WriteAttributeString("Len", ba.Length.ToString()); w.WriteBase64(ba, 0, ba.Length); w.WriteEndElement();
                w.WriteStartElement("UserPasswordC"); ba = _UserPasswordC; w.WriteAttributeString("Len", ba.Length.ToString()); w.WriteBase64(ba, 0, ba.Length); w.WriteEndElement();
                w.WriteStartElement("UserPasswordD"); ba = _UserPasswordD; w.WriteAttributeString("Len", ba.Length.ToString()); w.WriteBase64(ba, 0, ba.Length); w.WriteEndElement();
                w.WriteStartElement("AdminPassword"); ba = _AdminPassword; w.WriteAttributeString("Len", ba.Length.ToString()); w.WriteBase64(ba, 0, ba.Length); w.WriteEndElement();
                // The venue table is nested inside NodeManager, so FromXml meets its element
                // before the NodeManager end tag.
                VenueTable.ToXml(w);
                w.WriteEndElement();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Reads what ToXml wrote: base content, then the NodeManager attributes, then child
        /// elements until the NodeManager end tag.
        /// </summary>
        public override void FromXml(System.Xml.XmlTextReader r)
        {
            // The base reader must consume its own content first so that the next node read
            // belongs to this class.
            base.FromXml(r);
            
            // Expects the very next node to be the NodeManager element; if it is anything else,
            // none of this class's data is loaded.
            r.Read();
            if (r.Name == "NodeManager")
            {
                // GetAttribute returns null for a missing attribute, and Convert turns a null
                // string into 0, so absent numeric attributes load as 0.
                _DeveloperAccessRights = Convert.ToUInt16(r.GetAttribute("DeveloperAccessRights"));
                _HopCount = Convert.ToByte(r.GetAttribute("HopCount"));
                _VenueTableSize = Convert.ToUInt16(r.GetAttribute("VenueTableSize"));
                _UserNameA = r.GetAttribute("UserNameA");
                _UserNameB = r.GetAttribute("UserNameB");
                _UserNameC = r.GetAttribute("UserNameC");
                _UserNameD = r.GetAttribute("UserNameD");
                _DevFuncPermsA = Convert.ToUInt32(r.GetAttribute("DevFuncPermsA"));
                _DevFuncPermsB = Convert.ToUInt32(r.GetAttribute("DevFuncPermsB"));
                _DevFuncPermsC = Convert.ToUInt32(r.GetAttribute("DevFuncPermsC"));
                _DevFuncPermsD = Convert.ToUInt32(r.GetAttribute("DevFuncPermsD"));
                _AddressMode = Convert.ToByte(r.GetAttribute("AddressMode"));
                // DeviceState is reset to 0 on load regardless of the saved attribute.
                _DeviceState = 0;

                // The table is cleared before reading, so a file without a VenueRecallCollection
                // element loads an empty table.
                VenueTable = new VenueRecallCollection();

                // Reads until the NodeManager end element is found or the input ends.
                while (r.Read())
                {
                    // Self-closing elements are skipped entirely, so an empty password element
                    // leaves the existing value unchanged.
                    if (!r.IsEmptyElement)
                    {
                        if (r.NodeType == XmlNodeType.Element) 
                        {
                            int size; byte[] data;
                            switch (r.Name)
                            {
                                // Len sizes the buffer; for example Len="16" allocates 16 bytes
                                // and ReadBase64 fills them from the element's content.
                                case ("SerialNumber"): size = Convert.ToUInt16(r.GetAttribute("Len")); data = new byte[size]; r.ReadBase64(data, 0, size); _SerialNumber = data; break;
                                case ("UserPasswordA"): size = Convert.ToUInt16(r.GetAttribute("Len")); data = new byte[size]; r.ReadBase64(data, 0, size); _UserPasswordA = data; break;
                                case ("UserPasswordB"): size = Convert.ToUInt16(r.GetAttribute("Len")); data = new byte[size]; r.ReadBase64(data, 0, size); _UserPasswordB = data; break;
                                case ("UserPasswordC"): size = Convert.ToUInt16(r.GetAttribute("Len")); data = new byte[size]; r.ReadBase64(data, 0, size); _UserPasswordC = data; break;
                                case ("UserPasswordD"): size = Convert.ToUInt16(r.GetAttribute("Len")); data = new byte[size]; r.ReadBase64(data, 0, size); _UserPasswordD = data; break;
                                // Unlike the other cases, the admin password is assigned through
                                // its virtual property, so overrides of AdminPassword take effect
                                // here.
                                case ("AdminPassword"): size = Convert.ToUInt16(r.GetAttribute("Len")); data = new byte[size]; r.ReadBase64(data, 0, size); AdminPassword = data; break;
                                // Hands the reader to the venue table, which reads its own element
                                // from the current position.
                                case ("VenueRecallCollection"): VenueTable.FromXml(r); break;
                            }
                        }
                        else if (r.NodeType == XmlNodeType.EndElement)
                        {
                            // Only the NodeManager end tag stops the loop; end tags of child
                            // elements are passed over.
                            if (r.Name == "NodeManager")
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }
        #endregion
        #region Notification

        /// <summary>
        /// The notifications Node raises on its NodeManager: a name change is sent to the device as the object's name.
        /// </summary>
        public class SvDescriptors
        {
            /// <summary>
            /// Both descriptors are fixed eObjectChangeType values cast to ulong.
            /// </summary>
            public readonly ulong SetName = (ulong)eObjectChangeType.Name;
            public readonly ulong DeviceState = (ulong)eObjectChangeType.CurrentDeviceState;
        }

        /// <summary>
        /// One shared descriptor instance per manager, created with the manager.
        /// </summary>
        public readonly SvDescriptors SvDesc = new SvDescriptors();

        /// <summary>
        /// Change types specific to this class, numbered 400 to 403; FireNetNotification turns each
        /// one into a device write.
        /// </summary>
        public enum eNodeManagerChangeType: ulong
		{
			NodeUserNames		= 400,
			NodeDevFuncPerms	= 401,
			NodeUserPasswords	= 402,
			RemoteOnlineConfig	= 403
		}
		/// <summary>
		/// Maps a change type to the matching send; for example Type 401 calls
		/// SendSetAccessRightsFunctions, and any other value such as a base change type goes to the
		/// base class.
		/// </summary>
		public override void FireNetNotification(object Sender, ulong Type)
		{
			// Any ulong casts to the enum without checking, so values outside 400 to 403 still
			// reach the default branch.
			eNodeManagerChangeType net = (eNodeManagerChangeType)Type;

			switch ((ulong)net)
			{
				case (ulong)eNodeManagerChangeType.NodeUserNames:	SendSetAccessRightsNames(); break;
				case (ulong)eNodeManagerChangeType.NodeDevFuncPerms:	SendSetAccessRightsFunctions(); break;
				case (ulong)eNodeManagerChangeType.NodeUserPasswords:	SendSetAccessRightsPasswords(); break;
				case (ulong)eNodeManagerChangeType.RemoteOnlineConfig:	SendSetConfigState(); break;
				default: 
					base.FireNetNotification(Sender, Type);
					break;
			}
		}
		#endregion

		/// <summary>
		/// Edit checks come first, then the PCM rule, then access control; the first matching rule
		/// decides the result.
		/// </summary>
		public virtual bool IsDoable(eNmPermissions DesiredPermission)
		{
			// Only an Edit request gets the device-class restriction below; other permissions skip
			// straight to the later checks.
			if (DesiredPermission == eNmPermissions.Edit)
			{
				// Editing a Ralrarex-class device is refused unless this object was loaded from a
				// device file or through copy and paste.
				if (Node != null && !string.IsNullOrEmpty(Node.ClassName) && TeltaNexCommon.IsRalrarexDevice(Node.ClassName) && FromXmlReasonSubtype != FileLoadReasonSubtype.DeviceFileLoadReason && FromXmlReasonSubtype != FileLoadReasonSubtype.CopyPasteReason)
				{
					return false;
				}
			}

			// PCM-class devices are allowed any operation without consulting access control.
			if (TeltaNexCommon.IsPCMDevice(Node.ClassName))
			{
				return true;
			}


			// Addresses that access control does not cover are allowed everything.
			if (!AccessControlManager.IsControlled(Node.Address))
			{
				return true;
			}

			// A controlled address needs both access to the device and a role whose permission
			// mask grants the requested permission; the four masks come from DevFuncPerms.
			return (AccessControlManager.HasAccess(Node.Address) && CheckPoint.IsDoable(Node.Address, DesiredPermission, DevFuncPerms));
		}

		/// <summary>
		/// Each info's tag is one permission bit, set or cleared in each of the four role masks by
		/// its role flag. For example, tag 0x4 with role 1 true and role 2 false gives A |= 0x4 and
		/// B &amp;= ~0x4.
		/// </summary>
		public virtual void SetACDeviceFunctions(AccessControlDeviceFunctionInfo[] funcInfos)
		{
			foreach (AccessControlDeviceFunctionInfo info in funcInfos)
			{
				// The tag is used directly as the bit mask, so a tag covering several bits updates
				// all of them together.
				uint bit = (uint)info.tag;

				// Every role mask is written for every entry, so an entry both grants and revokes;
				// there is no leave-unchanged state.
				if (info.isAccessRole1)
				{
					DevFuncPermsA |= bit;
				}
				else
				{
					DevFuncPermsA &= ~bit;
				}
	
				if (info.isAccessRole2)
				{					
					DevFuncPermsB |= bit;
				}
				else
				{
					DevFuncPermsB &= ~bit;
				}

				if (info.isAccessRole3)
				{
					DevFuncPermsC |= bit;
				}
				else
				{
					DevFuncPermsC &= ~bit;
				}

				if (info.isAccessRole4)
				{					
					DevFuncPermsD |= bit;
				}
				else
				{
					DevFuncPermsD &= ~bit;
				}
			}

			// Fires once after all entries, even for an empty array; FireNetNotification maps this
			// type to SendSetAccessRightsFunctions.
			FireChangeNotification(this, (ulong)eNodeManagerChangeType.NodeDevFuncPerms);
		}

		/// <summary>
		/// Returns one entry for each of eight permissions in a fixed order, each built from the
		/// permission and all four role masks.
		/// </summary>
		public virtual AccessControlDeviceFunctionInfo[] GetACDeviceFunctions()
		{
			// The array length matches the eight assignments below; a new permission needs both a
			// bigger array and a new entry.
			AccessControlDeviceFunctionInfo[] info = new AccessControlDeviceFunctionInfo[8];
			
			info[0] = new AccessControlDeviceFunctionInfo(eNmPermissions.DevView, DevFuncPermsA, DevFuncPermsB, DevFuncPermsC, DevFuncPermsD);
			info[1] = new AccessControlDeviceFunctionInfo(eNmPermissions.FileIO, DevFuncPermsA, DevFuncPermsB, DevFuncPermsC, DevFuncPermsD);
			info[2] = new AccessControlDeviceFunctionInfo(eNmPermissions.Online, DevFuncPermsA, DevFuncPermsB, DevFuncPermsC, DevFuncPermsD);
			info[3] = new AccessControlDeviceFunctionInfo(eNmPermissions.ChangePassword, DevFuncPermsA, DevFuncPermsB, DevFuncPermsC, DevFuncPermsD);
			info[4] = new AccessControlDeviceFunctionInfo(eNmPermissions.Edit, DevFuncPermsA, DevFuncPermsB, DevFuncPermsC, DevFuncPermsD);
			info[5] = new AccessControlDeviceFunctionInfo(eNmPermissions.EditVenueRecall, DevFuncPermsA, DevFuncPermsB, DevFuncPermsC, DevFuncPermsD);
			info[6] = new AccessControlDeviceFunctionInfo(eNmPermissions.Lock, DevFuncPermsA, DevFuncPermsB, DevFuncPermsC, DevFuncPermsD);
			info[7] = new AccessControlDeviceFunctionInfo(eNmPermissions.DevRecall, DevFuncPermsA, DevFuncPermsB, DevFuncPermsC, DevFuncPermsD);

			return info;
		}

		/// <summary>
		/// The base class supplies no form; returning null means there is no device-specific
		/// function form.
		/// </summary>
		public virtual Form GetAccessControlDeviceFunctionForm()
		{
			return null;
		}

		#region Our Exposed Properties
		#region Properties
		/// <summary>
		/// The devices serial number.
		/// </summary>
		[System.ComponentModel.Description("The devices serial number.")]
		[System.ComponentModel.Browsable(false)]
		public virtual byte[] SerialNumber
		{
			get { return _SerialNumber; }
			set { _SerialNumber = value; }
		}
		/// <summary>
		/// The version of the software in the device.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.Description("The version of the software in the device.")]
		public virtual string SoftwareVersion
		{
			get { return _SoftwareVersion; }
			set { _SoftwareVersion = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual ushort DeveloperAccessRights
		{
			get { return _DeveloperAccessRights; }
			set { _DeveloperAccessRights = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual byte HopCount
		{
			get { return _HopCount; }
			set { _HopCount = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual ushort VenueTableSize
		{
			get { return _VenueTableSize; }
			set { _VenueTableSize = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual string UserNameA
		{
			get { return _UserNameA; }
			set { _UserNameA = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual string UserNameB
		{
			get { return _UserNameB; }
			set { _UserNameB = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual string UserNameC
		{
			get { return _UserNameC; }
			set { _UserNameC = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual string UserNameD
		{
			get { return _UserNameD; }
			set { _UserNameD = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual byte[] UserPasswordA
		{
			get { return _UserPasswordA; }
			set { _UserPasswordA = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual byte[] UserPasswordB
		{
			get { return _UserPasswordB; }
			set { _UserPasswordB = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual byte[] UserPasswordC
		{
			get { return _UserPasswordC; }
			set { _UserPasswordC = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual byte[] UserPasswordD
		{
			get { return _UserPasswordD; }
			set { _UserPasswordD = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual byte[] AdminPassword
		{
			get { return _AdminPassword; }
			set { _AdminPassword = value; }
		}
		/// <summary>
		/// Bundles the four role masks as permission values, in A to D order, for
		/// CheckPoint.IsDoable.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public eNmPermissions[] DevFuncPerms
		{
			get
			{
				// Each mask is cast straight to the enum, so combined bits pass through unchanged.
				eNmPermissions[] perms = new eNmPermissions[4];
				perms[0] = (eNmPermissions)_DevFuncPermsA;
				perms[1] = (eNmPermissions)_DevFuncPermsB;
				perms[2] = (eNmPermissions)_DevFuncPermsC;
				perms[3] = (eNmPermissions)_DevFuncPermsD;
				return perms;
			}
			// The setter reads value[0] to value[3], so the array must hold at least four entries
			// or indexing throws.
			set
			{
				_DevFuncPermsA = (uint)value[0];
				_DevFuncPermsB = (uint)value[1];
				_DevFuncPermsC = (uint)value[2];
				_DevFuncPermsD = (uint)value[3];
			}
		}
		/// <summary>
		/// Raw mask for role A; SetACDeviceFunctions and ReceiveSetAttributes both write through
		/// this property.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public virtual uint DevFuncPermsA
		{
			get { return _DevFuncPermsA; }
			set { _DevFuncPermsA = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual uint DevFuncPermsB
		{
			get { return _DevFuncPermsB; }
			set { _DevFuncPermsB = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual uint DevFuncPermsC
		{
			get { return _DevFuncPermsC; }
			set { _DevFuncPermsC = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual uint DevFuncPermsD
		{
			get { return _DevFuncPermsD; }
			set { _DevFuncPermsD = value; }
		}
		[System.ComponentModel.Browsable(false)]
		public virtual byte AddressMode
		{
			get { return _AddressMode; }
			set { _AddressMode = value; }
		}
		/// <summary>
		/// Local config state; RemoteConfigState above gives the device-reported value instead.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public virtual byte[] ConfigState
		{
			get { return _ConfigState; }
			set { _ConfigState = value; }
		}

		[System.ComponentModel.Browsable(false)]
		public override Object.eObjectIcons ExplorerIcon
		{
			get { return Object.eObjectIcons.NodeManager; }
		}
		#endregion
		#endregion
		#region Communication

		/// <summary>
		/// Returns true for attributes that SendGetAllAttributes must leave out of its request.
		/// </summary>
		public virtual bool FilterSendGetAllAttributes(eNmAttributes attr)
		{
			switch (attr)
			{
				// The config state is never requested in a bulk read; its value is kept by the
				// discovery manager.
				case eNmAttributes.RemoteConfigState:
					return true;
				// Container layout attributes are left out when the product version is not
				// venue-data aware.
				case eNmAttributes.ChannelContrainers:
				case eNmAttributes.ContainerId:
				case eNmAttributes.ContainerPosition:
					return (!Node.ProductInfo.VenueDataAware(Node.ProductInfo.VersionString));
				
				// Type and GUID need V3 venue-data awareness, a separate check from the one above.
				case eNmAttributes.ContainerType:
				case eNmAttributes.ContainerGuid:
					return (!Node.ProductInfo.VenueDataV3Aware(Node.ProductInfo.VersionString));
				
				// Every attribute not listed is requested.
				default:
					return false;
			}
		}
		/// <summary>
		/// Sends one read request for every eNmAttributes value the filter keeps; it does nothing
		/// when the node is offline.
		/// </summary>
		public void SendGetAllAttributes()
		{
            if (!Node.Online)
            {
                return;
            }
            // Get all attributes that are settable..
			Array attributes = Enum.GetValues(typeof(eNmAttributes));
			ArrayList indices = new ArrayList();
			for (int i = 0; i < attributes.Length; i++)
			{
                // A derived class can override FilterSendGetAllAttributes to widen or narrow this
                // set.
                if (!FilterSendGetAllAttributes((eNmAttributes)attributes.GetValue(i)))
                {
                    indices.Add((ushort)(eNmAttributes)attributes.GetValue(i));
                }
			}
			ushort[] attribs = new ushort[indices.Count];
			indices.CopyTo(attribs);
			// The send result is not passed back to the caller.
			SendGetAttributes(attribs);                        
		}

		/// <summary>
		/// These getters each send a read for a single attribute and return SendGetAttributes's
		/// result.
		/// </summary>
		public bool SendGetSerialNumber() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.SerialNumber}); }
		public bool SendGetSoftwareVersion() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.SoftwareVersion}); }
		public bool SendGetDeveloperAccessRights() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.DeveloperAccessRights}); }
		public bool SendGetHotCount() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.HopCount}); }
		public bool SendGetVenueTableSize() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.VenueTableSize}); }
		public bool SendGetUserNameA() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.UserNameA}); }
		public bool SendGetUserNameB() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.UserNameB}); }
		public bool SendGetUserNameC() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.UserNameC}); }
		public bool SendGetUserNameD() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.UserNameD}); }
		/// <summary>
		/// Reads the four user names in one request.
		/// </summary>
		public bool SendGetUserNames() { return SendGetAttributes(new ushort[] { (ushort)eNmAttributes.UserNameA, (ushort)eNmAttributes.UserNameB, (ushort)eNmAttributes.UserNameC, (ushort)eNmAttributes.UserNameD }); }
		public bool SendGetUserPasswordA() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.UserPasswordA}); }
		public bool SendGetUserPasswordB() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.UserPasswordB}); }
		public bool SendGetUserPasswordC() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.UserPasswordC}); }
		public bool SendGetUserPasswordD() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.UserPasswordD}); }
		/// <summary>
		/// Reads the four user passwords and the admin password in one request.
		/// </summary>
		public bool SendGetUserPasswords() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.UserPasswordA, (ushort)eNmAttributes.UserPasswordB, (ushort)eNmAttributes.UserPasswordC, (ushort)eNmAttributes.UserPasswordD, (ushort)eNmAttributes.AdminPassword}); }
		public bool SendGetAdminPassword() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.AdminPassword}); }
		public bool SendGetDevFuncPermsA() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.DevFuncPermsA}); }
		public bool SendGetDevFuncPermsB() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.DevFuncPermsB}); }
		public bool SendGetDevFuncPermsC() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.DevFuncPermsC}); }
		public bool SendGetDevFuncPermsD() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.DevFuncPermsD}); }
		public bool SendGetAddressMode() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.AddressMode}); }
		public bool SendGetDeviceFunctionPermissions() { return SendGetAttributes(new ushort[] {(ushort)eNmAttributes.DevFuncPermsA, (ushort)eNmAttributes.DevFuncPermsB, (ushort)eNmAttributes.DevFuncPermsC, (ushort)eNmAttributes.DevFuncPermsD}); }
		/// <summary>
		/// Requests the container layout attributes, adding type and GUID when the stored
		/// SoftwareVersion is V3 aware.
		/// </summary>
		public bool SendGetVenueData()
        {
            // Uses this manager's SoftwareVersion, while FilterSendGetAllAttributes checks the
            // product's VersionString.
            if (Node.ProductInfo.VenueDataV3Aware(SoftwareVersion))
            {
                return SendGetAttributes(new ushort[] { (ushort)eNmAttributes.ChannelContrainers, (ushort)eNmAttributes.ContainerId, (ushort)eNmAttributes.ContainerPosition, (ushort)eNmAttributes.ContainerType, (ushort)eNmAttributes.ContainerGuid });
            }
            else
            {
                return SendGetAttributes(new ushort[] { (ushort)eNmAttributes.ChannelContrainers, (ushort)eNmAttributes.ContainerId, (ushort)eNmAttributes.ContainerPosition });
            }
        }
		/// <summary>
		/// Pushes the venue table first and then every settable attribute; each step returns early
		/// on its own if the node is offline.
		/// </summary>
		public override void SendCustomCreateVD()
		{
			SendSetVenueTable();
            SendSetAllAttributes();
        }
        /// <summary>
        /// Returns true for attributes SendSetAllAttributes must not write; these are the values
        /// the device reports rather than accepts.
        /// </summary>
        public virtual bool FilterSendSetAllAttributes(eNmAttributes attr)
        {
            switch (attr)
            {
                case eNmAttributes.ClassName:
                case eNmAttributes.Flags:
                case eNmAttributes.SerialNumber:
                case eNmAttributes.SoftwareVersion:
                case eNmAttributes.VenueTableSize:
                case eNmAttributes.RemoteConfigState:
                case eNmAttributes.DeviceState:
                    return true;
                default:
                    return false;
            }
        }
		/// <summary>
		/// Writes every eNmAttributes value the filter keeps; every such value must also have a
		/// case in SendSetAttributes, whose default branch rejects the whole batch.
		/// </summary>
		public void SendSetAllAttributes()
		{
            if (!Node.Online)
            {
                return;
            }
            Array attributes = Enum.GetValues(typeof(eNmAttributes));
            ArrayList indices = new ArrayList();
            for (int i = 0; i < attributes.Length; i++)
            {
                // The ID attribute passes this filter, so the folder path is sent and a name
                // read-back follows in SendSetAttributes.
                if (!FilterSendSetAllAttributes((eNmAttributes)attributes.GetValue(i)))
                {
                    indices.Add((ushort)(eNmAttributes)attributes.GetValue(i));
                }
            }
            ushort[] attribs = new ushort[indices.Count];
            indices.CopyTo(attribs);

            // This goes through the override below, so its Ralrarex check, follow-up reads and
            // logging all apply.
            SendSetAttributes(attribs);
        }
        /// <summary>
        /// Sends the four user names directly through Messaging, bypassing SendSetAttributes and
        /// its follow-up reads.
        /// </summary>
        public void SendSetAccessRightsNames()
		{
            if (!Node.Online)
            {
                return;
            }
			// IDs and wire types are fixed here; each value comes from its property at the time of
			// the call.
			ATTRIB_DATA[] ad = new ATTRIB_DATA[4];
			ad[0] = new ATTRIB_DATA(); ad[0].ID = (ushort)eNmAttributes.UserNameA; ad[0].Type = eSvValueTypes.String; ad[0].Val = UserNameA;
			ad[1] = new ATTRIB_DATA(); ad[1].ID = (ushort)eNmAttributes.UserNameB; ad[1].Type = eSvValueTypes.String; ad[1].Val = UserNameB;
			ad[2] = new ATTRIB_DATA(); ad[2].ID = (ushort)eNmAttributes.UserNameC; ad[2].Type = eSvValueTypes.String; ad[2].Val = UserNameC;
			ad[3] = new ATTRIB_DATA(); ad[3].ID = (ushort)eNmAttributes.UserNameD; ad[3].Type = eSvValueTypes.String; ad[3].Val = UserNameD;

			// The result of the send is not passed back.
			Messaging.SendSetAttributes(ad, IQAddress);
		}
		/// <summary>
		/// Sends the four role masks as Unsigned32 values; this is the write FireNetNotification
		/// triggers for type 401.
		/// </summary>
		public void SendSetAccessRightsFunctions()
		{
            if (!Node.Online)
            {
                return;
            }
			ATTRIB_DATA[] ad = new ATTRIB_DATA[4];
			ad[0] = new ATTRIB_DATA(); ad[0].ID = (ushort)eNmAttributes.DevFuncPermsA; ad[0].Type = eSvValueTypes.Unsigned32; ad[0].Val = DevFuncPermsA;
			ad[1] = new ATTRIB_DATA(); ad[1].ID = (ushort)eNmAttributes.DevFuncPermsB; ad[1].Type = eSvValueTypes.Unsigned32; ad[1].Val = DevFuncPermsB;
			ad[2] = new ATTRIB_DATA(); ad[2].ID = (ushort)eNmAttributes.DevFuncPermsC; ad[2].Type = eSvValueTypes.Unsigned32; ad[2].Val = DevFuncPermsC;
			ad[3] = new ATTRIB_DATA(); ad[3].ID = (ushort)eNmAttributes.DevFuncPermsD; ad[3].Type = eSvValueTypes.Unsigned32; ad[3].Val = DevFuncPermsD;

			Messaging.SendSetAttributes(ad, IQAddress);
		}
		/// <summary>
		/// Sends all five passwords as binary; unlike SendSetAttributes, no admin password
		/// read-back follows.
		/// </summary>
		public void SendSetAccessRightsPasswords()
		{
            if (!Node.Online)
            {
                return;
            }
			// Five entries: the four user passwords and then the admin password.
			ATTRIB_DATA[] ad = new ATTRIB_DATA[5];
			ad[0] = new ATTRIB_DATA(); ad[0].ID = (ushort)eNmAttributes.UserPasswordA; ad[0].Type = eSvValueTypes.Binary; ad[0].Val = UserPasswordA;
			ad[1] = new ATTRIB_DATA(); ad[1].ID = (ushort)eNmAttributes.UserPasswordB; ad[1].Type = eSvValueTypes.Binary; ad[1].Val = UserPasswordB;
			ad[2] = new ATTRIB_DATA(); ad[2].ID = (ushort)eNmAttributes.UserPasswordC; ad[2].Type = eSvValueTypes.Binary; ad[2].Val = UserPasswordC;
			ad[3] = new ATTRIB_DATA(); ad[3].ID = (ushort)eNmAttributes.UserPasswordD; ad[3].Type = eSvValueTypes.Binary; ad[3].Val = UserPasswordD;
			ad[4] = new ATTRIB_DATA(); ad[4].ID = (ushort)eNmAttributes.AdminPassword; ad[4].Type = eSvValueTypes.Binary; ad[4].Val = AdminPassword;

			Messaging.SendSetAttributes(ad, IQAddress);
		}
		/// <summary>
		/// Sends the one-byte address mode on its own.
		/// </summary>
		public void SendSetAddressMode()
		{
            if (!Node.Online)
            {
                return;
            }
			ATTRIB_DATA[] ad = new ATTRIB_DATA[1];
			ad[0] = new ATTRIB_DATA(); ad[0].ID = (ushort)eNmAttributes.AddressMode; ad[0].Type = eSvValueTypes.Unsigned8; ad[0].Val = AddressMode;

			Messaging.SendSetAttributes(ad, IQAddress);
		}
		/// <summary>
		/// Sends ConfigState as it stands; unlike SendSetAttributes, a null ConfigState is not
		/// replaced here.
		/// </summary>
		public  void SendSetConfigState()
		{
            if (!Node.Online)
            {
                return;
            }
			ATTRIB_DATA[] ad = new ATTRIB_DATA[1];
			ad[0] = new ATTRIB_DATA(); ad[0].ID = (ushort)eNmAttributes.RemoteConfigState; ad[0].Type = eSvValueTypes.Binary; ad[0].Val = ConfigState;

			Messaging.SendSetAttributes(ad, IQAddress);
		}

		/// <summary>
		/// Builds a typed entry for each requested ID with the current local value and sends it as
		/// an attributes-info message; it returns false when the node is offline.
		/// </summary>
		public override bool SendGetAttributesInfo(ushort[] Attribs)
		{
            if (!Node.Online)
            {
                return false;
            }
			ATTRIB_DATA[] ad = new ATTRIB_DATA[Attribs.Length];

			int iAttrib=0;
			foreach (ushort attr in Attribs)
			{
				ad[iAttrib] = new ATTRIB_DATA();
				ad[iAttrib].ID = attr;
				
				// The first matching ID fills Type and Val; IDs not in this chain, such as
				// VenueTableSize or AddressMode, keep only their ID.
				if (attr == (ushort)eNmAttributes.ID) { ad[iAttrib].Type = eSvValueTypes.String; ad[iAttrib].Val = Node.FolderPath; }
				else if (attr == (ushort)eNmAttributes.Flags) { ad[iAttrib].Type = eSvValueTypes.Unsigned16; ad[iAttrib].Val = Flags; }
				else if (attr == (ushort)eNmAttributes.SerialNumber) { ad[iAttrib].Type = eSvValueTypes.Binary; ad[iAttrib].Val = SerialNumber; }
				else if (attr == (ushort)eNmAttributes.SoftwareVersion) { ad[iAttrib].Type = eSvValueTypes.String;   ad[iAttrib].Val = SoftwareVersion; }
				else if (attr == (ushort)eNmAttributes.DeveloperAccessRights) { ad[iAttrib].Type = eSvValueTypes.Unsigned16;   ad[iAttrib].Val = DeveloperAccessRights; }
				else if (attr == (ushort)eNmAttributes.HopCount) { ad[iAttrib].Type = eSvValueTypes.Unsigned8;   ad[iAttrib].Val = HopCount; }
				else if (attr == (ushort)eNmAttributes.UserNameA) { ad[iAttrib].Type = eSvValueTypes.String;   ad[iAttrib].Val = UserNameA; }
				else if (attr == (ushort)eNmAttributes.UserNameB) { ad[iAttrib].Type = eSvValueTypes.String;   ad[iAttrib].Val = UserNameB; }
				else if (attr == (ushort)eNmAttributes.UserNameC) { ad[iAttrib].Type = eSvValueTypes.String;   ad[iAttrib].Val = UserNameC; }
				else if (attr == (ushort)eNmAttributes.UserNameD) { ad[iAttrib].Type = eSvValueTypes.String;   ad[iAttrib].Val = UserNameD; }
				else if (attr == (ushort)eNmAttributes.UserPasswordA) { ad[iAttrib].Type = eSvValueTypes.Binary;   ad[iAttrib].Val = UserPasswordA; }
				else if (attr == (ushort)eNmAttributes.UserPasswordB) { ad[iAttrib].Type = eSvValueTypes.Binary;   ad[iAttrib].Val = UserPasswordB; }
				else if (attr == (ushort)eNmAttributes.UserPasswordC) { ad[iAttrib].Type = eSvValueTypes.Binary;   ad[iAttrib].Val = UserPasswordC; }
				else if (attr == (ushort)eNmAttributes.UserPasswordD) { ad[iAttrib].Type = eSvValueTypes.Binary;   ad[iAttrib].Val = UserPasswordD; }
				else if (attr == (ushort)eNmAttributes.AdminPassword) { ad[iAttrib].Type = eSvValueTypes.Binary;   ad[iAttrib].Val = AdminPassword; }
				else if (attr == (ushort)eNmAttributes.DevFuncPermsA) { ad[iAttrib].Type = eSvValueTypes.Unsigned32; ad[iAttrib].Val = DevFuncPermsA; }
				else if (attr == (ushort)eNmAttributes.DevFuncPermsB) { ad[iAttrib].Type = eSvValueTypes.Unsigned32; ad[iAttrib].Val = DevFuncPermsB; }
				else if (attr == (ushort)eNmAttributes.DevFuncPermsC) { ad[iAttrib].Type = eSvValueTypes.Unsigned32; ad[iAttrib].Val = DevFuncPermsC; }
				else if (attr == (ushort)eNmAttributes.DevFuncPermsD) { ad[iAttrib].Type = eSvValueTypes.Unsigned32; ad[iAttrib].Val = DevFuncPermsD; }
                else if (attr == (ushort)eNmAttributes.RemoteConfigState) { ad[iAttrib].Type = eSvValueTypes.Binary; ad[iAttrib].Val = ConfigState; }

                // The index advances for every ID, so the output has one entry per input, matched
                // or not.
                iAttrib++;
			}

			// The result comes from Messaging, so true means the message was handed off, not that
			// the device answered.
			return Messaging.SendGetAttributesInfo(ad, IQAddress);
		}

		/// <summary>
		/// Packs the requested attributes with their current local values, sends them in one
		/// message, then reads back some of them; it returns false when offline, for null input or
		/// for an unknown ID.
		/// </summary>
		public override bool SendSetAttributes(ushort[] Attribs)
		{
            // An empty array passes this check and is sent as an empty message.
            if (!Node.Online || Attribs == null)
            {
                return false;
            }
			// For Ralrarex-class devices a request made up only of the ID attribute returns false
			// without sending; ID inside a larger batch is still sent.
			if (!string.IsNullOrEmpty(ClassName) && TeltaNexCommon.IsRalrarexDevice(ClassName))
			{
				// Trap for EX skip because EX doesnt have the required attribute to set the path
				if (Attribs.Length == 1 && Attribs[0] == (ushort)eNmAttributes.ID)
				{
					return false;
				}
			}
			// One entry per requested ID, filled in the switch below in the same order.
			ATTRIB_DATA[] ad = new ATTRIB_DATA[Attribs.Length];

			// These flags choose which read-backs run after the send; each is set by the attribute
			// types that need one.
			bool sendGetName = false;
			bool sendGetAdmin = false;
            bool sendGetVenueData = false;
            // Taken once, because VenueData builds a new object on every read; all container
            // attributes in this batch then come from the same snapshot.
            VenueData vd = VenueData;

			for (int i=0; i<Attribs.Length; i++)
			{
				ushort attr = Attribs[i];

				ad[i] = new ATTRIB_DATA();
				ad[i].ID = attr;
				// IDs are cast to the enum, so an unlisted value reaches the default branch.
				switch ((eNmAttributes)attr)
				{
					case eNmAttributes.ClassName: 
                        ad[i].Type = eSvValueTypes.String; 
                        ad[i].Val = ClassName; 
                        break;
                    // The folder path is sent as the ID, and a name read follows so the local name
                    // matches what the device stored.
                    case eNmAttributes.ID: 
                        ad[i].Type = eSvValueTypes.String; 
                        ad[i].Val = Node.FolderPath; 
                        sendGetName = true; 
                        break;
					case eNmAttributes.Flags: 
                        ad[i].Type = eSvValueTypes.Unsigned16; 
                        ad[i].Val = Flags; 
                        break;
					case eNmAttributes.SerialNumber: 
                        ad[i].Type = eSvValueTypes.Binary; 
                        ad[i].Val = SerialNumber; 
                        break;
					case eNmAttributes.SoftwareVersion: 
                        ad[i].Type = eSvValueTypes.String; 
                        ad[i].Val = SoftwareVersion; 
                        break;
					case eNmAttributes.DeveloperAccessRights: 
                        ad[i].Type = eSvValueTypes.Unsigned16; 
                        ad[i].Val = DeveloperAccessRights; 
                        break;
					case eNmAttributes.HopCount: 
                        ad[i].Type = eSvValueTypes.Unsigned8; 
                        ad[i].Val = HopCount; 
                        break;
					case eNmAttributes.VenueTableSize: 
                        ad[i].Type = eSvValueTypes.Unsigned16; 
                        ad[i].Val = VenueTableSize; 
                        break;
					case eNmAttributes.UserNameA: 
                        ad[i].Type = eSvValueTypes.String; 
                        ad[i].Val = UserNameA; 
                        break;
					case eNmAttributes.UserNameB: 
                        ad[i].Type = eSvValueTypes.String; 
                        ad[i].Val = UserNameB; 
                        break;
					case eNmAttributes.UserNameC: 
                        ad[i].Type = eSvValueTypes.String; 
                        ad[i].Val = UserNameC; 
                        break;
					case eNmAttributes.UserNameD: 
                        ad[i].Type = eSvValueTypes.String; 
                        ad[i].Val = UserNameD; 
                        break;
					case eNmAttributes.UserPasswordA: 
                        ad[i].Type = eSvValueTypes.Binary; 
                        ad[i].Val = UserPasswordA; 
                        break;
					case eNmAttributes.UserPasswordB: 
                        ad[i].Type = eSvValueTypes.Binary; 
                        ad[i].Val = UserPasswordB; 
                        break;
					case eNmAttributes.UserPasswordC: 
                        ad[i].Type = eSvValueTypes.Binary; 
                        ad[i].Val = UserPasswordC; 
                        break;
					case eNmAttributes.UserPasswordD: 
                        ad[i].Type = eSvValueTypes.Binary; 
                        ad[i].Val = UserPasswordD; 
                        break;
					// Setting the admin password triggers a read-back, whose reply
					// ReceiveSetAttributes passes on to the discovery manager.
					case eNmAttributes.AdminPassword:
                        ad[i].Type = eSvValueTypes.Binary;
                        ad[i].Val = AdminPassword;
                        sendGetAdmin = true;
                        break;
					case eNmAttributes.DevFuncPermsA:
                        ad[i].Type = eSvValueTypes.Unsigned32;
                        ad[i].Val = DevFuncPermsA;
                        break;
					case eNmAttributes.DevFuncPermsB:
                        ad[i].Type = eSvValueTypes.Unsigned32;
                        ad[i].Val = DevFuncPermsB;
                        break;
					case eNmAttributes.DevFuncPermsC:
                        ad[i].Type = eSvValueTypes.Unsigned32;
                        ad[i].Val = DevFuncPermsC;
                        break;
					case eNmAttributes.DevFuncPermsD:
                        ad[i].Type = eSvValueTypes.Unsigned32;
                        ad[i].Val = DevFuncPermsD;
                        break;
					case eNmAttributes.AddressMode:
                        ad[i].Type = eSvValueTypes.Unsigned8;
                        ad[i].Val = AddressMode;
                        break;
					// A null ConfigState is sent as a single zero byte instead of null.
					case eNmAttributes.RemoteConfigState:
                        ad[i].Type = eSvValueTypes.Binary;
                        if (ConfigState == null)
                        {
                            ad[i].Val = new byte[1];
                        }
                        else
                        {
                            ad[i].Val = ConfigState;
                        }
                        break;
                    case eNmAttributes.DeviceState:
                        ad[i].Type = eSvValueTypes.Unsigned32;
                        ad[i].Val = _DeviceState;
                        break;
                    // Any container attribute sets the flag, so one SendGetVenueData call follows
                    // however many of them were sent.
                    case eNmAttributes.ContainerId:
                        ad[i].Type = eSvValueTypes.Unsigned16;
                        ad[i].Val = vd.ContainerId;
                        sendGetVenueData = true;
                        break;
                    // Packs the position into one 16-bit value: Y in the first byte, X in the
                    // second.
                    case eNmAttributes.ContainerPosition:
                        ad[i].Type = eSvValueTypes.Unsigned16;
                        // The byte casts keep only the low 8 bits, so coordinates above 255 wrap;
                        // 260 becomes 4.
                        byte[] data = {(byte)vd.ContainerPosition.Y, (byte)vd.ContainerPosition.X};
                        // BitConverter uses machine byte order; on a little-endian machine X=3,
                        // Y=5 gives bytes {5,3}, which is 5 + 3×256 = 773.
                        ushort val = BitConverter.ToUInt16(data, 0);
                        ad[i].Val = val;
                        sendGetVenueData = true;
                        break;
                    // The whole VenueData is serialized into this single binary attribute.
                    case eNmAttributes.ChannelContrainers:
                        ad[i].Type = eSvValueTypes.Binary;
                        ad[i].Val = vd.Serialize();
                        sendGetVenueData = true;
                        break;
                    case eNmAttributes.ContainerType:
                        ad[i].Type = eSvValueTypes.Unsigned16;
                        ad[i].Val = (ushort)vd.ContainerType;
                        sendGetVenueData = true;
                        break;
                    case eNmAttributes.ContainerGuid:
                        ad[i].Type = eSvValueTypes.Binary;
                        ad[i].Val = vd.ContainerGuid.ToByteArray();
                        sendGetVenueData = true;
                        break;
                    // An unknown ID is logged and ends the call with false before anything is
                    // sent, even if the other entries were valid.
                    default: 
                        RenriRa.Log(this.Node.Address, logType.eOutgoingPacket, logCategory.eResponses, logPriority.eError, DateTime.Now, "SendSetAttributes", "Unknown Attribute:" + attr); 
                        return false;
				}
			}
			// Read-backs run after the send whether or not it succeeded.
			bool ret = Messaging.SendSetAttributes(ad, IQAddress);
			// Name, then admin password, then venue data, each sent as a separate request.
			if (sendGetName)	{ SendGetName(); }
			if (sendGetAdmin)	{ SendGetAdminPassword(); }
            if (sendGetVenueData) 
            { 
                SendGetVenueData(); 
            }
			return ret;
		}

        /// <summary>
        /// Each of these sends a single attribute through SendSetAttributes, which takes the value
        /// from the matching property.
        /// </summary>
        public bool SendSetSerialNumber(byte[] serialnum) { return SendSetAttributes(new ushort[] { (ushort)eNmAttributes.SerialNumber }); }
        public bool SendSetSoftwareVersion(string version) { return SendSetAttributes(new ushort[] { (ushort)eNmAttributes.SoftwareVersion }); }
        public bool SendSetDeveloperAccessRights(UInt16 rights) { return SendSetAttributes(new ushort[] { (ushort)eNmAttributes.DeveloperAccessRights }); }
        public bool SendSetHotCount(byte hopcount) { return SendSetAttributes(new ushort[] { (ushort)eNmAttributes.HopCount }); }
        public bool SendGetUserNameA(string name) { return SendSetAttributes(new ushort[] { (ushort)eNmAttributes.UserNameA }); }
        public bool SendGetUserNameB(string name) { return SendSetAttributes(new ushort[] { (ushort)eNmAttributes.UserNameB }); }
        public bool SendGetUserNameC(string name) { return SendSetAttributes(new ushort[] { (ushort)eNmAttributes.UserNameC }); }
        public bool SendGetUserNameD(string name) { return SendSetAttributes(new ushort[] { (ushort)eNmAttributes.UserNameD }); }
        public bool SendGetUserPasswordA(string password) { return SendSetAttributes(new ushort[] { (ushort)eNmAttributes.UserPasswordA }); }
        public bool SendGetUserPasswordB(string password) { return SendSetAttributes(new ushort[] { (ushort)eNmAttributes.UserPasswordB }); }
        public bool SendGetUserPasswordC(string password) { return SendSetAttributes(new ushort[] { (ushort)eNmAttributes.UserPasswordC }); }
        public bool SendGetUserPasswordD(string password) { return SendSetAttributes(new ushort[] { (ushort)eNmAttributes.UserPasswordD }); }

		/// <summary>
		/// NodeManager can store given a valid value depending on the node desired but any node can be stored
		/// via the explorer UI
		/// </summary>
		public virtual bool SendStore(byte action, byte storenum)
		{
			return Messaging.SendStore(action, storenum, IQAddress);
		}
		/// <summary>
		/// Sends a recall of the given kind; RunVenue numbers go out as given, and all other
		/// actions pass through LocalRecallWordOutAdjuster first.
		/// </summary>
		public virtual bool SendRecall(byte action, ushort RecallNum, byte VdIndex)
		{
            if (!Node.Online)
            {
                return false;
            }
            // Venue recall numbers are not adjusted; only local recall numbers go through the
            // adjuster.
            if (action == (byte)eNmAction.RunVenue)
            {
                return Messaging.SendRecall(action, RecallNum, IQAddress);
            }
            else
            {
                // With the base adjuster the number is unchanged; overrides can remap it.
                return Messaging.SendRecall(action, LocalRecallWordOutAdjuster(RecallNum), IQAddress);
            }
		}

        /// <summary>
        /// Selects how venue actions are sent: true uses each action's string recall, false its
        /// adjusted numeric recall; the default is numeric.
        /// </summary>
        private bool _VenueActionsAsString = false;
        [System.ComponentModel.Browsable(false)]
        public bool VenueActionsAsString
        {
            get { return _VenueActionsAsString; }
            set { _VenueActionsAsString = value; }
        }

        /// <summary>
        /// Identity in this class; it maps a numeric local recall word received from the device
        /// before it is looked up in PossibleVenueActions.
        /// </summary>
        public virtual ushort LocalRecallWordInAdjuster(ushort v)
        {
            return v;
        }

        /// <summary>
        /// Identity in this class; it maps a local recall word before sending. An override should
        /// be undone by LocalRecallWordInAdjuster, or a table written and read back will not match
        /// its catalogue keys.
        /// </summary>
        public virtual ushort LocalRecallWordOutAdjuster(ushort v)
        {
            return v;
        }

        /// <summary>
        /// Turns the venue table into one mapping per venue recall and sends them all in one
        /// message; it returns false when offline.
        /// </summary>
        public bool SendSetVenueTable()
        {
            if (!Node.Online)
            {
                return false;
            }
            // The array is sized from Count and filled from Collection, so both must describe the
            // same recalls.
            VenueMapping[] mappings = new VenueMapping[VenueTable.Count];
            int mapi = 0;
            // An empty table sends an empty mapping array.
            foreach (VenueRecall vr in VenueTable.Collection)
            {
                int nActions = vr.Actions.Count;
                VenueAction[] actions = new VenueAction[nActions];
                int actionsi = 0;
                foreach (Action act in vr.Actions.Collection)
                {
                    // The same flag is passed to each VenueMapping and to the send, so the
                    // receiver knows which form the actions use.
                    if (VenueActionsAsString)
                    {
                        actions[actionsi++] = new VenueAction((string)act.sLocalRecall, (byte)act.VdIndex, (byte)act.LocalAction);
                    }
                    else
                    {
                        // Numeric recalls pass through the out adjuster, matching how SendRecall
                        // treats non-venue actions.
                        actions[actionsi++] = new VenueAction(LocalRecallWordOutAdjuster((ushort)act.uLocalRecall), (byte)act.VdIndex, (byte)act.LocalAction);
                    }
                }
                mappings[mapi++] = new VenueMapping(vr.uVenueRecall, actions, VenueActionsAsString);
            }

            // The sender address is Messaging.MyAddress; the final argument is passed as 0.
            return Messaging.SendSetVenueTable(mappings, VenueActionsAsString, IQAddress, Messaging.MyAddress, 0);
        }
        /// <summary>
        /// Requests the venue table and marks the node busy; ReceiveGetVenueTableInfo clears the
        /// flag when the reply has been processed.
        /// </summary>
        public virtual bool SendGetVenuTable()
        {
            if (!Node.Online)
            {
                return false;
            }
            // Busy is set before the request so it is already set if the reply arrives quickly.
            Node.Busy = true;
            return Messaging.SendGetVenueTable(IQAddress);
        }
        /// <summary>
        /// Online, the device runs the venue recall itself; otherwise each of the recall's actions
        /// is replayed through SendRecall.
        /// </summary>
        public virtual bool SendVenueRecall(ushort uVenueRecall)
        {
            // The online path sends only the venue number; action lookup is left to the device.
            if (Node.Online)
            {
                return SendRecall((byte)eNmAction.RunVenue, uVenueRecall, 0);
            }
            else
            {
                // An unknown venue recall number sends nothing and still returns true.
                if (VenueTable.Contains(uVenueRecall))
                {
                    foreach (Action act in VenueTable[uVenueRecall].Actions.Collection)
                    {
                        // Stops at the first action whose recall returns false; SendRecall is
                        // virtual, so this depends on the override in use.
                        if (!SendRecall((byte)act.LocalAction, (ushort)act.uLocalRecall, (byte)act.VdIndex))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        #endregion

        #region Communication Response
        /// <summary>
        /// Applies each received attribute to local state when its value has the expected runtime
        /// type; it returns at once for a null list.
        /// </summary>
        public override void ReceiveSetAttributes(ATTRIB_DATA[] AttributeList)
		{
			try
			{
                // A null list returns without logging.
                if (AttributeList == null)
                {
                    return;
                }
                VenueData vd = VenueData;
				// Items are applied in list order; an exception on any item, including an unknown
				// ID, is logged by the catch below and ends processing of the rest.
				foreach (ATTRIB_DATA  itm in AttributeList)
				{
					// Each branch checks the exact runtime type of Val and silently ignores a
					// mismatch; a null Val throws from GetType and is caught below.
					if (itm.ID == (ushort)eNmAttributes.ClassName) { if (itm.Val.GetType() == typeof(string)) _ClassName = (string)itm.Val;	}
					else if (itm.ID == (ushort)eNmAttributes.ID) { if (itm.Val.GetType() == typeof(string) && !ContainsGUID((string)itm.Val)) { Node.SetNameFromPath((string)itm.Val); } }
					else if (itm.ID == (ushort)eNmAttributes.Flags) { if (itm.Val.GetType() == typeof(ushort)) { Flags = (ushort)itm.Val; FireAppNotification(this, (ulong)Storage.eChangeType.StateFlags); } }
					else if (itm.ID == (ushort)eNmAttributes.SerialNumber) { if (itm.Val.GetType() == typeof(byte[])) SerialNumber = (byte[])itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.SoftwareVersion) { if (itm.Val.GetType() == typeof(string)) SoftwareVersion = (string)itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.DeveloperAccessRights) { if (itm.Val.GetType() == typeof(ushort)) DeveloperAccessRights = (ushort)itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.HopCount) { if (itm.Val.GetType() == typeof(byte)) HopCount = (byte)itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.VenueTableSize) { if (itm.Val.GetType() == typeof(ushort)) VenueTableSize = (ushort)itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.UserNameA) { if (itm.Val.GetType() == typeof(string)) _UserNameA = (string)itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.UserNameB) { if (itm.Val.GetType() == typeof(string)) _UserNameB = (string)itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.UserNameC) { if (itm.Val.GetType() == typeof(string)) _UserNameC = (string)itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.UserNameD) { if (itm.Val.GetType() == typeof(string)) _UserNameD = (string)itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.UserPasswordA) { if (itm.Val.GetType() == typeof(byte[])) _UserPasswordA = (byte[])itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.UserPasswordB) { if (itm.Val.GetType() == typeof(byte[])) _UserPasswordB = (byte[])itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.UserPasswordC) { if (itm.Val.GetType() == typeof(byte[])) _UserPasswordC = (byte[])itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.UserPasswordD) { if (itm.Val.GetType() == typeof(byte[])) _UserPasswordD = (byte[])itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.AdminPassword) 
					{ 
						// The admin password is stored locally and also handed to the discovery
						// manager for this address.
						if (itm.Val.GetType() == typeof(byte[]))
						{
							AdminPassword = (byte[])itm.Val;
							// The discovery manager is used without a null check here.
							NodeCollectionManager.Instance.DiscoveryManager.ChangeAdminPassword(Node.Address, AdminPassword);
						}
					}
					else if (itm.ID == (ushort)eNmAttributes.DevFuncPermsA) { if (itm.Val.GetType() == typeof(uint)) DevFuncPermsA = (uint)itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.DevFuncPermsB) { if (itm.Val.GetType() == typeof(uint)) DevFuncPermsB = (uint)itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.DevFuncPermsC) { if (itm.Val.GetType() == typeof(uint)) DevFuncPermsC = (uint)itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.DevFuncPermsD) { if (itm.Val.GetType() == typeof(uint)) DevFuncPermsD = (uint)itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.AddressMode) { if (itm.Val.GetType() == typeof(byte)) AddressMode = (byte)itm.Val; }
					else if (itm.ID == (ushort)eNmAttributes.RemoteConfigState)
					{ 
						// The received config state goes only to the discovery manager, where
						// RemoteConfigState reads it; the local ConfigState is left as it is.
						if (itm.Val.GetType() == typeof(byte[]))
						{
							DiscoveryManager dm =  NodeCollectionManager.Instance.DiscoveryManager;
							// The notification fires after the discovery manager has been updated,
							// so listeners read the new state.
							dm.ChangeConfigState(Node.Address, (byte[])itm.Val); 
							// need to notify of change of state
							FireAppNotification(this, (ulong)eNodeManagerChangeType.RemoteOnlineConfig);
						}
					}
                    else if (itm.ID == (ushort)eNmAttributes.DeviceState)
                    {
                        // Only the state bits that SetDeviceStateBits handles are taken from the
                        // value.
                        if (itm.Val.GetType() == typeof(uint))
                        {
                            SetDeviceStateBits((uint)itm.Val);
                        }
                    }
                    else if (itm.ID == (ushort)eNmAttributes.DiscoveryResponse)
                    {

                    }
                    // dont throw an exception for container container type and guid. NodeManager is generic for non video devices
                    else if (itm.ID == (ushort)eNmAttributes.ContainerId)
                    {

                    }
                    else if (itm.ID == (ushort)eNmAttributes.ContainerPosition)
                    {

                    }
                    else if (itm.ID == (ushort)eNmAttributes.ChannelContrainers)
                    {

                    }
                    else if (itm.ID == (ushort)eNmAttributes.ContainerType)
                    {

                    }
                    else if (itm.ID == (ushort)eNmAttributes.ContainerGuid)
                    {

                    }
					else {throw new Exception("Unknown Attribute:" + itm.ID.ToString());}
				}
			}
			catch (Exception e)
			{
				RenriRa.Log(e);
			}
		}

        /// <summary>
        /// Returns true when the string contains either of two fixed brace-delimited strings; a
        /// received path containing one of them is not applied as the node name.
        /// </summary>
        private bool ContainsGUID(string str)
        {
            // Both searches are ordinal substring searches, so a marker found anywhere in the path
            // counts.
            return str.IndexOf("{1D098AB2-DF4E-4247-AD37-9D02B41E04C8}") != -1 || !(str.IndexOf("{3748C4D5-9985-46f9-9FCE-A188F8BAA2E1}") == -1);
        }

        /// <summary>
        /// Copies the Locked, Online and CheckingSignal bits of val into _DeviceState and leaves
        /// its other bits as they were; the Locate bit drives the parent node instead. For example,
        /// stored Locked with val holding only Online clears Locked and sets Online.
        /// </summary>
        private void SetDeviceStateBits(uint val)
        {
            // Each bit is set when present in val and cleared when absent, so val is the full
            // truth for these three bits.
            if ((val & (uint)eDeviceState.Locked) != 0)
            {
                _DeviceState |= (uint)eDeviceState.Locked;
            }
            else
            {
                _DeviceState &= ~(uint)eDeviceState.Locked;
            }
            if ((val & (uint)eDeviceState.Online) != 0)
            {
                _DeviceState |= (uint)eDeviceState.Online;
            }
            else
            {
                _DeviceState &= ~(uint)eDeviceState.Online;
            }
            if ((val & (uint)eDeviceState.CheckingSignal) != 0)
            {
                _DeviceState |= (uint)eDeviceState.CheckingSignal;
            }
            else
            {
                _DeviceState &= ~(uint)eDeviceState.CheckingSignal;
            }

            // Locate is not stored in _DeviceState; it switches the parent's locate indicator, so
            // Parent must be a Node or the cast throws.
            if ((val & (uint)eDeviceState.Locate) != 0)
            {
                ((Node)Parent).IsLocateOn = true;
            }
            else
            {
                ((Node)Parent).IsLocateOn = false;
            }
        }

        /// <summary>
        /// Replaces the venue table with the device's mappings, resolving each action against
        /// PossibleVenueActions, then clears the Busy flag that SendGetVenuTable set.
        /// </summary>
        public virtual void ReceiveGetVenueTableInfo(VenueMapping[] mappings, bool localRecallDataTypeIsString)
        {
            // The old table is discarded first, so recalls missing from the reply disappear
            // locally.
            VenueTable = new VenueRecallCollection();
            foreach (VenueMapping vm in mappings)
            {
                ActionCollection aclist = new ActionCollection();
                foreach (VenueAction act in vm._actions)
                {
                    // Null action entries are skipped without logging.
                    if (act != null)
                    {
                        // Each action carries its own form flag, so string and numeric actions can
                        // be mixed in one mapping.
                        if (act._lrIsString)
                        {
                            if (PossibleVenueActions.Contains((string)act._localRecallString))
                            {
                                aclist.Add(PossibleVenueActions[(string)act._localRecallString]);
                            }
                            else
                            {
                                RenriRa.Log(Node.Address, logType.eIncomingPacket, logCategory.eMessages, logPriority.eWarning, DateTime.Now, "Invalid Recall", "Received an invalid action recall " + (string)act._localRecallString);
                            }
                        }
                        else
                        {
                            // Numeric recalls pass through the in adjuster before lookup, the
                            // reverse of the out adjuster used when sending.
                            if (PossibleVenueActions.Contains(LocalRecallWordInAdjuster((ushort)act._localRecallUWord)))
                            {
                                aclist.Add(PossibleVenueActions[LocalRecallWordInAdjuster((ushort)act._localRecallUWord)]);
                            }
                            else
                            {
                                RenriRa.Log(Node.Address, logType.eIncomingPacket, logCategory.eMessages, logPriority.eWarning, DateTime.Now, "Invalid Recall", "Received an invalid action recall " + LocalRecallWordInAdjuster((ushort)act._localRecallUWord).ToString());
                            }
                        }
                    }
                }
                // The recall is added even when none of its actions resolved, leaving it with an
                // empty action list.
                VenueTable.Add(new VenueRecall(vm._venueRecall, aclist));
            }
            // Cleared only after the whole table has been rebuilt.
            Node.Busy = false;
        }
        #endregion
    }
}
