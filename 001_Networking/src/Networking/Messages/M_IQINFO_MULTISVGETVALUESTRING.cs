using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Multiple state variable get as text reply: count (2), then per state variable its id (2) and text.
    /// </summary>
    public class M_IQINFO_MULTISVGETVALUESTRING : M_IQPAYLOAD
    {
        public SV_DATA_STRING[] SvList = new SV_DATA_STRING[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, (ushort)SvList.Length, ref c, twiddle);
            foreach (SV_DATA_STRING sv in SvList)
            {
                ToByteArray(array, sv.ID, ref c, twiddle);
                ToByteArray(array, sv.Val, ref c);
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            SvList = new SV_DATA_STRING[ReadWord(array, ref c)];
            for (int i = 0; i < SvList.Length; i++)
            {
                SvList[i].ID = ReadWord(array, ref c);
                SvList[i].Val = ReadString(array, ref c);
            }
        }
    }
}
