namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// One network interface of a node: its type, HiQnet network id and network info.
    /// </summary>
    public class NetworkInfoInterfaceData
    {
        public uint InterfaceType;
        public byte NetworkID;
        public INetInfo NetInfo;

        public NetworkInfoInterfaceData(uint interfaceType, byte networkId, TCPIPNetworkInfo netInfo)
        {
            InterfaceType = interfaceType;
            NetworkID = networkId;
            NetInfo = netInfo;
        }
    }
}
