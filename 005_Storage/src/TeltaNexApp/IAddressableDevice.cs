namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// A venue device with a HiQnet address.
    /// </summary>
    public interface IAddressableDevice
    {
        ushort Address { get; }

        string FolderPath { get; }

        bool Online { get; }
    }
}
