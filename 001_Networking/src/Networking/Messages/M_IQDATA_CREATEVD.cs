using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Create virtual device payload: virtual device address (1), class id (2), store action (1), data type (1), store id (2).
    /// </summary>
    public class M_IQDATA_CREATEVD : M_IQPAYLOAD
    {
        public byte VdAddr;
        public ushort VdClassId;
        public byte StoreAction;
        public byte DataType;
        public ushort StoreId;

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, VdAddr, ref c);
            ToByteArray(array, VdClassId, ref c, twiddle);
            ToByteArray(array, StoreAction, ref c);
            ToByteArray(array, DataType, ref c);
            ToByteArray(array, StoreId, ref c, twiddle);
        }

        protected override void Read(byte[] array, ref int c)
        {
            VdAddr = ReadByte(array, ref c);
            VdClassId = ReadWord(array, ref c);
            StoreAction = ReadByte(array, ref c);
            DataType = ReadByte(array, ref c);
            StoreId = ReadWord(array, ref c);
        }
    }
}
