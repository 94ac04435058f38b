namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// How the event log grows: Cycled archives the log file when it is full and starts a new one
    /// (and marks the log archived at each start); Continuous keeps one file growing.
    /// </summary>
    public enum eLogGrowthType
    {
        Cycled = 0,
        Continuous = 1
    }
}
