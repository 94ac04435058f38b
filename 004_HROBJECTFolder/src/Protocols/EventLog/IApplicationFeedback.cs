namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// What the library asks of the program's main window: to show a catastrophic error, and a device's name.
    /// </summary>
    public interface IApplicationFeedback
    {
        void DisplayCatastrophic(string text, string caption);

        string GetDeviceName(ushort node);
    }
}
