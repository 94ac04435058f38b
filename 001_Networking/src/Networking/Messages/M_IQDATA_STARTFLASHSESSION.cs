using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Start flash session payload: the session's software id (2).
    /// </summary>
    public class M_IQDATA_STARTFLASHSESSION : M_IQPAYLOAD
    {
        public ushort sw;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, sw, ref c, twiddle);
        }

        protected override void Read(byte[] array, ref int c)
        {
            sw = ReadWord(array, ref c);
        }
    }
}
