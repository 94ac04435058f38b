using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Get attributes payload: count (2) and the attribute ids (2 each).
    /// </summary>
    public class M_IQDATA_GETATTRIBUTES : M_IQPAYLOAD
    {
        public ushort[] AIDs = new ushort[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, (ushort)AIDs.Length, ref c, twiddle);
            foreach (ushort id in AIDs)
                ToByteArray(array, id, ref c, twiddle);
        }

        protected override void Read(byte[] array, ref int c)
        {
            AIDs = new ushort[ReadWord(array, ref c)];
            for (int i = 0; i < AIDs.Length; i++)
                AIDs[i] = ReadWord(array, ref c);
        }
    }
}
