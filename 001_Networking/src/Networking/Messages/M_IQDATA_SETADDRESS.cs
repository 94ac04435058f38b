using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Set address payload: serial number block, new node address (2), network id (1), network info.
    /// </summary>
    public class M_IQDATA_SETADDRESS : M_IQPAYLOAD
    {
        public byte[] SerialNumber = new byte[16];
        public ushort Node;
        public byte NetworkID;
        public INetInfo NetInfo;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, SerialNumber, ref c);
            ToByteArray(array, Node, ref c, twiddle);
            ToByteArray(array, NetworkID, ref c);
            WriteNetInfo(array, NetInfo, ref c);
        }

        protected override void Read(byte[] array, ref int c)
        {
            SerialNumber = ReadBlock(array, ref c);
            Node = ReadWord(array, ref c);
            NetworkID = ReadByte(array, ref c);
            NetInfo = ReadNetInfo(array, NetworkID, ref c);
        }
    }
}
