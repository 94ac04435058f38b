using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Multiple state variable get attributes payload: count (2), then per state variable its id (2), attribute count (2) and attribute ids (2 each).
    /// </summary>
    public class M_IQDATA_MULTISVGETATTRIBUTES : M_IQPAYLOAD
    {
        public MULTI_ATTRIB_LIST_DATA[] Attributes = new MULTI_ATTRIB_LIST_DATA[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, (ushort)Attributes.Length, ref c, twiddle);
            foreach (MULTI_ATTRIB_LIST_DATA sv in Attributes)
            {
                ushort[] aids = sv.AIDs ?? new ushort[0];
                ToByteArray(array, sv.ID, ref c, twiddle);
                ToByteArray(array, (ushort)aids.Length, ref c, twiddle);
                foreach (ushort id in aids)
                    ToByteArray(array, id, ref c, twiddle);
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            Attributes = new MULTI_ATTRIB_LIST_DATA[ReadWord(array, ref c)];
            for (int n = 0; n < Attributes.Length; n++)
            {
                Attributes[n].ID = ReadWord(array, ref c);
                Attributes[n].NumAIDs = ReadWord(array, ref c);
                Attributes[n].AIDs = new ushort[Attributes[n].NumAIDs];
                for (int i = 0; i < Attributes[n].AIDs.Length; i++)
                    Attributes[n].AIDs[i] = ReadWord(array, ref c);
            }
        }
    }
}
