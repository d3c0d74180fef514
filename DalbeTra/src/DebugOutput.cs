/*
 * Sends debug-only text to a Visual Studio output pane. WriteLine calls vanish outside DEBUG
 * builds and are ignored while OutputPane is null.
 */
using System.Diagnostics;
using Microsoft.VisualStudio.Shell.Interop;

namespace DalbeTra
{
    public static class DebugOutput
    {
        public static IVsOutputWindowPane OutputPane { get; set; }

        [Conditional("DEBUG")]
        public static void WriteLine(string message)
        {
            OutputPane?.OutputStringThreadSafe(message + "\r\n");
        }
    }
}
