namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Application notifications of a node manager beyond eObjectChangeType's; StateFlags: the device's flags changed.
    /// </summary>
    public enum eChangeType : ulong
    {
        /// <summary>
        /// Listeners compare this number, so keep the value unchanged.
        /// </summary>
        StateFlags = 9
    }
}
