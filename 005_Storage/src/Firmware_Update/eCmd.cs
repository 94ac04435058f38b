namespace TELTANEX.VALRIBEX.FirmwareUpdate
{
    /// <summary>
    /// Kind of a line of a HiQnet flash file (see HQFlashCommand).
    /// </summary>
    public enum eCmd
    {
        Nil,
        Erase,
        Address,
        Package,
        ResetUnit
    }
}
