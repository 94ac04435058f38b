namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The program's networking windows that NodeCollectionManager opens when a device needs them.
    /// </summary>
    public interface ILaunchNetworkingWindows
    {
        void LaunchNetworkingWizard(bool firstRun, bool showAddressPage);

        void LaunchFirmwareUpdate();
    }
}
