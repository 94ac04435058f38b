/*
 * Recalls venue presets by number, and lists or picks them by name or number.
 */
namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// Recalls and lists venue presets
    /// </summary>
    public interface IVenuePresetRecall
    {
        void RecallVenuePreset(ushort presetNum);
        string ChooseVenuePreset();
        string ChooseVenuePreset(string preset);
        ushort ChooseVenuePresetNumber();
        string[] GetVenuePresets();
        string GetVenuePresetName(ushort presetNum);
        MasterVenueRecallCollection GetVenuePresetCollection();
        /// <summary>
        /// Takes an IApplication, whose VenueRecalls has the same MasterVenueRecallCollection type
        /// that GetVenuePresetCollection returns.
        /// </summary>
        void CollectVenueRecalls(IApplication app);
    }
}
