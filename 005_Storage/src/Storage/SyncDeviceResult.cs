namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Indicates the result of a dialog operation.
    /// </summary>
    public enum SyncDeviceResult
    {
        /// <summary>
        /// No result
        /// </summary>
        None,

        /// <summary>
        /// Cancel / Abort
        /// </summary>
        Cancel,
        
        /// <summary>
        /// Send one device
        /// </summary>
        SendOne,
        
        /// <summary>
        /// Send all device
        /// </summary>
        SendAll,

        /// <summary>
        ///Send one device with presets
        /// </summary>
        SendOneWithPresets,

        /// <summary>
        ///Send all device with presets
        /// </summary>
        SendAllWithPresets,

        /// <summary>
        /// Receive one device 
        /// </summary>
        ReceiveOne,
        
        /// <summary>
        /// Receive all device
        /// </summary>
        ReceiveAll,

        // The discovered-device and file-load dialogs' names for the same results
        ReceiveSettings = ReceiveOne,
        ReceiveAllSettings = ReceiveAll,
        /// <summary>
        /// Send choices with presets map to the WithPresets members, and those without presets map
        /// to the plain Send members.
        /// </summary>
        SendSettings = SendOneWithPresets,
        SendAllSettings = SendAllWithPresets,
        SendExcludingPresets = SendOne,
        SendAllExcludingPresets = SendAll,
        /// <summary>
        /// A third name for SendAll. Aliases share values, so a switch can use only one name per
        /// value and ToString may print either name.
        /// </summary>
        SendAllExceptPresets = SendAll
    }

    /// <summary>
    /// Indicates the reason for synchronization.
    /// </summary>
    public enum SyncReasonType
    {
        /// <summary>
        /// No reason has been set.
        /// </summary>
        None,

        /// <summary>
        /// The sync reason is due to a file loaded.
        /// </summary>
        FileLoadReason,

        /// <summary>
        /// The sync reason is due to a device having been discovered.
        /// </summary>
        DeviceDiscoveredReason
    } // end enum SyncReasonType
}
