using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// State variable list (set, and get reply): count (2), then per state variable its index (2) and class id (2).
    /// </summary>
    public class M_IQDATA_SETSVLIST : M_IQPAYLOAD
    {
        public SV_LIST_DATA[] SvList = new SV_LIST_DATA[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, (ushort)SvList.Length, ref c, twiddle);
            foreach (SV_LIST_DATA sv in SvList)
            {
                ToByteArray(array, sv.Index, ref c, twiddle);
                ToByteArray(array, sv.ClassID, ref c, twiddle);
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            SvList = new SV_LIST_DATA[ReadWord(array, ref c)];
            for (int i = 0; i < SvList.Length; i++)
            {
                SvList[i].Index = ReadWord(array, ref c);
                SvList[i].ClassID = ReadWord(array, ref c);
            }
        }
    }
}
