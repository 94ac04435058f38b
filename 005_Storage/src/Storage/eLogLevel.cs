namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// The event-log levels a node subscribes to from its device; All asks for every entry.
    /// </summary>
    public enum eLogLevel : uint
    {
        /// <summary>
        /// Every bit is set, so All covers any level mask.
        /// </summary>
        All = 0xFFFFFFFF
    }
}
