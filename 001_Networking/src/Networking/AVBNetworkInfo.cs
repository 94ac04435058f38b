using System.Net;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// The network info of an Ethernet AVB node: laid out as TCP/IP's, of network type ETHERNET_AVB.
    /// </summary>
    public class AVBNetworkInfo : TCPIPNetworkInfo
    {
        public AVBNetworkInfo()
        {
        }

        public AVBNetworkInfo(byte[] bytes) : base(bytes)
        {
        }

        public AVBNetworkInfo(byte[] mac, bool useDHCP, IPAddress ip, IPAddress mask, IPAddress gateway, int reserved)
            : base(mac, useDHCP, ip, mask, gateway)
        {
        }

        public override ushort netType
        {
            get { return (ushort)NETWORK_ID.ETHERNET_AVB; }
        }
    }
}
