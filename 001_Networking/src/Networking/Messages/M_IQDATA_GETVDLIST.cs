using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Get virtual device list payload: workgroup path (string).
    /// </summary>
    public class M_IQDATA_GETVDLIST : M_IQPAYLOAD
    {
        public string WorkgroupPath = string.Empty;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, WorkgroupPath, ref c);
        }

        protected override void Read(byte[] array, ref int c)
        {
            WorkgroupPath = ReadString(array, ref c);
        }
    }
}
