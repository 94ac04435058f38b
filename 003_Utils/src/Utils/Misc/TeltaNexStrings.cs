using System.IO;

namespace TELTANEX.VALRIBEX.Utils
{
    /// <summary>
    /// Names and separators that every part of the program shows or parses.
    /// </summary>
    public static class TeltaNexStrings
    {
        // Writable: a branded build renames the application at its start.
        public static string APP_NAME = "System Architect";
        public static string NETWORK_SETTINGS_DEVICES = "Network Settings";
        public const string WORKGROUP_SEPARATOR = "\\";
        public const string ROOT_WORKGROUP = WORKGROUP_SEPARATOR;
        public static readonly char[] ILLEGAL_FILE_CHARS = Path.GetInvalidFileNameChars();
        public const string MissingDllWarning = "A device library is missing or could not be loaded: ";
    }
}
