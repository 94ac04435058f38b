using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Multiple state variable set by percentage payload: count (2), then per state variable its id (2) and percentage (4).
    /// </summary>
    public class M_IQDATA_MULTISVSETPERCENT : M_IQPAYLOAD
    {
        public SV_DATA_PERCENT[] SvList = new SV_DATA_PERCENT[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, (ushort)SvList.Length, ref c, twiddle);
            foreach (SV_DATA_PERCENT sv in SvList)
            {
                ToByteArray(array, sv.ID, ref c, twiddle);
                ToByteArray(array, sv.Val, ref c, twiddle);
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            SvList = new SV_DATA_PERCENT[ReadWord(array, ref c)];
            for (int i = 0; i < SvList.Length; i++)
            {
                SvList[i].ID = ReadWord(array, ref c);
                SvList[i].Val = (int)ReadLong(array, ref c);
            }
        }
    }
}
