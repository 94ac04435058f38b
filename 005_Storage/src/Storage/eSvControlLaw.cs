namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Identifies the control law for a state variable object
    /// </summary>
    public enum eSvControlLaw : byte
    {
        Linear = 0,
        Log = 1,
        /// <summary>
        /// Value 2 is unused. Enumerated is explicitly 3.
        /// </summary>
        Enumerated = 3,
        EnumeratedString = 4
    }
}
