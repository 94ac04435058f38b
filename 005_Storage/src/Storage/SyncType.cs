namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Synchronization type
    /// </summary>
    public enum SyncType
    {
        /// <summary>
        /// None specified
        /// </summary>
        None,

        /// <summary>
        /// Send to device
        /// </summary>
        Send,

        /// <summary>
        /// Send to device w/ presets
        /// </summary>
        SendWithPresets,

        /// <summary>
        /// Receive from device
        /// </summary>
        Receive,

        /// <summary>
        /// Clear stuck busy state on device
        /// </summary>
        ClearBusy
    } // end enum SyncType
}
