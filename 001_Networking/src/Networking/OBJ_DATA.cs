namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// An object of a virtual device: its address (virtual device in the top byte) and class id.
    /// </summary>
    public struct OBJ_DATA
    {
        public uint Address;
        public ushort ClassID;

        public OBJ_DATA(uint address, ushort classId)
        {
            Address = address;
            ClassID = classId;
        }
    }
}
