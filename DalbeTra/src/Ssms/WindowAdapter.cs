/*
 * Exposes an EnvDTE window's native handle as an IWin32Window, so Windows Forms dialogs can be
 * owned by that window.
 */
using System;
using System.Windows.Forms;
using EnvDTE;

namespace DalbeTra.Ssms
{
    internal class WindowAdapter : IWin32Window
    {
        public WindowAdapter(Window window)
        {
            Handle = new IntPtr(window.HWnd.ToInt32());
        }

        public IntPtr Handle { get; }
    }
}
