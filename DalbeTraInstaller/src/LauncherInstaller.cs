using Microsoft.Win32;
using System;
using System.IO;

namespace DalbeTra.Installer
{
    /// <summary>
    /// Installs the Launcher.exe to Program Files.
    /// </summary>
    internal static class LauncherInstaller
    {
        public const string LauncherName = "Launcher.exe";
        public const string ProtocolName = "dalbetra";

        /// <summary>
        /// Installs Launcher.exe to Program Files.
        /// and registers the dalbetra:// URL protocol.
        /// </summary>
        /// <param name="fileInstaller">Installer</param>
        public static void Install(FileInstaller fileInstaller)
        {
            // Install Launcher.exe to Program Files
            var directory = CreateApplicationDirectory();
            var launcherPath = fileInstaller.InstallFile(LauncherName, directory);

            // Add URL handler
            ConfigureUrlHandler(launcherPath);
        }

        /// <summary>
        /// Creates a directory for Launcher.exe.
        /// </summary>
        /// <returns>Directory path</returns>
        private static string CreateApplicationDirectory()
        {
            var programFilesDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var directory = Path.Combine(programFilesDirectory, @"Lanvarel AB\DalbeTra");
            Directory.CreateDirectory(directory);

            return directory;
        }

        /// <summary>
        /// Registers the dalbetra:// URL protocol to be handled by Launcher.exe.
        /// </summary>
        /// <param name="path">Launcher path</param>
        private static void ConfigureUrlHandler(string path)
        {
            // Delete protocol if it already exists
            Registry.ClassesRoot.DeleteSubKeyTree(ProtocolName, false);

            // Create new key
            var key = Registry.ClassesRoot.CreateSubKey(ProtocolName);
            key.SetValue("", "URL Protocol", "");
            key.SetValue("", "", "URL:DalbeTra");
            key.SetValue(@"shell\open\command", "", "\"" + path + "\" \"%1\"");
        }
    }
}
