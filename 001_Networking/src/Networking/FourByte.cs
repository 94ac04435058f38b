using System.Runtime.InteropServices;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Four bytes seen as an int, an unsigned int, a float or single bytes (b0 is the low byte).
    /// Twiddle swaps the bytes between host and network (big-endian) order.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct FourByte
    {
        [FieldOffset(0)] public int val;
        [FieldOffset(0)] public uint uval;
        [FieldOffset(0)] public float fval;
        [FieldOffset(0)] public byte b0;
        [FieldOffset(1)] public byte b1;
        [FieldOffset(2)] public byte b2;
        [FieldOffset(3)] public byte b3;

        public FourByte(int v)
        {
            this = new FourByte();
            val = v;
        }

        public FourByte(uint v)
        {
            this = new FourByte();
            uval = v;
        }

        public FourByte(float v)
        {
            this = new FourByte();
            fval = v;
        }

        public byte this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0: return b0;
                    case 1: return b1;
                    case 2: return b2;
                    case 3: return b3;
                }
                throw new System.IndexOutOfRangeException();
            }
            set
            {
                switch (i)
                {
                    case 0: b0 = value; break;
                    case 1: b1 = value; break;
                    case 2: b2 = value; break;
                    case 3: b3 = value; break;
                    default: throw new System.IndexOutOfRangeException();
                }
            }
        }

        public void Twiddle()
        {
            byte t = b0;
            b0 = b3;
            b3 = t;
            t = b1;
            b1 = b2;
            b2 = t;
        }
    }
}
