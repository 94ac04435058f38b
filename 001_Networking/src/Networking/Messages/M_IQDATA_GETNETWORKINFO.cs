using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Get network info query: the serial number block of the node asked.
    /// </summary>
    public class M_IQDATA_GETNETWORKINFO : M_IQPAYLOAD
    {
        public GUID_BLOCK_TYPE Guid = new GUID_BLOCK_TYPE();

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, Guid, ref c);
        }

        protected override void Read(byte[] array, ref int c)
        {
            Guid = new GUID_BLOCK_TYPE(ReadBlock(array, ref c));
        }
    }
}
