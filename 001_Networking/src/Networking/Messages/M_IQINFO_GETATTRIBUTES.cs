using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Get attributes reply (and set attributes payload): count (2), then per attribute its id (2), data type (1) and value.
    /// </summary>
    public class M_IQINFO_GETATTRIBUTES : M_IQPAYLOAD
    {
        public ATTRIB_DATA[] Attributes = new ATTRIB_DATA[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, (ushort)Attributes.Length, ref c, twiddle);
            foreach (ATTRIB_DATA a in Attributes)
            {
                ToByteArray(array, a.ID, ref c, twiddle);
                WriteTypedValue(array, a.Type, a.Val, ref c, twiddle);
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            Attributes = new ATTRIB_DATA[ReadWord(array, ref c)];
            for (int i = 0; i < Attributes.Length; i++)
            {
                Attributes[i].ID = ReadWord(array, ref c);
                Attributes[i].Val = ReadTypedValue(array, out Attributes[i].Type, ref c);
            }
        }
    }
}
