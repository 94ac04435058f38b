/*
 * Declares the delegate signatures for bandpass, circuit and node state changes and for looking up
 * panel presets and panel names. BandpassStateChangedDelegate is the type of every RackBandpass
 * event.
 */
using TELTANEX.VALRIBEX.Storage.Interfaces;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Storage
{
    public delegate void AdminPassordChangedHandler(ushort nodeAddress, byte[] adminPassword);
    public delegate void BandpassStateChangedDelegate(IBandpass bandpass);
    public delegate void CircuitStateChangedDelegate(ICircuit circuit);
    public delegate void ConfigStateChangedHandler(ushort nodeAddress, byte[] configState);
    public delegate void DeviceStateChangedHandler(ushort nodeAddress, Node.enDeviceState deviceState);
    public delegate PresetCollection GetAllPanelPresets();
    public delegate string GetCustomPanelName(FormId formId);
    public delegate FormId GetPanelFormId(string formName);
    public delegate PanelPreset GetPanelPreset(FormId panelId, int presetNumber);
    public delegate PresetCollection GetPanelPresetCollection(FormId panelId);
}
