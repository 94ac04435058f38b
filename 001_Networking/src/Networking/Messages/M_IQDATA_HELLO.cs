using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Hello payload: session number (2) and flag mask (2).
    /// </summary>
    public class M_IQDATA_HELLO : M_IQPAYLOAD
    {
        public ushort sessionNo;
        public ushort flagMask;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, sessionNo, ref c, twiddle);
            ToByteArray(array, flagMask, ref c, twiddle);
        }

        protected override void Read(byte[] array, ref int c)
        {
            sessionNo = ReadWord(array, ref c);
            flagMask = ReadWord(array, ref c);
        }
    }
}
