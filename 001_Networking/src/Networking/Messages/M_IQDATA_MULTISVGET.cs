using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Multiple state variable get payload: count (2) and the state variable ids (2 each).
    /// </summary>
    public class M_IQDATA_MULTISVGET : M_IQPAYLOAD
    {
        public ushort NumSVs;
        public ushort[] SvList = new ushort[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, (ushort)SvList.Length, ref c, twiddle);
            foreach (ushort id in SvList)
                ToByteArray(array, id, ref c, twiddle);
        }

        protected override void Read(byte[] array, ref int c)
        {
            NumSVs = ReadWord(array, ref c);
            SvList = new ushort[NumSVs];
            for (int i = 0; i < SvList.Length; i++)
                SvList[i] = ReadWord(array, ref c);
        }
    }
}
