using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// The Router's in-process link to an application: frames the application sends wait in the inbound
    /// queue for the router; frames routed to the application's node wait in the outbound queue for its
    /// IQMessaging (through Router.GUIConnection).
    /// </summary>
    public class GUIProtocol : Protocol
    {
        public const uint MAX_PAYLOAD = 0xFFFF;

        private ArrayList _nodeCostItems = new ArrayList();

        public GUIProtocol()
        {
        }

        public Router.GUIConnection CreateGUIConnection(ArrayList nodeCostItems)
        {
            _nodeCostItems = nodeCostItems;
            return new Router.GUIConnection(nodeCostItems, this);
        }

        public override bool Start(Hashtable startupParams)
        {
            _Stopping = false;
            return true;
        }

        public override bool Stop()
        {
            _Stopping = true;
            FreeAllQueues();
            return true;
        }

        public override INetInfo GetNetInfo(ushort nodeAddr)
        {
            return null;
        }

        public override NETWORK_ID GetNetworkType()
        {
            return NETWORK_ID.NO_NETWORK_INFO;
        }

        public override uint GetMaxPayload(UInt16 nodeAddress)
        {
            return MAX_PAYLOAD;
        }

        public override GUID_BLOCK_TYPE GetGuidForNode(UInt16 nodeAddress)
        {
            lock (_nodeCostItems)
            {
                foreach (Router.NodeCostItem nci in _nodeCostItems)
                {
                    if (nci.nodeId == nodeAddress)
                        return new GUID_BLOCK_TYPE(nci.guid);
                }
            }
            return null;
        }

        public override void SetDeviceNoOffline(bool enabled)
        {
        }
    }
}
