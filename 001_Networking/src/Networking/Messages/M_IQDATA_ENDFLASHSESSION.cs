using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// End flash session payload: CRC-16 of the data written (2).
    /// </summary>
    public class M_IQDATA_ENDFLASHSESSION : M_IQPAYLOAD
    {
        public ushort crc;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, crc, ref c, twiddle);
        }

        protected override void Read(byte[] array, ref int c)
        {
            crc = ReadWord(array, ref c);
        }
    }
}
