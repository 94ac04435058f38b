namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Defines methods for opening and saving the file of a device.
    /// </summary>
    public interface IDeviceFileHandler
    {
        /// <summary>
        /// Both methods identify the device by node address, not by name.
        /// </summary>
        void OpenDeviceFile(ushort address);

        void SaveDeviceFile(ushort address);
    }
}
