using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Get virtual device list reply: workgroup path (string), count (2), then per virtual device its index (1) and class id (2).
    /// </summary>
    public class M_IQINFO_GETVDLIST : M_IQPAYLOAD
    {
        public string WorkgroupPath = string.Empty;
        public VD_DATA[] Vds = new VD_DATA[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, WorkgroupPath, ref c);
            ToByteArray(array, (ushort)Vds.Length, ref c, twiddle);
            foreach (VD_DATA vd in Vds)
            {
                ToByteArray(array, vd.Index, ref c);
                ToByteArray(array, vd.ClassID, ref c, twiddle);
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            WorkgroupPath = ReadString(array, ref c);
            Vds = new VD_DATA[ReadWord(array, ref c)];
            for (int i = 0; i < Vds.Length; i++)
            {
                Vds[i].Index = ReadByte(array, ref c);
                Vds[i].ClassID = ReadWord(array, ref c);
            }
        }
    }
}
