using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// End of virtual device creation payload: virtual device address (1).
    /// </summary>
    public class M_IQDATA_ENDCREATEVD : M_IQPAYLOAD
    {
        public byte VdAddr;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, VdAddr, ref c);
        }

        protected override void Read(byte[] array, ref int c)
        {
            VdAddr = ReadByte(array, ref c);
        }
    }
}
