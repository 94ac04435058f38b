namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// Indicates that a device is designed to send and recall panel presets.
    /// </summary>
    public interface IDoPanelPresets
    {
        /// <summary>
        /// Returns true if the object is designed to send and recall panel presets (false otherwise)
        /// </summary>
        bool DoPanelPresets { get; }
    } // end interface
} // end namespace
