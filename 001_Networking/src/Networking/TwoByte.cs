using System.Runtime.InteropServices;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Two bytes seen as a short, an unsigned short or single bytes (b0 is the low byte).
    /// Twiddle swaps the bytes between host and network (big-endian) order.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct TwoByte
    {
        [FieldOffset(0)] public short val;
        [FieldOffset(0)] public ushort uval;
        [FieldOffset(0)] public byte b0;
        [FieldOffset(1)] public byte b1;

        public TwoByte(short v)
        {
            this = new TwoByte();
            val = v;
        }

        public TwoByte(ushort v)
        {
            this = new TwoByte();
            uval = v;
        }

        public byte this[int i]
        {
            get { return i == 0 ? b0 : b1; }
            set { if (i == 0) b0 = value; else b1 = value; }
        }

        public void Twiddle()
        {
            byte t = b0;
            b0 = b1;
            b1 = t;
        }
    }
}
