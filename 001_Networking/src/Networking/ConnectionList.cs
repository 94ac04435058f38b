/*
 * Pairs a protocol reference with an untyped list of node cost items, and exposes whether that
 * protocol's physical layer is active and what its adapter address is.
 */
namespace TELTANEX.VALRIBEX.Networking
{
    using System.Collections;

    /// <summary>
    /// Summary description for ConnectionItem.
    /// </summary>
    public class ConnectionItem
    {
        public bool Active { get { return _Protocol.Phy.isActive(); } }
        public bool isProtocolIQTCP { get { return (_Protocol != null && _Protocol is IQTCP); } }
        public string adapterIPAddress 
        { 
            get 
            { 
                // A null protocol or a non-IQTCP protocol yields null rather than an address.
                if (isProtocolIQTCP)
                {
                    return ((IQTCP)_Protocol).adapterIPAddress;
                } 
                return null; 
            } 
        }

        public Protocol _Protocol = null;
        public ArrayList NodeCostItemList = new ArrayList();


        public ConnectionItem() {}
    }
}
