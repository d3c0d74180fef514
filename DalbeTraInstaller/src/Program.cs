/*
 * Runs the whole install: it stops early while any "ssms" process is running, then uses one
 * FileInstaller over this assembly's resources prefixed "DalbeTra.Installer.Resources." to install
 * the extension files and then the launcher. Any exception from those steps is shown and ends the
 * run before SSMS is asked to refresh its configuration. Every path ends with a message box.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace DalbeTra.Installer
{
    public static class Program
    {
        /// <summary>
        /// Returns <code>true</code> if Management Studio is currently running.
        /// </summary>
        private static bool IsSsmsRunning => Process.GetProcessesByName("ssms").Length > 0;

        [STAThread]
        public static void Main()
        {
            // Verify that no instances of SSMS are open
            if (IsSsmsRunning)
            {
                MessageBox.Show("Close all open instances of SSMS before proceeding.", "Error");
                return;
            }

            try
            {
                // Initialize file installer
                var fileInstaller = new FileInstaller(
                    Assembly.GetExecutingAssembly(),
                    "DalbeTra.Installer.Resources.");

                // Install components
                ExtensionInstaller.Install(fileInstaller);
                // This runs only if the extension install did not throw, so a failed extension
                // install leaves the launcher and URL protocol untouched.
                LauncherInstaller.Install(fileInstaller);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString(), "Error");
                return;
            }

            // A false result keeps the installed files; it follows a missing Ssms.exe, a 30-second
            // timeout or a nonzero exit code.
            if (!ExtensionInstaller.UpdateSsmsConfiguration())
            {
                MessageBox.Show(
                    "SSMS cache needs to be cleared. Refer to the Assistant documentation for instructions.",
                    "Additional action required");
                return;
            }

            MessageBox.Show("Cyratia® Assistant installed successfully.");
        }
    }
}
