using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Store (and recall) payload: action (1), number (2), workgroup path (string), scope (1).
    /// </summary>
    public class M_IQDATA_STORE : M_IQPAYLOAD
    {
        public byte Action;
        public ushort Number;
        public string WorkgroupPath = string.Empty;
        public byte Scope;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, Action, ref c);
            ToByteArray(array, Number, ref c, twiddle);
            ToByteArray(array, WorkgroupPath, ref c);
            ToByteArray(array, Scope, ref c);
        }

        protected override void Read(byte[] array, ref int c)
        {
            Action = ReadByte(array, ref c);
            Number = ReadWord(array, ref c);
            WorkgroupPath = ReadString(array, ref c);
            Scope = ReadByte(array, ref c);
        }
    }
}
