using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Input/output routing list (of virtual devices or objects; set, and get reply): source node (2), count (2), then per entry its routing data (block).
    /// </summary>
    public class M_IQDATA_SETVDIOLIST : M_IQPAYLOAD
    {
        public ushort SourceNode;
        public ROUTING_DATA_LIST_LIST[] List = new ROUTING_DATA_LIST_LIST[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, SourceNode, ref c, twiddle);
            ToByteArray(array, (ushort)List.Length, ref c, twiddle);
            foreach (ROUTING_DATA_LIST_LIST r in List)
                ToByteArray(array, r.Data, ref c);
        }

        protected override void Read(byte[] array, ref int c)
        {
            SourceNode = ReadWord(array, ref c);
            List = new ROUTING_DATA_LIST_LIST[ReadWord(array, ref c)];
            for (int i = 0; i < List.Length; i++)
                List[i].Data = ReadBlock(array, ref c);
        }
    }
}
