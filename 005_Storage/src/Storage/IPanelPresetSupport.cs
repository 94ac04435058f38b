using System;
using System.Collections.Generic;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Delegate for PanelPresetChange event
    /// </summary>
    /// <param name="panelId"></param>
    /// <param name="presetNumber"></param>
    public delegate void PanelPresetChangedHandler(FormId panelId, int presetNumber);

    /// <summary>
    /// Add, Update and Remove work on whole lists, while GetPanelPreset looks up one preset by its
    /// descriptor. Only AddPanelPreset reports success. Update and Remove return nothing, so a
    /// caller that must know whether the table changed has to read it back with GetPanelPresets.
    /// </summary>
    public interface IPanelPresetSupport
    {
        /// <summary>
        /// Add's multiple panel presets to PresetTable.xml stored in a external file whose
        /// path is stored in Prefs.DevicePresetFile.  If there are conflicting presets, 
        /// an option now exists for user to Force Overwrite or Abort.  Called from PanelRecall.cs and PresetClipBoards
        /// </summary>
        /// <param name="presets">Panel Presets to Add</param>
        /// <returns>True if presets were added, False if not</returns>
        bool AddPanelPreset(List<PanelPreset> presets);

        /// <summary>
        /// Update multiple panel presets to PresetTable.xml stored in a external file whose
        /// path is stored in Prefs.DevicePresetFile.  UpdatePanelPreset is a stronger version
        /// of "Force Overwrite" option associated with Add Panel Preset.  As only one "Dirty"
        /// flag can be sent through a Just-In-Time environment, Update Panel Presets was created
        /// to notify any subscribing object to save a panel preset that the user wants to force
        /// overwrite/update the conflicting preset.  Called from PanelRecall.cs and PresetClipBoards
        /// </summary>
        /// <param name="presets">List<PanelPreset></param>
        void UpdatePanelPreset(List<PanelPreset> presets);

        /// <summary>
        /// Remove's one or more panel presets Element from the PresetTable.xml stored 
        /// in an external file whose path is stored in Prefs.DevicePresetFile.  
        /// Called from AutoSyncDialog
        /// </summary>
        /// <param name="presetDescriptors"></param>
        void RemovePanelPreset(List<PresetDescriptor> presetDescriptors);

        /// <summary>
        /// Retrieves a panel preset from PresetTable.xml stored in an external file
        /// whose path is stored in Prefs.DevicePresetFile.  The PanelPreset represents
        /// one panel preset associated with an active panel or customr panel.  This call
        /// is useful for Setting All Device Presets (SADP) and in IncrementalExport where
        /// we need to figure out where device are and where data lives.
        /// </summary>
        /// <param name="presetDescriptor"></param>
        /// <returns></returns>
        PanelPreset GetPanelPreset(PresetDescriptor presetDescriptor);

        /// <summary>
        /// Retrieves a collection of panel presets from PresetTable.xml stored in an external file
        /// whose path is stored in Prefs.DevicePresetFile.  The PanelPresets represents
        /// Panel Presets associated with device presets for one active panel or customr panel.
        /// This call is useful for displaying Device Preset Tables in the UI.
        /// </summary>
        /// <returns></returns>
        PresetCollection GetPanelPresets();
    }
}
