namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// A state variable of an object: its index and class id.
    /// </summary>
    public struct SV_LIST_DATA
    {
        public ushort Index;
        public ushort ClassID;

        public SV_LIST_DATA(ushort index, ushort classId)
        {
            Index = index;
            ClassID = classId;
        }
    }
}
