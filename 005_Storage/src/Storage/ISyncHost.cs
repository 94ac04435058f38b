namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Implemented by hosts of a synchronization to block user input while it runs.
    /// </summary>
    public interface ISyncHost
    {
        /// <summary>
        /// A single flag does both jobs. Pass true to block input and false to release it once the
        /// sync ends.
        /// </summary>
        void BlockInput(bool blocking);
    }
}
