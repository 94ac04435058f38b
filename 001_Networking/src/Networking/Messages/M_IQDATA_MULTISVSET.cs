using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Multiple state variable set payload: count (2), then per state variable its id (2), data type (1) and value.
    /// </summary>
    public class M_IQDATA_MULTISVSET : M_IQPAYLOAD
    {
        public SV_DATA_VAL[] SvList = new SV_DATA_VAL[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, (ushort)SvList.Length, ref c, twiddle);
            foreach (SV_DATA_VAL sv in SvList)
            {
                ToByteArray(array, sv.ID, ref c, twiddle);
                WriteTypedValue(array, sv.Type, sv.Val, ref c, twiddle);
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            SvList = new SV_DATA_VAL[ReadWord(array, ref c)];
            for (int i = 0; i < SvList.Length; i++)
            {
                SvList[i].ID = ReadWord(array, ref c);
                SvList[i].Val = ReadTypedValue(array, out SvList[i].Type, ref c);
            }
        }
    }
}
