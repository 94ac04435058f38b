using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Goodbye payload: the node address leaving (2).
    /// </summary>
    public class M_IQDATA_GOODBYE : M_IQPAYLOAD
    {
        public ushort address;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, address, ref c, twiddle);
        }

        protected override void Read(byte[] array, ref int c)
        {
            address = ReadWord(array, ref c);
        }
    }
}
