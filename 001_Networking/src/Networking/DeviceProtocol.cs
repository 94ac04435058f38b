using System;
using System.Collections.Generic;

using TELTANEX.VALRIBEX.TeltaNexEventLog;


namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Tracks which nodes are online and raises ConnectionActive or ConnectionInactive only when a
    /// node is actually added or removed. Repeated online or offline reports for the same node are
    /// silent.
    /// </summary>
    public class DeviceProtocol : GUIProtocol
    {
        /// <summary>
        /// Fixed record of one online device. All four values are set once in the constructor and
        /// never change afterwards.
        /// </summary>
        private class DeviceItem
        {
            private UInt16 _nodeID;
            private GUID_BLOCK_TYPE _guid;
            private UInt16 _cost;
            private uint _maxPayload;

            public DeviceItem(UInt16 nodeID, GUID_BLOCK_TYPE guid, UInt16 cost, uint maxPayload)
            {
                _nodeID = nodeID;
                _guid = guid;
                _cost = cost;
                _maxPayload = maxPayload;
            }

            public UInt16 NodeID
            {
                get { return _nodeID; }
            }

            public GUID_BLOCK_TYPE Guid
            {
                get { return _guid; }
            }

            public UInt16 Cost
            {
                get { return _cost; }
            }

            public uint MaxPayload
            {
                get { return _maxPayload; }
            }
        }

        /// <summary>
        /// Two indexes over the same DeviceItem objects, one by node ID and one by GUID. Both are
        /// changed and read only under the lock on _devicesByNode, so the two stay in step.
        /// </summary>
        private class DeviceCollection
        {
            private Dictionary<UInt16, DeviceItem> _devicesByNode = new Dictionary<ushort, DeviceItem>();
            private Dictionary<GUID_BLOCK_TYPE, DeviceItem> _devicesByGuid = new Dictionary<GUID_BLOCK_TYPE, DeviceItem>();

            public DeviceCollection()
            {
            }

            public bool AddDevice(UInt16 nodeID, GUID_BLOCK_TYPE guid, UInt16 cost, uint maxPayload)
            {
                lock (_devicesByNode)
                {
                    // A node ID that is already present is rejected and the existing entry is
                    // kept. Returning false here is what stops DeviceOnline from raising a second
                    // ConnectionActive.
                    if (_devicesByNode.ContainsKey(nodeID))
                    {
                        return false;
                    }

                    DeviceItem di = new DeviceItem(nodeID, guid, cost, maxPayload);
                    _devicesByNode[nodeID] = di;
                    // The GUID entry is assigned, not added. A GUID already held by another node
                    // ID is pointed at this new item.
                    _devicesByGuid[guid] = di;

                    return true;
                }
            }

            public bool RemoveDevice(UInt16 nodeID)
            {
                lock (_devicesByNode)
                {
                    if (!_devicesByNode.ContainsKey(nodeID))
                    {
                        return false;
                    }

                    // The item is fetched before removal because its GUID is needed to clear the
                    // second index.
                    DeviceItem di = _devicesByNode[nodeID];

                    _devicesByNode.Remove(nodeID);
                    _devicesByGuid.Remove(di.Guid);

                    return true;
                }
            }

            public DeviceItem LocateByNodeID(ushort nodeID)
            {
                lock (_devicesByNode)
                {
                    if (_devicesByNode.ContainsKey(nodeID))
                    {
                        return _devicesByNode[nodeID];
                    }

                    return null;
                }
            }

            public DeviceItem LocateByGuid(GUID_BLOCK_TYPE guid)
            {
                // This takes the _devicesByNode lock even though it reads _devicesByGuid, because
                // that one lock guards both dictionaries.
                lock (_devicesByNode)
                {
                    if (_devicesByGuid.ContainsKey(guid))
                    {
                        return _devicesByGuid[guid];
                    }

                    return null;
                }
            }
        }

        private DeviceCollection _deviceCollection = new DeviceCollection();

        public DeviceProtocol()
        {
        }

        public delegate bool ConnectionActiveHandler(Protocol proto, UInt16 NodeId, UInt16 Cost, byte[] guid);
        private ConnectionActiveHandler _connectionActiveCallback;
        /// <summary>
        /// Event that contains a callback for when a local connection becomes active.<br />
        /// ConnectionActiveHandler is a delegate that has the arguements:<br />
        /// (Protocol proto, UInt16 NodeId, UInt16 Cost, byte[] guid)<br />
        /// </summary>
        public event ConnectionActiveHandler ConnectionActive
        {
            add
            {
                // Delegate.Combine does not drop duplicates. A handler added twice is called twice
                // and must be removed twice.
                _connectionActiveCallback = (ConnectionActiveHandler)System.Delegate.Combine(_connectionActiveCallback, value);
            }
            remove
            {
                _connectionActiveCallback = (ConnectionActiveHandler)System.Delegate.Remove(_connectionActiveCallback, value);
            }
        }

        public delegate void ConnectionInactiveHandler(Protocol proto, UInt16 NodeId);
        private ConnectionInactiveHandler _connectionInactiveCallback;
        /// <summary>
        /// Event that contains a callback for when a local connection becomes inactive.<br />
        /// ConnectionInactiveHandler is a delegate that has the arguements:<br />
        /// (Protocol proto, UInt16 NodeId)<br />
        /// </summary>
        public event ConnectionInactiveHandler ConnectionInactive
        {
            add
            {
                _connectionInactiveCallback = (ConnectionInactiveHandler)System.Delegate.Combine(_connectionInactiveCallback, value);
            }
            remove
            {
                _connectionInactiveCallback = (ConnectionInactiveHandler)System.Delegate.Remove(_connectionInactiveCallback, value);
            }
        }

        //INetInfo abstract methods

        public override INetInfo GetNetInfo(ushort nodeAddr)
        {
            return new TCPIPNetworkInfo();
        }

        public override NETWORK_ID GetNetworkType()
        {
            return NETWORK_ID.TCPIP;
        }

        public override uint GetMaxPayload(UInt16 nodeAddress)
        {
            DeviceItem di = _deviceCollection.LocateByNodeID(nodeAddress);
            if (di != null)
            {
                return di.MaxPayload;
            }
            // Unknown or offline nodes fall back to the protocol-wide MAX_PAYLOAD.
            return MAX_PAYLOAD;
        }

        public override GUID_BLOCK_TYPE GetGuidForNode(ushort nodeAddress)
        {
            DeviceItem di = _deviceCollection.LocateByNodeID(nodeAddress);
            if (di != null)
            {
                return di.Guid;
            }
            // Unknown nodes get a default-constructed GUID_BLOCK_TYPE, never null.
            return new GUID_BLOCK_TYPE();
        }

        /// <summary>
        /// Set the "No Offline" status on this network device.
        /// When set to true, it prevents the network device from reporting as offline, 
        /// while maintaining all other behavior of this network device.
        /// </summary>
        /// <param name="enabled">true to enable "No Offline", false to disable</param>
        public override void SetDeviceNoOffline(bool enabled)
        {
            // NO OP - SDK requires this method
            return;
        }

        /// <summary>
        /// Notification from communications stack that a node device is online and available for communications.
        /// </summary>
        /// <param name="nodeID">the node ID of the device</param>
        /// <param name="guid">the GUID of the device</param>
        /// <param name="cost">the "cost" of communicating with this device, shorter path is better</param>
        /// <param name="maxPayload">the maximum payload that can be sent to the device</param>
        public void DeviceOnline(UInt16 nodeID, GUID_BLOCK_TYPE guid, UInt16 cost, uint maxPayload)
        {
            // The callback fires only when AddDevice reports a new node, so a duplicate online
            // report raises nothing.
            if (_deviceCollection.AddDevice(nodeID, guid, cost, maxPayload))
            {
                if (_connectionActiveCallback != null)
                {
                    // Handlers receive the device's raw GUID bytes, not the GUID_BLOCK_TYPE.
                    _connectionActiveCallback(this, nodeID, cost, guid.Guid);
                }
            }
        }

        /// <summary>
        /// Notification from communications stack that a node device is offline and no longer available for communications.
        /// </summary>
        /// <param name="nodeID">the node ID of the device</param>
        public void DeviceOffline(UInt16 nodeID)
        {
            // Going offline for a node that was never added, or was already removed, raises
            // nothing.
            if (_deviceCollection.RemoveDevice(nodeID))
            {
                if (_connectionInactiveCallback != null)
                {
                    _connectionInactiveCallback(this, nodeID);
                }
            }
        }
    }
}
