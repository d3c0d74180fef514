/*
 * Handles dalbetra: links, as LauncherInstaller registers it ("Launcher.exe" "%1"). It drops the
 * scheme and the slashes a browser adds, unescapes the rest and writes it as one action:arguments
 * line to the pipe on which the add-in's PipeListener listens for the same user. When no SSMS
 * listens, it ends quietly.
 */
using System;
using System.IO;
using System.IO.Pipes;
using DalbeTra.Ipc;

namespace DalbeTra.Launcher
{
    public static class Program
    {
        private const string Scheme = "dalbetra:";

        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length == 0)
                return;

            string link = args[0];
            if (link.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
                link = link.Substring(Scheme.Length);
            string command = Uri.UnescapeDataString(link.Trim('/'));

            string pipeName = PipeListener.Create()?.PipeName;
            if (pipeName == null)
                return;

            try
            {
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    pipe.Connect(2000);
                    using (var writer = new StreamWriter(pipe))
                        writer.WriteLine(command);
                }
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
                // No SSMS listens: end quietly.
            }
        }
    }
}
