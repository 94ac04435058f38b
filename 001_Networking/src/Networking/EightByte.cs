using System.Runtime.InteropServices;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Eight bytes seen as an unsigned long, a double or single bytes (b0 is the low byte).
    /// Twiddle swaps the bytes between host and network (big-endian) order.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct EightByte
    {
        [FieldOffset(0)] public ulong lval;
        [FieldOffset(0)] public double dval;
        [FieldOffset(0)] public byte b0;
        [FieldOffset(1)] public byte b1;
        [FieldOffset(2)] public byte b2;
        [FieldOffset(3)] public byte b3;
        [FieldOffset(4)] public byte b4;
        [FieldOffset(5)] public byte b5;
        [FieldOffset(6)] public byte b6;
        [FieldOffset(7)] public byte b7;

        public EightByte(ulong v)
        {
            this = new EightByte();
            lval = v;
        }

        public EightByte(double v)
        {
            this = new EightByte();
            dval = v;
        }

        public byte this[int i]
        {
            get
            {
                if (i < 0 || i > 7)
                    throw new System.IndexOutOfRangeException();
                return (byte)(lval >> (8 * i));
            }
            set
            {
                if (i < 0 || i > 7)
                    throw new System.IndexOutOfRangeException();
                lval = (lval & ~(0xFFUL << (8 * i))) | ((ulong)value << (8 * i));
            }
        }

        public void Twiddle()
        {
            ulong v = lval;
            ulong r = 0;
            for (int i = 0; i < 8; i++)
            {
                r = (r << 8) | (v & 0xFF);
                v >>= 8;
            }
            lval = r;
        }

        public byte[] ToByteArray()
        {
            byte[] bytes = new byte[8];
            for (int i = 0; i < 8; i++)
                bytes[i] = this[i];
            return bytes;
        }
    }
}
