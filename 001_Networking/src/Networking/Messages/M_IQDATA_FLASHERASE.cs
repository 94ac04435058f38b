using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Flash erase payload: address (4).
    /// </summary>
    public class M_IQDATA_FLASHERASE : M_IQPAYLOAD
    {
        public uint address;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, address, ref c, twiddle);
        }

        protected override void Read(byte[] array, ref int c)
        {
            address = ReadLong(array, ref c);
        }
    }
}
