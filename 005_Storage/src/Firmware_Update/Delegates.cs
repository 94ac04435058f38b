namespace TELTANEX.VALRIBEX.FirmwareUpdate
{
    public delegate void UpdateDeviceStatusDelegate(ushort node, ushort percent);
    public delegate void AbortUpdateProcessDelegate(ushort node, string reason);
    public delegate void DeviceUpdateCompletedDelegate(ushort node);
    public delegate void TFTPThreadEndDelegate(ushort node);
}
