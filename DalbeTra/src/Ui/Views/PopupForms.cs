/*
 * Base for borderless pop-up forms that close when they lose focus, when Escape is pressed, or
 * when a left or right mouse button goes down outside their bounds anywhere on the desktop.
 * Subclasses put controls into SearchPanel and ResultPanel, which stack in a top-down flow panel
 * inside a border panel, and the form resizes itself whenever that flow panel's size changes.
 * Outside clicks are caught by a global low-level mouse hook installed when the form is shown and
 * removed when it closes.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DalbeTra.Ui.Views
{
    public abstract class PopupForms : Form
    {
        /// <summary>
        /// Held in a field so the delegate handed to native code stays reachable for as long as the
        /// hook is installed; a collected delegate would leave the hook calling freed code.
        /// </summary>
        private readonly Win32Api.HookProc onMouseEventDelegate;
        private int hookHandle;

        protected PopupForms()
        {
            KeyPreview = true;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;

            onMouseEventDelegate = OnMouseEvent;

            SearchPanel = new Panel { BackColor = VsThemeColors.ToolWindowBackground, MinimumSize = new Size(250, 0), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            // Hidden until a subclass has results to show; its maximum size caps the list area at
            // 500 by 1000 pixels.
            ResultPanel = new Panel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = VsThemeColors.ToolWindowBackground, MinimumSize = new Size(0, 0), MaximumSize = new Size(500, 1000), Visible = false};

            // Placed one pixel in from the border panel's corner; with the two extra pixels added
            // in MainPanelSizeChanged this leaves a one-pixel strip of border colour on every
            // side.
            FlowLayoutPanel mainPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = VsThemeColors.ToolWindowBackground,
                Top = 1,
                Left = 1
            };
                
                
            mainPanel.SizeChanged += MainPanelSizeChanged;
            mainPanel.Controls.Add(SearchPanel);
            mainPanel.Controls.Add(ResultPanel);

            Panel borderPanel = new Panel
            {
                BackColor = VsThemeColors.ToolWindowBorder,
                Padding = new Padding(1),
                Dock = DockStyle.Fill
            };

            // There must be a panel between the form and main panel to allow the border color to be set
            borderPanel.Controls.Add(mainPanel);
            Controls.Add(borderPanel);


            // Subscribed only after the border panel is added, so that addition passes and any
            // later direct addition to the form throws.
            ControlAdded += (sender, args) => throw new InvalidOperationException("Add to SearchPanel or ResultPanel instead");
        }

        protected Control SearchPanel { get; }
        protected Control ResultPanel { get; }

        protected override void OnDeactivate(EventArgs e)
        {
            Close();
            base.OnDeactivate(e);
        }

        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
                Close();

            base.OnPreviewKeyDown(e);
        }

        protected override void OnShown(EventArgs e)
        {
            // Thread id 0 and no module handle install a global low-level mouse hook; the handle
            // is kept for CallNextHookEx and for unhooking.
            hookHandle = Win32Api.SetWindowsHookEx(Win32Api.WH_MOUSE_LL, onMouseEventDelegate, IntPtr.Zero, 0);
            base.OnShown(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // If unhooking fails the handle is left as it was; either way the base close handling
            // runs.
            if (!Win32Api.UnhookWindowsHookEx(hookHandle))
            {
                base.OnClosed(e);
                return;
            }

            hookHandle = 0;

            base.OnClosed(e);
        }

        private int OnMouseEvent(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative code means the event must be passed on untouched.
            if (nCode < 0)
                return Win32Api.CallNextHookEx(hookHandle, nCode, wParam, lParam);

            // Only button-down messages matter; moves, releases and wheel events pass straight
            // through.
            if (wParam.ToInt32() == Win32Api.WM_LBUTTONDOWN || wParam.ToInt32() == Win32Api.WM_RBUTTONDOWN)
            {
                // lParam points at the hook's event data, whose first field is the cursor position
                // in screen coordinates.
                var hookStruct = (Win32Api.MouseHookStruct)Marshal.PtrToStructure(lParam, typeof(Win32Api.MouseHookStruct));

                var inside = CoordinateInsideWindow(hookStruct.Pt.X, hookStruct.Pt.Y);

                if (!inside)
                    Close();
            }

            return Win32Api.CallNextHookEx(hookHandle, nCode, wParam, lParam);
        }

        private void MainPanelSizeChanged(object sender, EventArgs eventArgs)
        {
            var panel = (FlowLayoutPanel)sender;
            // Two extra pixels cover the one-pixel border on both sides: a 400 by 60 flow panel
            // gives a 402 by 62 form.
            Width = panel.Width + 2;
            Height = panel.Height + 2;
        }

        /// <summary>
        /// A top-level form's Location is in screen coordinates, matching the hook's point; edges
        /// count as inside, so with Location (100, 100) and Width 402 every x from 100 to 502 is
        /// inside.
        /// </summary>
        private bool CoordinateInsideWindow(int x, int y)
        {
            if (x < Location.X || x > Location.X + Width)
                return false;

            if (y < Location.Y || y > Location.Y + Height)
                return false;

            return true;
        }

        
        protected static class Win32Api
        {
            public const int WH_MOUSE_LL = 14;
            public const int WM_LBUTTONDOWN = 0x201;
            public const int WM_RBUTTONDOWN = 0x204;

            [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
            public static extern int SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hInstance, int threadId);

            [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
            public static extern bool UnhookWindowsHookEx(int idHook);

            [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
            public static extern int CallNextHookEx(int idHook, int nCode, IntPtr wParam, IntPtr lParam);

            public delegate int HookProc(int nCode, IntPtr wParam, IntPtr lParam);

            [StructLayout(LayoutKind.Sequential)]
            public class Point
            {
                public int X;
                public int Y;
            }

            [StructLayout(LayoutKind.Sequential)]
            public class MouseHookStruct
            {
                public Point Pt;
                public int hwnd;
                public int wHitTestCode;
                public int dwExtraInfo;
            }
        }        
    }
}
