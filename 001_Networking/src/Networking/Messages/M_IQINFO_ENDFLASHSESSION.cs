using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// End flash session reply: status (2).
    /// </summary>
    public class M_IQINFO_ENDFLASHSESSION : M_IQPAYLOAD
    {
        public ushort status;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, status, ref c, twiddle);
        }

        protected override void Read(byte[] array, ref int c)
        {
            status = ReadWord(array, ref c);
        }
    }
}
