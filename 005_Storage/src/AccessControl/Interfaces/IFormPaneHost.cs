/*
 * Declares callback delegate types for sync decisions, venue item events and panel display, the
 * FileLoadReasonSubtype enum, and IAdvancedHostForm. That interface extends ISimpleFormHost with
 * members to query, find, host, replace, dock and close hosted forms by FormId or by node id.
 */
using System.Windows.Forms;
using TELTANEX.VALRIBEX.Storage.Interfaces;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Receives both a SyncReasonType and a FileLoadReasonSubtype, so the callee can tell loads
    /// such as drag-drop or undo-delete apart when choosing a SyncType.
    /// </summary>
    public delegate SyncType GetSyncTypeFunc(Node Sender, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason);
    public delegate void ElementEventDelegate(TELTANEX.VALRIBEX.TeltaNexApp.IVenueItem item);
    public delegate void ElementNameChangedDelegate(TELTANEX.VALRIBEX.TeltaNexApp.IVenueItem item, string oldName, string newName);   
    public delegate void DisplayPanel(FormProxy formProxy);
    
    /// <summary>
    /// None is 0, so an unset field of this type reads as None.
    /// </summary>
    public enum FileLoadReasonSubtype
    {
        None,
        VenueFileLoadReason, 
        DeviceFileLoadReason, 
        UnknownFileLoadReason, 
        DragDropReason, 
        CopyPasteReason, 
        UndoDeleteReason
    }

    public interface IAdvancedHostForm : ISimpleFormHost
    {
        /// <summary>
        /// Instructs the Advnaced Host to automatically size the panels so they don't get hidden behind eachother when
        /// the are all opened.
        /// </summary>
        bool IsOpeningMultiplePanels { get; set; }

        //Hosting
        bool IsPanelActive(FormId formId);
        bool PreFormLaunchAccessCheck(Node n);
        void DockFormBaseWindows();

        FormProxy GetForm(FormId formId);
        FormProxy FindForm(FormId formId);
        void ReplacePanel(FormProxy newProxy);
        void HostForm(IFormPane formPane, FormState formState);
        void CloseForm(FormId formToClose, bool closeChildren, bool closeDesigner);

        void CloseNodeForms(ushort nodeId);

    }


  
}
