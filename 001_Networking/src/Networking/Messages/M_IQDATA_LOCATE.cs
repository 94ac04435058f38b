using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Locate payload: time (2, 0 = off, 0xFFFF = on until told) and the serial number block of the node meant.
    /// </summary>
    public class M_IQDATA_LOCATE : M_IQPAYLOAD
    {
        public ushort time;
        public GUID_BLOCK_TYPE Guid = new GUID_BLOCK_TYPE();

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, time, ref c, twiddle);
            ToByteArray(array, Guid, ref c);
        }

        protected override void Read(byte[] array, ref int c)
        {
            time = ReadWord(array, ref c);
            Guid = new GUID_BLOCK_TYPE(ReadBlock(array, ref c));
        }
    }
}
