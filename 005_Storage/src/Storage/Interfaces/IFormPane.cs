/*
 * Describes a pane that hosts a form, with calls to float, dock, activate and close it, plus a
 * visitor interface that takes a pane.
 */
using System.Drawing;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// A pane that hosts a form
    /// </summary>
    public interface IFormPane
    {
        void Close();
        void ActivateIFormPane();
        void FloatFormPane();
        void DockFormPane();
        bool IsFloating { get; }
        object Content { get; }
        Form Form { get; }
        object Header { get; }
        Size Size { get; }
        /// <summary>
        /// Location can be set while Size cannot, so callers can move a pane through this interface
        /// but cannot resize it.
        /// </summary>
        Point Location { get; set; }
        FormId FormId { get; }
        FormTypes FormType { get; }
        bool Visible { get; set; }
        bool IsRecycable { get; }
    }

    /// <summary>
    /// Visits form panes
    /// </summary>
    public interface IFormPaneVisitor
    {
        void Visit(IFormPane formPane);
    }
}
