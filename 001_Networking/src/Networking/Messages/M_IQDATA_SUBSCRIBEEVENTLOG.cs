using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Subscribe to the event log payload: maximum message size (2), interest mask (4).
    /// </summary>
    public class M_IQDATA_SUBSCRIBEEVENTLOG : M_IQPAYLOAD
    {
        public ushort MaxMessageSize;
        public uint InterestMask;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, MaxMessageSize, ref c, twiddle);
            ToByteArray(array, InterestMask, ref c, twiddle);
        }

        protected override void Read(byte[] array, ref int c)
        {
            MaxMessageSize = ReadWord(array, ref c);
            InterestMask = ReadLong(array, ref c);
        }
    }
}
