using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Object list (set, and get reply): count (2), then per object its address (4) and class id (2).
    /// </summary>
    public class M_IQDATA_SETOBJECTLIST : M_IQPAYLOAD
    {
        public OBJ_DATA[] ObjList = new OBJ_DATA[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, (ushort)ObjList.Length, ref c, twiddle);
            foreach (OBJ_DATA o in ObjList)
            {
                ToByteArray(array, o.Address, ref c, twiddle);
                ToByteArray(array, o.ClassID, ref c, twiddle);
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            ObjList = new OBJ_DATA[ReadWord(array, ref c)];
            for (int i = 0; i < ObjList.Length; i++)
            {
                ObjList[i].Address = ReadLong(array, ref c);
                ObjList[i].ClassID = ReadWord(array, ref c);
            }
        }
    }
}
