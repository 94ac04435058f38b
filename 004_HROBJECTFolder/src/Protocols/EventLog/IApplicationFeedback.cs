namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// What the library asks of the program's main window: to show a catastrophic error, a device's name, and a status line.
    /// </summary>
    public interface IApplicationFeedback
    {
        void SetStatus(string text);

        void DisplayCatastrophic(string text, string caption);

        string GetDeviceName(ushort node);
    }
}
