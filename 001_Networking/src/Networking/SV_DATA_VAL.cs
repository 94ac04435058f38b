namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// A state variable's value as messages carry it: id, data type and value.
    /// </summary>
    public struct SV_DATA_VAL
    {
        public ushort ID;
        public eSvValueTypes Type;
        public object Val;

        public SV_DATA_VAL(ushort id, eSvValueTypes type, object val)
        {
            ID = id;
            Type = type;
            Val = val;
        }
    }
}
