using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Unsubscribe from all state variables payload: subscriber address (6), subscription type (1).
    /// </summary>
    public class M_IQDATA_SVUNSUBSCRIBEALL : M_IQPAYLOAD
    {
        public IQNetAddress Addr = new IQNetAddress();
        public byte Type;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            WriteAddress(array, Addr, ref c);
            ToByteArray(array, Type, ref c);
        }

        protected override void Read(byte[] array, ref int c)
        {
            Addr = ReadAddress(array, ref c);
            Type = ReadByte(array, ref c);
        }
    }
}
