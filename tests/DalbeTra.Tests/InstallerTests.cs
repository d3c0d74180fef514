using System;
using System.Diagnostics;
using System.IO;
using DalbeTra.Installer;
using Microsoft.Win32;
using Xunit;

namespace DalbeTra.Tests
{
    /// <summary>
    /// The install step in a fresh working folder holding the SSMS stand-in: under Mono ProgramFiles is
    /// "", so the installer's paths are relative to it. MONO_IOMAP does not map backslashes in relative
    /// paths, so a link whose name is the installer's relative path leads to the stand-in's IDE folder.
    /// Under MONO_IOMAP, which the registered servers need, the installer makes a folder named
    /// "Lanvarel AB\DalbeTra" while File.Create maps the name, so the mapped folder is made here.
    /// </summary>
    [Collection("stand-in")]
    public class InstallerTests
    {
        private static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
        private static readonly string Repository = Path.GetFullPath(Path.Combine(Output.FullName, "../../../../../.."));

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var folder in Directory.GetDirectories(from))
                Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        [Fact]
        public void InstallsIntoManagementStudioAndRegistersTheLauncher()
        {
            string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(Repository, "stubs", "Ssms"), work);
            string ide = Path.Combine(work, "Microsoft SQL Server Management Studio 22", "Release", "Common7", "IDE");
            Directory.CreateDirectory(Path.Combine(work, "Lanvarel AB", "DalbeTra"));
            Process.Start("ln", $"-s '{ide}' '{Path.Combine(work, @"Microsoft SQL Server Management Studio 22\Release\Common7\IDE")}'").WaitForExit();
            string configuration = Output.Parent.Parent.Name;
            string previous = Environment.CurrentDirectory;
            Environment.CurrentDirectory = work;
            try
            {
                var installer = new FileInstaller(typeof(FileInstaller).Assembly, "DalbeTra.Installer.Resources.");
                ExtensionInstaller.Install(installer);
                LauncherInstaller.Install(installer);

                Assert.Equal(File.ReadAllBytes(Path.Combine(Output.FullName, "DalbeTra.dll")), File.ReadAllBytes(Path.Combine(ide, "Extensions", "DalbeTra", "DalbeTra.dll")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(Repository, "DalbeTra", "DalbeTra.pkgdef")), File.ReadAllBytes(Path.Combine(ide, "Extensions", "DalbeTra", "DalbeTra.pkgdef")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(Repository, "Launcher", "bin", configuration, "net48", "Launcher.exe")), File.ReadAllBytes(Path.Combine(work, "Lanvarel AB", "DalbeTra", "Launcher.exe")));

                using (var key = Registry.ClassesRoot.OpenSubKey("dalbetra"))
                {
                    Assert.Equal(("", "URL:DalbeTra"), (key.GetValue("URL Protocol"), key.GetValue("")));
                    Assert.Equal($"\"{Path.Combine(@"Lanvarel AB\DalbeTra", "Launcher.exe")}\" \"%1\"", key.OpenSubKey(@"shell\open\command").GetValue(""));
                }

                Assert.True(ExtensionInstaller.UpdateSsmsConfiguration());
                Assert.Equal("/updateConfiguration", File.ReadAllText(Path.Combine(ide, "ssms-calls.log")).Trim());
                File.Delete(Path.Combine(ide, "Ssms.exe"));
                Assert.False(ExtensionInstaller.UpdateSsmsConfiguration());

                Directory.Delete(Path.Combine(ide, "Extensions"), true);
                Assert.Equal("Management Studio not found.", Assert.Throws<FileNotFoundException>(() => ExtensionInstaller.Install(installer)).Message);
            }
            finally
            {
                Environment.CurrentDirectory = previous;
            }
        }
    }
}
