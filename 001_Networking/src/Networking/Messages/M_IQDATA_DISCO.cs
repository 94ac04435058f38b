using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Discovery payload: node (2), cost (1), serial number block (2 + 16), maximum message size (4), keep-alive period (2), network id (1). The network info follows it in the frame.
    /// </summary>
    public class M_IQDATA_DISCO : M_IQPAYLOAD
    {
        public ushort Node;
        public byte Cost;
        public GUID_BLOCK_TYPE Guid = new GUID_BLOCK_TYPE();
        public uint MaxMessageSize;
        public ushort KeepAlivePeriod;
        public byte NetworkID;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, Node, ref c, twiddle);
            ToByteArray(array, Cost, ref c);
            ToByteArray(array, Guid, ref c);
            ToByteArray(array, MaxMessageSize, ref c, twiddle);
            ToByteArray(array, KeepAlivePeriod, ref c, twiddle);
            ToByteArray(array, NetworkID, ref c);
        }

        protected override void Read(byte[] array, ref int c)
        {
            Node = ReadWord(array, ref c);
            Cost = ReadByte(array, ref c);
            Guid = new GUID_BLOCK_TYPE(ReadBlock(array, ref c));
            MaxMessageSize = ReadLong(array, ref c);
            KeepAlivePeriod = ReadWord(array, ref c);
            NetworkID = ReadByte(array, ref c);
        }
    }
}
