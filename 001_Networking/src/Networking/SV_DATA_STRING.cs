namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// A state variable's value as text.
    /// </summary>
    public struct SV_DATA_STRING
    {
        public ushort ID;
        public string Val;

        public SV_DATA_STRING(ushort id, string val)
        {
            ID = id;
            Val = val;
        }
    }
}
