namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// The attributes of one state variable; setting NumAIDs makes room for that many.
    /// </summary>
    public struct MULTI_ATTRIB_LIST_INFO
    {
        public ushort ID;
        public ATTRIB_DATA[] AIDs;

        public ushort NumAIDs
        {
            get { return (ushort)((AIDs == null) ? 0 : AIDs.Length); }
            set { AIDs = new ATTRIB_DATA[value]; }
        }
    }
}
