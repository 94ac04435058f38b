using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Get network info reply: serial number block, interface count (2), then per interface its type (4), network id (1) and network info.
    /// </summary>
    public class M_IQINFO_GETNETWORKINFO : M_IQPAYLOAD
    {
        public GUID_BLOCK_TYPE Guid = new GUID_BLOCK_TYPE();
        public ArrayList networkInfoInterfaces = new ArrayList();

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, Guid, ref c);
            ToByteArray(array, (ushort)networkInfoInterfaces.Count, ref c, twiddle);
            foreach (NetworkInfoInterfaceData nid in networkInfoInterfaces)
            {
                ToByteArray(array, nid.InterfaceType, ref c, twiddle);
                ToByteArray(array, nid.NetworkID, ref c);
                WriteNetInfo(array, nid.NetInfo, ref c);
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            Guid = new GUID_BLOCK_TYPE(ReadBlock(array, ref c));
            networkInfoInterfaces = new ArrayList();
            for (int n = ReadWord(array, ref c); n > 0; n--)
            {
                uint interfaceType = ReadLong(array, ref c);
                byte networkID = ReadByte(array, ref c);
                NetworkInfoInterfaceData nid = new NetworkInfoInterfaceData(interfaceType, networkID, null);
                nid.NetInfo = ReadNetInfo(array, networkID, ref c);
                networkInfoInterfaces.Add(nid);
            }
        }
    }
}
