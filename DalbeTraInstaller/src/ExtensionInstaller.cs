using System;
using System.Diagnostics;
using System.IO;

namespace DalbeTra.Installer
{
    /// <summary>
    /// Installs the extension (dll etc.) to the SSMS Extensions folder.
    /// </summary>
    internal static class ExtensionInstaller
    {
        public const string DllName = "DalbeTra.dll";
        public const string PackageName = "DalbeTra.pkgdef";

        /// <summary>
        /// Installs the dll.
        /// </summary>
        /// <param name="fileInstaller">Installer</param>
        public static void Install(FileInstaller fileInstaller)
        {
            // Install files to Extensions folder
            var targetDirectory = CreateDirectory();
            fileInstaller.InstallFile(DllName, targetDirectory);
            fileInstaller.InstallFile(PackageName, targetDirectory);
        }

        public static bool UpdateSsmsConfiguration()
        {
            // Run SSMS with the updateConfiguration argument to clear the MEF cache
            var root = GetRootDirectory();
            var path = Path.Combine(root, "Ssms.exe");
            if (!File.Exists(path))
            {
                return false;
            }

            using (var process = new Process())
            {
                process.StartInfo.FileName = path;
                process.StartInfo.Arguments = "/updateConfiguration";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;

                process.Start();

                // Timeout of 30 seconds in case something is very wrong
                // (SSMS is supposed to open a configuration window, ignore this edge case)
                var success = process.WaitForExit(30000);
                return success && process.ExitCode == 0;
            }
        }

        /// <summary>
        /// Creates a new directory for the extension files.
        /// </summary>
        /// <returns>Directory path</returns>
        private static string CreateDirectory()
        {
            // Throw an exception if the Extensions directory is not found
            var extensionsDirectory = Path.Combine(GetRootDirectory(), "Extensions");
            if (!Directory.Exists(extensionsDirectory))
            {
                throw new FileNotFoundException("Management Studio not found.", extensionsDirectory);
            }

            var targetDirectory = Path.Combine(extensionsDirectory, "DalbeTra");
            if (Directory.Exists(targetDirectory))
            {
                // Delete the directory if it already exists.
                Directory.Delete(targetDirectory, true);
            }

            Directory.CreateDirectory(targetDirectory);
            return targetDirectory;
        }

        /// <summary>
        /// Returns the root folder of the currently installed SSMS version.
        /// </summary>
        /// <returns>Root path</returns>
        private static string GetRootDirectory()
        {
            var programFilesDirectoryX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var root = Path.Combine(
                programFilesDirectoryX86, @"Microsoft SQL Server Management Studio 22\Release\Common7\IDE");

            // Check for 64-bit SSMS as well just in case
            if (
                string.IsNullOrEmpty(programFilesDirectoryX86) ||
                !Directory.Exists(root))
            {
                var programFilesDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                root = Path.Combine(
                    programFilesDirectory, @"Microsoft SQL Server Management Studio 22\Release\Common7\IDE");
            }

            return root;
        }
    }
}
