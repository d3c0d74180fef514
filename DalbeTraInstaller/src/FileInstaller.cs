using System.IO;
using System.Reflection;

namespace DalbeTra.Installer
{
    /// <summary>
    /// Extracts embedded resources to a directory.
    /// </summary>
    internal class FileInstaller
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="assembly">Assembly containing resources</param>
        /// <param name="resourcePrefix">Resource namespace prefix (i.e <code>MyNamespace.Resources</code>)</param>
        public FileInstaller(Assembly assembly, string resourcePrefix)
        {
            ResourcePrefix = resourcePrefix;
            Assembly = assembly;
        }

        /// <summary>
        /// Assembly containing embedded resource.
        /// </summary>
        public Assembly Assembly { get; }

        /// <summary>
        /// Resource namespace prefix (i.e <code>MyNamespace.Resources.</code>).
        /// </summary>
        public string ResourcePrefix { get; }

        /// <summary>
        /// Copies an embedded resource to a directory.
        /// </summary>
        /// <param name="filename">File name (without namespace)</param>
        /// <param name="targetDirectory">Directory to save file to</param>
        /// <returns>Saved file path</returns>
        public string InstallFile(string filename, string targetDirectory)
        {
            // Construct destination path
            var path = Path.Combine(targetDirectory, filename);

            // Extract file from assembly and save to destination
            using (var resource = this.Assembly.GetManifestResourceStream(this.ResourcePrefix + filename))
            using (var fileStream = File.Create(path))
            {
                resource.CopyTo(fileStream);
                fileStream.Flush();
            }

            return path;
        }
    }
}
