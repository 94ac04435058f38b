/*
 * Holds what is known about one node found on the network: its address, its identity block, and a
 * table of attributes keyed by attribute ID that the typed properties read and write. Attributes
 * arrive in batches through AddAttributes. Each typed getter returns null or a default until its
 * entry exists. VenueData combines several entries and reads them only once a whole group is
 * present. The node also keeps a list of network-info entries with costs, sorted so that NetInfo
 * gives the cheapest one. Most accessors lock on the instance, but the network-info members do
 * not.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using System.Windows.Forms;
using System.Drawing;

namespace TELTANEX.VALRIBEX.Storage
{
    public class DetectedNode
    {
        

        private ushort _nodeAddress;
        public ushort NodeAddress
        {
            get { lock (this) { return _nodeAddress; } }
            internal set { lock (this) { _nodeAddress = value; } }
        }

        /// <summary>
        /// The NodeAddress setter does not touch this flag; it changes only through its own
        /// internal setter.
        /// </summary>
        private bool nodeAddressChanged = false;
        public bool NodeAddressChanged
        {
            get { lock (this) { return this.nodeAddressChanged; } }
            internal set { lock(this) { this.nodeAddressChanged = value; } }
        }

        private GUID_BLOCK_TYPE _guid;
        public GUID_BLOCK_TYPE Guid
        {
            get { lock (this) { return _guid; } }
            internal set { lock (this) { _guid = value; } }
        }

        /// <summary>
        /// Starts at DateTime.MinValue until a send time is recorded.
        /// </summary>
        private DateTime _lastSentGetAttributes = DateTime.MinValue;
        public DateTime LastSentGetAttributes
        {
            get { lock (this) { return _lastSentGetAttributes; } }
            internal set { lock (this) { _lastSentGetAttributes = value; } }
        }

        /// <summary>
        /// Maps an attribute ID, cast to ushort, to the ATTRIB_DATA last stored for it. The typed
        /// getters and setters below use it under lock(this), while VenueDataReceived and
        /// VenueDataV3Received only test for keys.
        /// </summary>
        private Hashtable _attributes = new Hashtable();
        
        /// <summary>
        /// Builds a new GUID_BLOCK_TYPE from the caller's Guid value instead of keeping the
        /// caller's instance.
        /// </summary>
        public DetectedNode(ushort nodeAddress, GUID_BLOCK_TYPE guid)
        {
            _nodeAddress = nodeAddress;
            _guid = new GUID_BLOCK_TYPE(guid.Guid);
        }

        /// <summary>
        /// Copies the address, identity and last send time, but assigns the attribute Hashtable
        /// and, when present, the cost list by reference. The new node and rhs therefore share
        /// them, so attributes added or costs set through one are seen by the other.
        /// NodeAddressChanged is not copied and starts false.
        /// </summary>
        public DetectedNode(DetectedNode rhs)
        {
            _nodeAddress = rhs._nodeAddress;
            _guid = new GUID_BLOCK_TYPE(rhs._guid.Guid);
            _lastSentGetAttributes = rhs._lastSentGetAttributes;
            _attributes = rhs._attributes;
            _netInfoCost = rhs._netInfoCost;
        }

        public byte[] AdminPassword
        {
            get
            {
                lock (this) 
                {
                    // The Hashtable indexer yields null for a missing key, so an absent password
                    // returns null instead of throwing.
                    if (_attributes[(ushort)eNmAttributes.ADMIN_PWD] != null) 
                        return ((byte[])((ATTRIB_DATA)_attributes[(ushort)eNmAttributes.ADMIN_PWD]).Val);
                }
                return null;
            }
            internal set
            {
                lock (this)
                {
                    // Replaces any entry for this ID, whether it came from AddAttributes or from
                    // an earlier set.
                    _attributes[(ushort)eNmAttributes.ADMIN_PWD] = new ATTRIB_DATA((eNmAttributes)eNmAttributes.ADMIN_PWD, (eSvValueTypes)eSvValueTypes.M_UINT8_ARRAY, value);
                }
            }
        }

        public string ClassName
        {
            get { 
                lock (this){
                    // There is no setter here; the value changes only when AddAttributes supplies
                    // a CLASS_NAME entry, and it is turned into text with ToString.
                    if (_attributes[(ushort)eNmAttributes.CLASS_NAME] != null) 
                        return ((ATTRIB_DATA)_attributes[(ushort)eNmAttributes.CLASS_NAME]).Val.ToString();
                }
                return null;
            }
        }

        public string Name
        {
            get
            {
                lock (this){
                    if (_attributes[(ushort)eNmAttributes.NODE_NAME] != null)
                        return ((ATTRIB_DATA)_attributes[(ushort)eNmAttributes.NODE_NAME]).Val.ToString();
                }
                return null;
            }
            internal set
            {
                lock (this)
                {
                    // Stored with the M_BYTE_STR value type, and read back through ToString.
                    _attributes[(ushort)eNmAttributes.NODE_NAME] = new ATTRIB_DATA((eNmAttributes)eNmAttributes.NODE_NAME, (eSvValueTypes)eSvValueTypes.M_BYTE_STR, value);
                }
            }
        }

        public byte[] ConfigState
        {
            get
            {
                lock (this) 
                {
                    if (_attributes[(ushort)eNmAttributes.CONFIG_STATE] != null) 
                        return ((byte[])((ATTRIB_DATA)_attributes[(ushort)eNmAttributes.CONFIG_STATE]).Val);
                }
                return null;
            }
            // Unlike the other attribute setters, this one is public.
            set
            {
                lock (this)
                {
                    _attributes[(ushort)eNmAttributes.CONFIG_STATE] = new ATTRIB_DATA((eNmAttributes)eNmAttributes.CONFIG_STATE, (eSvValueTypes)eSvValueTypes.M_UINT8_ARRAY, value);
                }
            }
        }
        public Node.enDeviceState DeviceState
        {
            get
            {
                lock (this)
                {
                    if (_attributes[(ushort)eNmAttributes.DEVICE_STATE] != null)
                        return (Node.enDeviceState)((ATTRIB_DATA)_attributes[(ushort)eNmAttributes.DEVICE_STATE]).Val;
                }
                // A node that has not reported a device state is treated as Normal.
                return Node.enDeviceState.Normal;
            }
            internal set
            {
                lock (this)
                {
                    // Stored as an M_UINT32 holding the enum's numeric value; the getter casts Val
                    // back to the enum.
                    _attributes[(ushort)eNmAttributes.DEVICE_STATE] = new ATTRIB_DATA((eNmAttributes)eNmAttributes.DEVICE_STATE, eSvValueTypes.M_UINT32, (uint)value);
                }
            }
        }

        public GUID_BLOCK_TYPE SerialNumber
        {
            get
            {
                lock (this)
                {
                    if (_attributes[(ushort)eNmAttributes.SERIAL_NO] != null)
                    {
                        // A new GUID_BLOCK_TYPE is built from the stored bytes on every read.
                        GUID_BLOCK_TYPE serialNum = new GUID_BLOCK_TYPE((byte[])((ATTRIB_DATA)_attributes[(ushort)eNmAttributes.SERIAL_NO]).Val);
                        
                        //sometimes, this is returned as a zeroed out guid, we dont want tht
                        //however, for Backwards Compatibility, we will return the Guid if no Serial Number is set.
                        if (serialNum.Equals(new GUID_BLOCK_TYPE()) == false)
                        {
                            return serialNum;
                        }
                    }
                }
                return this.Guid;
            }
        }

        public string SoftwareVersion
        {
            get
            {
                lock (this){
                    if (_attributes[(ushort)eNmAttributes.SW_VERSION] != null) 
                        return ((ATTRIB_DATA)_attributes[(ushort)eNmAttributes.SW_VERSION]).Val.ToString();
                }
                return null;
            }
        }

        public VenueData VenueData
        {
            get
            {
                // A default VenueData is returned when the three base entries are not all present.
                VenueData data = new VenueData();
                lock (this)
                {
                    // Only reached when VENUE_GROUP, CONTAINER_ID and CONTAINER_POSITION all
                    // exist; the casts below expect byte[], ushort and ushort values.
                    if (this.VenueDataReceived)
                    {
                        data.Deserialize((byte[])((ATTRIB_DATA)_attributes[(ushort)eNmAttributes.VENUE_GROUP]).Val);
                        data.ContainerId = (ushort)((ATTRIB_DATA)_attributes[(ushort)eNmAttributes.CONTAINER_ID]).Val;
                        ushort pos = (ushort)((ATTRIB_DATA)_attributes[(ushort)eNmAttributes.CONTAINER_POSITION]).Val;
                        // Two coordinates are packed into one ushort. BitConverter uses machine
                        // byte order, so on a little-endian machine byte 0 is the low byte. For
                        // pos 0x0305 the bytes are 05, 03 and the point becomes X=3, Y=5: the high
                        // byte gives X and the low byte gives Y.
                        byte[] posAsBytes = BitConverter.GetBytes(pos);
                        data.ContainerPosition = new Point(posAsBytes[1], posAsBytes[0]);
                        // Container type and GUID are read only when both newer entries exist;
                        // otherwise those VenueData fields keep their defaults.
                        if (this.VenueDataV3Received)
                        {
                            data.ContainerType = (DeviceContainerType)(ushort)((ATTRIB_DATA)_attributes[(ushort)eNmAttributes.CONTAINER_TYPE]).Val;
                            System.Guid containerGuid = System.Guid.Empty;
                            try
                            {
                                // A CONTAINER_GUID value that is not a byte array leaves
                                // containerGuid as Guid.Empty.
                                if (((ATTRIB_DATA)_attributes[(ushort)eNmAttributes.CONTAINER_GUID]).Val is byte[])
                                {
                                    byte[] containerBytes = (byte[])((ATTRIB_DATA)_attributes[(ushort)eNmAttributes.CONTAINER_GUID]).Val;
                                    GUID_BLOCK_TYPE containerGuidBlock = new GUID_BLOCK_TYPE(containerBytes);
                                    containerGuid = new System.Guid(containerGuidBlock.Guid);
                                }
                            }
                            catch (Exception ximpossible)
                            {
                                // A failure while converting the GUID bytes is logged at high
                                // priority and does not stop the property; ContainerGuid is then
                                // set to Guid.Empty.
                                RenriRa.Log( (ushort)0, logType.TELTANEX_PROTOCOL, logCategory.TELTANEX_NORMAL, logPriority.HIGH, DateTime.Now, "DetectedNode.VenueData", ximpossible.ToString());
                            }
                            data.ContainerGuid = containerGuid;
                        }
                    }
                }
                return data;
            }
        }

        public bool VenueDataReceived
        {
            get
            {
                // Checks only that the keys are present; the stored values are not inspected.
                return (_attributes.ContainsKey((ushort)eNmAttributes.VENUE_GROUP) &&
                        _attributes.ContainsKey((ushort)eNmAttributes.CONTAINER_ID) &&
                        _attributes.ContainsKey((ushort)eNmAttributes.CONTAINER_POSITION));
            }
        }
        public bool VenueDataV3Received
        {
            get
            {
                return (_attributes.ContainsKey((ushort)eNmAttributes.CONTAINER_TYPE) &&
                    _attributes.ContainsKey((ushort)eNmAttributes.CONTAINER_GUID));
            }
        }

        /// <summary>
        /// Pairs a network-info object with the cost passed to SetNetInfo, and CompareTo orders by
        /// ascending cost. In this file costs come only from a byte, so the subtraction stays
        /// between -255 and 255.
        /// </summary>
        private class NetInfoCost : IComparable<NetInfoCost>
        {
            public INetInfo NetInfo { get; set; }
            public int Cost { get; set; }

            public NetInfoCost(INetInfo netInfo, int cost)
            {
                this.NetInfo = netInfo;
                this.Cost = cost;
            }

            public int CompareTo(NetInfoCost other)
            {
                return this.Cost - other.Cost;
            }
        }

        /// <summary>
        /// Null until the first non-null SetNetInfo call, then re-sorted by cost after every later
        /// call.
        /// </summary>
        private List<NetInfoCost> _netInfoCost;

        /// <summary>
        /// Returns the lowest-cost entry, or null when none has been set. List.Sort is not stable,
        /// so among entries of equal cost, which one comes first is not fixed.
        /// </summary>
        public INetInfo NetInfo
        {
            get
            {
                if (_netInfoCost != null && _netInfoCost.Count > 0)
                {
                    return _netInfoCost[0].NetInfo;
                }
                return null;
            }
        }

        /// <summary>
        /// Adds or updates the entry for value with the given cost. TCP/IP entries match on MAC
        /// address, and the existing object is overwritten with the new one's serialized fields, so
        /// references already handed out by NetInfo see the update. Other types match only when
        /// their whole serialized form is equal, and then only the cost changes. Example: A costs 5
        /// and B costs 9; SetNetInfo(B2, 2), where B2 has B's MAC, updates B in place to cost 2,
        /// and NetInfo then returns B.
        /// </summary>
        internal void SetNetInfo(INetInfo value, byte cost)
        {
            if (value == null)
                return;

            if (_netInfoCost == null)
            {
                _netInfoCost = new List<NetInfoCost>();
                _netInfoCost.Add(new NetInfoCost(value, cost));
                // The first entry needs no matching or sorting.
                return;
            }

            try
            {
                if (value is TCPIPNetworkInfo)
                {
                    TCPIPNetworkInfo right = value as TCPIPNetworkInfo;
                    foreach (NetInfoCost netInfo in _netInfoCost)
                    {
                        TCPIPNetworkInfo left = netInfo.NetInfo as TCPIPNetworkInfo;
                        if (left != null && IsSame(right.MacAddr, left.MacAddr))
                        {
                            int pos = 0;
                            // pos starts at 0 so the whole byte array of the new info is read into
                            // left.
                            left.FromByteArray(right.ToByteArray(), ref pos);
                            netInfo.Cost = cost;
                            return;
                        }
                    }
                }
                else
                {
                    byte[] right = value.ToByteArray();
                    byte[] left;
                    foreach (NetInfoCost netInfo in _netInfoCost)
                    {
                        left = netInfo.NetInfo.ToByteArray();
                        if (IsSame(left, right))
                        {
                            netInfo.Cost = cost;
                            return;
                        }
                    }
                }

                // No entry matched, so the passed object itself is stored.
                _netInfoCost.Add(new NetInfoCost(value, cost));
            }
            finally
            {
                // Sorting runs on every exit path, including the early returns after an update, so
                // the cheapest entry stays first.
                _netInfoCost.Sort();
            }
        }

        /// <summary>
        /// Compares byte by byte; arrays of different lengths are never equal.
        /// </summary>
        private bool IsSame(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
            {
                return false;
            }
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Stores each attribute under its ID, replacing any earlier entry; when the array holds
        /// the same ID twice, the later one wins. Nodes made with the copy constructor share this
        /// table, so they see the new values too.
        /// </summary>
        public void AddAttributes(ATTRIB_DATA[] attributes)
        {
            lock (this)
            {
                foreach (ATTRIB_DATA attrib in attributes)
                {
                    _attributes[(ushort)attrib.ID] = attrib;
                }
            }
        }
    }
}
