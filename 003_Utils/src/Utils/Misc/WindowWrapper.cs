using System;
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Utils
{
    /// <summary>
    /// This class makes it possible to pass a generic HWND to a windows forms
    /// method that would normally accept an IWin32Window as an argument so native and managed code are playing
    /// well together.
    /// </summary>
    public class WindowWrapper : IWin32Window
    {
        private IntPtr _hwnd;
        private static IntPtr _primaryGUIThreadHWnd = IntPtr.Zero;

        //------------------------------------------------------------------
        // EXTERN Functions 
        // Native method used to set the RHS parent to an LHS control so
        // SD and XA can communicate
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetParent")]
        private static extern int SetParent(
          int child,  // handle to window
          int parent // handle to new parent window
          );

        //------------------------------------------------------------------
        // PUBLIC Methods and properties
        //
        public static void SetParent(IntPtr childHandle, IntPtr parentHandle)
        {
            if (IntPtr.Zero == childHandle || IntPtr.Zero == parentHandle)
                return;

            SetParent(childHandle.ToInt32(), parentHandle.ToInt32());
        }

        public static void SetPrimaryGUIThreadHWnd(IntPtr hwnd)
        {
            _primaryGUIThreadHWnd = hwnd;
        }

        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public WindowWrapper()
        {
            // _primaryGUIThreadHWnD will always be set to the hwnd of DatumApp
            // because DatumApp's full constructor informs us of this during construction
            // time
            _hwnd = _primaryGUIThreadHWnd;
        }

        public IntPtr Handle
        {
            get
            {
                return _hwnd;
            }
        }
    }
}
