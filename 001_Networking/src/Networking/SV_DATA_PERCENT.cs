namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// A state variable's value as a percentage of its range.
    /// </summary>
    public struct SV_DATA_PERCENT
    {
        public ushort ID;
        public int Val;

        public SV_DATA_PERCENT(ushort id, int val)
        {
            ID = id;
            Val = val;
        }
    }
}
