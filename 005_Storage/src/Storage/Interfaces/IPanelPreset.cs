using System.Collections.Generic;

namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// Implemented by owning panel objects (Effects.cs, CSqManager.cs, etc)
    /// to expose methods on owning panel object for recalling panel presets
    /// </summary>
    public interface IPanelPreset
    {
        /// <summary>
        /// Notifies the panel with the given id to recall the given panel preset.
        /// </summary>
        /// <param name="customPanelId">Id of the panel to action</param>
        /// <param name="presetNumber">Number of the preset to recall</param>
        void RecallPanelPresetByName(FormId customPanelId, int presetNumber);

        /// <summary>
        /// Returns a list of custom panel names that are supported
        /// </summary>
        /// <returns></returns>
        string[] GetPresetCustomPanelNames();

        /// <summary>
        /// Returns a collection of all panel presets stored in the application
        /// </summary>
        /// <returns></returns>
        PresetCollection GetAllPanelPresets();

        /// <summary>
        /// Returns a collection of all panel presets of a particlar panel object.
        /// </summary>
        /// <param name="customPanelId"></param>
        /// <returns></returns>
        PresetCollection GetPanelPresetCollection(FormId customPanelId);

        /// <summary>
        /// Returns a specific panel preset given a panel id and preset number
        /// </summary>
        /// <param name="panelId"></param>
        /// <param name="presetNumber"></param>
        /// <returns></returns>
        PanelPreset GetPanelPreset(FormId panelId, int presetNumber);

        /// <summary>
        /// Returns a list of node addresses of which nodes/channels will
        /// be recalled given a panel id and a preset number
        /// </summary>
        /// <param name="panelId"></param>
        /// <param name="presetNumber"></param>
        /// <returns></returns>
        List<ushort> GetPanelPresetNodeList(FormId panelId, int presetNumber);

    }
}
