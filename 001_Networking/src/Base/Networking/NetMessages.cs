/*
 * Holds user-facing texts for networking setup failures, such as preferences, serial port, USB,
 * Ethernet and proxy errors, plus an all-adapters label.
 */
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// The fields are static but not readonly, so any code can reassign these texts at run time.
	/// </summary>
	public class NetMessage
	{
        // Error strings
        public static string ERROR_STRING_LOADPREFERENCES = "Unable to load the preferences file";
        public static string ERROR_STRING_NETWORKCONFIG = "An error occurred while attempting to configure the networking preferences";
        public static string ERROR_STRING_OPENCOMPORT = "Error opening the following serial port: ";
        public static string ERROR_STRING_OPENUSB20 = "Error opening USB";
        public static string ERROR_STRING_OPENTCP = "Error opening the following Ethernet Interface: ";
        public static string ERROR_STRING_OPENPROXYTCP = "Error opening the following Proxy Connection: ";

        // Status Strings
        public static string G_ALL_ADAPTERS = "All Adapters";
	}
}
