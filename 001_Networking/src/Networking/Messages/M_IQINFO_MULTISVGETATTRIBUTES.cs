using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Multiple state variable get attributes reply (and set attributes payload): count (2), then per state variable its id (2), attribute count (2) and attributes as in a get attributes reply.
    /// </summary>
    public class M_IQINFO_MULTISVGETATTRIBUTES : M_IQPAYLOAD
    {
        public MULTI_ATTRIB_LIST_INFO[] Attributes = new MULTI_ATTRIB_LIST_INFO[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, (ushort)Attributes.Length, ref c, twiddle);
            foreach (MULTI_ATTRIB_LIST_INFO sv in Attributes)
            {
                ToByteArray(array, sv.ID, ref c, twiddle);
                ToByteArray(array, sv.NumAIDs, ref c, twiddle);
                for (int i = 0; i < sv.NumAIDs; i++)
                {
                    ToByteArray(array, sv.AIDs[i].ID, ref c, twiddle);
                    WriteTypedValue(array, sv.AIDs[i].Type, sv.AIDs[i].Val, ref c, twiddle);
                }
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            Attributes = new MULTI_ATTRIB_LIST_INFO[ReadWord(array, ref c)];
            for (int n = 0; n < Attributes.Length; n++)
            {
                Attributes[n].ID = ReadWord(array, ref c);
                Attributes[n].NumAIDs = ReadWord(array, ref c);
                ATTRIB_DATA[] aids = Attributes[n].AIDs;
                for (int i = 0; i < aids.Length; i++)
                {
                    aids[i].ID = ReadWord(array, ref c);
                    aids[i].Val = ReadTypedValue(array, out aids[i].Type, ref c);
                }
            }
        }
    }
}
