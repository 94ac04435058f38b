using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Utils
{
    /// <summary>
    /// The background the application's dialogs lay their controls on: a container panel.
    /// </summary>
    public class TeltaNexBackground : Panel
    {
    }
}
