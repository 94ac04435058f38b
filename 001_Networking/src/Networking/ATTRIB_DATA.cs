namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// One attribute of a node, virtual device, object or state variable: id, data type and value.
    /// </summary>
    public struct ATTRIB_DATA
    {
        public ushort ID;
        public eSvValueTypes Type;
        public object Val;

        public ATTRIB_DATA(eNmAttributes id, eSvValueTypes type, object val)
        {
            ID = (ushort)id;
            Type = type;
            Val = val;
        }
    }
}
