namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// The state variable values of one object; setting NumSVs makes room for that many.
    /// </summary>
    public struct OBJ_SV_LIST
    {
        public uint ObjAddress;
        public SV_DATA_VAL[] SvList;

        public ushort NumSVs
        {
            get { return (ushort)((SvList == null) ? 0 : SvList.Length); }
            set { SvList = new SV_DATA_VAL[value]; }
        }
    }
}
