using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Multiple state variable subscribe as text (and unsubscribe) payload: subscriber address (6), count (2) and state variable ids (2 each).
    /// </summary>
    public class M_IQDATA_MULTISVSUBSCRIBESTRING : M_IQPAYLOAD
    {
        public IQNetAddress Addr = new IQNetAddress();
        public ushort[] SvList = new ushort[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            WriteAddress(array, Addr, ref c);
            ToByteArray(array, (ushort)SvList.Length, ref c, twiddle);
            foreach (ushort id in SvList)
                ToByteArray(array, id, ref c, twiddle);
        }

        protected override void Read(byte[] array, ref int c)
        {
            Addr = ReadAddress(array, ref c);
            SvList = new ushort[ReadWord(array, ref c)];
            for (int i = 0; i < SvList.Length; i++)
                SvList[i] = ReadWord(array, ref c);
        }
    }
}
