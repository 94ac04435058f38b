using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Flash write payload: address (4) and data (block).
    /// </summary>
    public class M_IQDATA_FLASHWRITE : M_IQPAYLOAD
    {
        public uint address;
        public byte[] blockData = new byte[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, address, ref c, twiddle);
            ToByteArray(array, blockData, ref c);
        }

        protected override void Read(byte[] array, ref int c)
        {
            address = ReadLong(array, ref c);
            blockData = ReadBlock(array, ref c);
        }
    }
}
