using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Defines a standard interface to a hosting application from a hosted object.
    /// </summary>
    public interface ISimpleApplication
    {
        bool IsDirty { get; set; }

        /// <summary>
        /// Can be passed as the owner window to Form.ShowDialog or MessageBox.Show.
        /// </summary>
        IWin32Window WindowHandle { get; }
    } // end interface
} // end namespace
