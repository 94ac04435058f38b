namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// The attribute ids asked of one state variable.
    /// </summary>
    public struct MULTI_ATTRIB_LIST_DATA
    {
        public ushort ID;
        public ushort NumAIDs;
        public ushort[] AIDs;
    }
}
