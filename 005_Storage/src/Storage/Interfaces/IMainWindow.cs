using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// Defines an interface to a MainWindow object that can be
    /// referenced from objects that do not have an explict dependency
    /// on an implementation assembly.
    /// </summary>
    public interface IMainWindow
    {
        IPreferences Prefs { get; }

        /// <summary>
        /// Main window position and ribbon size, used to place other windows relative to them.
        /// </summary>
        int TopLocation { get; }
        int LeftLocation { get; }

        int RibbonHeight { get; }
        int RibbonWidth { get; }
    }
}
