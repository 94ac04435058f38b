using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Unsubscribe from the event log payload: interest mask (4).
    /// </summary>
    public class M_IQDATA_UNSUBSCRIBEEVENTLOG : M_IQPAYLOAD
    {
        public uint InterestMask;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, InterestMask, ref c, twiddle);
        }

        protected override void Read(byte[] array, ref int c)
        {
            InterestMask = ReadLong(array, ref c);
        }
    }
}
