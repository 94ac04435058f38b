namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// The attributes a virtual device answers and takes: its name and its state (its flags), as eVdAttributes numbers them.
    /// </summary>
    public enum GetSetAttributes : ushort
    {
        Name = 0x01,
        State = 0x02
    }
}
