using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Subscribe to all state variables payload: subscriber address (6), subscription type (1), sensor rate (2), subscription flags (2).
    /// </summary>
    public class M_IQDATA_SVSUBSCRIBEALL : M_IQPAYLOAD
    {
        public IQNetAddress Addr = new IQNetAddress();
        public byte Type;
        public ushort Rate;
        public ushort SubscriptionFlags;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            WriteAddress(array, Addr, ref c);
            ToByteArray(array, Type, ref c);
            ToByteArray(array, Rate, ref c, twiddle);
            ToByteArray(array, SubscriptionFlags, ref c, twiddle);
        }

        protected override void Read(byte[] array, ref int c)
        {
            Addr = ReadAddress(array, ref c);
            Type = ReadByte(array, ref c);
            Rate = ReadWord(array, ref c);
            SubscriptionFlags = ReadWord(array, ref c);
        }
    }
}
