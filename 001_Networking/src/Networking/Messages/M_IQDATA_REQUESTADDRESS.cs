using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Request address payload: the node address asked for (2).
    /// </summary>
    public class M_IQDATA_REQUESTADDRESS : M_IQPAYLOAD
    {
        public ushort Address;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, Address, ref c, twiddle);
        }

        protected override void Read(byte[] array, ref int c)
        {
            Address = ReadWord(array, ref c);
        }
    }
}
