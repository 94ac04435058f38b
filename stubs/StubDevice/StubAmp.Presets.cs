// Stands in for a device product plug-in's panel-preset support (IPanelPresetSupport, which Node.PanelPresetInterface
// finds on the Node subclass): the panel presets the device carries, kept in memory as a product keeps them in the
// device's shared memory. Node's own AddPanelPreset, GetPanelPreset, ... reach them through PanelPresetInterface.
using System.Collections.Generic;
using TELTANEX.VALRIBEX.Storage;

namespace Stub.Products
{
    public partial class StubAmp : IPanelPresetSupport
    {
        private readonly PresetCollection _panelPresets = new PresetCollection();

        /// <summary>
        /// Adds the presets the device does not hold yet; false when one of them was already there (left as it was).
        /// </summary>
        bool IPanelPresetSupport.AddPanelPreset(List<PanelPreset> presets)
        {
            bool added = true;
            foreach (PanelPreset p in presets)
            {
                if (_panelPresets.GetPreset(p.PanelId, p.Number) != null)
                    added = false;
                else
                    _panelPresets.Add(p);
            }
            return added;
        }

        void IPanelPresetSupport.UpdatePanelPreset(List<PanelPreset> presets)
        {
            foreach (PanelPreset p in presets)
                _panelPresets.Add(p);
        }

        void IPanelPresetSupport.RemovePanelPreset(List<PresetDescriptor> presetDescriptors)
        {
            foreach (PresetDescriptor pd in presetDescriptors)
                _panelPresets.Remove(pd.ToString());
        }

        PanelPreset IPanelPresetSupport.GetPanelPreset(PresetDescriptor presetDescriptor)
        {
            return _panelPresets.GetPreset(presetDescriptor.PanelId, presetDescriptor.PresetNumber);
        }

        PresetCollection IPanelPresetSupport.GetPanelPresets()
        {
            return _panelPresets;
        }
    }
}
