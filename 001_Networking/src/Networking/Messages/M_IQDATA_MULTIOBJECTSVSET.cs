using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Multiple object state variable set payload: object count (2), then per object its address (4), state variable count (2) and the state variables as in a set.
    /// </summary>
    public class M_IQDATA_MULTIOBJECTSVSET : M_IQPAYLOAD
    {
        public OBJ_SV_LIST[] ObjSvList = new OBJ_SV_LIST[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, (ushort)ObjSvList.Length, ref c, twiddle);
            foreach (OBJ_SV_LIST o in ObjSvList)
            {
                ToByteArray(array, o.ObjAddress, ref c, twiddle);
                ToByteArray(array, o.NumSVs, ref c, twiddle);
                for (int i = 0; i < o.NumSVs; i++)
                {
                    ToByteArray(array, o.SvList[i].ID, ref c, twiddle);
                    WriteTypedValue(array, o.SvList[i].Type, o.SvList[i].Val, ref c, twiddle);
                }
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            ObjSvList = new OBJ_SV_LIST[ReadWord(array, ref c)];
            for (int n = 0; n < ObjSvList.Length; n++)
            {
                ObjSvList[n].ObjAddress = ReadLong(array, ref c);
                ObjSvList[n].NumSVs = ReadWord(array, ref c);
                SV_DATA_VAL[] svs = ObjSvList[n].SvList;
                for (int i = 0; i < svs.Length; i++)
                {
                    svs[i].ID = ReadWord(array, ref c);
                    svs[i].Val = ReadTypedValue(array, out svs[i].Type, ref c);
                }
            }
        }
    }
}
