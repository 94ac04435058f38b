namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// A virtual device of a node: its index and class id.
    /// </summary>
    public struct VD_DATA
    {
        public byte Index;
        public ushort ClassID;

        public VD_DATA(byte index, ushort classId)
        {
            Index = index;
            ClassID = classId;
        }
    }
}
