using System;
using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Callback that reports whether the device at the given HiQnet node address is locked.
    /// </summary>
    public delegate bool IsNodeLocked(ushort node);

    /// <summary>
    /// Defines an interface that can be considered the "Application" object.  In addition to the presentation
    /// framework of a MainWindow we provide programmatic interfaces that hosted objects can 
    /// use to open devices, dialogs, forms, add nodes to the venue, etc...
    /// </summary>
    public interface IApplication : ISimpleApplication, IAdvancedHostForm, ISimpleFormHost, 
        IDeviceFileHandler, IApplicationFeedback, IBrowserNavigator
    {
        #region Accessors

        MasterVenueRecallCollection VenueRecalls { get; }
        bool IgnoreUndo { get; set; }
        bool AllowAddNewVenue { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Algorithmically updates the Programs | Edit menu to reflect current state
        /// </summary>
        void UpdateEditMenus();

        /// <summary>
        /// Disables all the shortcuts in the menus
        /// </summary>
        void DisableMenuShortcuts();

        /// <summary>
        /// Counterpart of DisableMenuShortcuts. Every path that disables the shortcuts has to call
        /// this, or the menu shortcuts stay off.
        /// </summary>
        void EnableMenuShortcuts();

        /// <summary>
        /// Gets the rectangle of the current Venue view
        /// </summary>
        System.Drawing.Rectangle GetCurrentVenueViewRectangle();

        /// <summary>
        /// Imports a venue XML file.
        /// </summary>
        void ImportVenueFile();

        /// <summary>
        /// Exports a venue XML file.
        /// </summary>
        void ExportVenueFile();

        /// <summary>
        /// Resolves panel to panel device conflicts after import.
        /// </summary>
        /// <param name="venueStream">Memory stream of XML data</param>
        /// <returns>Memory stream the caller should use for xml venue data.</returns>
        System.IO.MemoryStream ResolveImportedPanelConflicts(System.IO.MemoryStream venueStream);

        /// <summary>
        /// Gets access to the prefs for deciding if we can recycle windows or not.
        /// </summary>
        bool RecycleWindows { get; }
        #endregion

        /// <summary>
        /// Shows the options form chosen by formToShow and returns how the user closed it.
        /// </summary>
        System.Windows.Forms.DialogResult ClickToolsOptionsForm(object sender, EventArgs e, OptionsForms formToShow);

        /// <summary>
        /// fromRightClick tells the implementation which entry point opened access control.
        /// </summary>
        void ConfigureAccessControl(bool fromRightClick);

    } // end interface

}
