namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Base of Device; no member of it is used.
    /// </summary>
    public class TeltaNexDevice
    {
    }
}
