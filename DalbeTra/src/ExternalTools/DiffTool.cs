/*
 * Writes the previous and current text of a version change to timestamped files in an Assistant
 * folder under the temp directory. It then starts an external diff program on them, read-only, and
 * labels each side with its change time. The files outlive the call because the started process
 * reads them. Each call first removes files in that folder that were created more than a day
 * earlier, and errors during that cleanup are ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using DalbeTra.Model;

namespace DalbeTra.ExternalTools
{
    public class DiffTool : IDiffTool
    {
        private static void RemoveOldTemporaryFiles()
        {
            try
            {
                foreach (string item in Directory.GetFiles(GetTemporaryDirectoryPath()))
                {
                    // A file is kept while its creation time plus one day is at or after now: a
                    // file created 23 hours ago stays, and one created 25 hours ago is deleted.
                    if(File.GetCreationTimeUtc(item).AddDays(1) >= DateTime.UtcNow)
                    {
                        continue;
                    }

                    try
                    {
                        File.Delete(item);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static string GetTemporaryDirectoryPath()
        {
            string temporaryDirectoryPath = Path.Combine(Path.GetTempPath(), "Assistant");
            if (!Directory.Exists(temporaryDirectoryPath))
            {
                Directory.CreateDirectory(temporaryDirectoryPath);
            }
            return temporaryDirectoryPath;
        }

        private static string StoreInTemporaryLocation(string data, string tempDirectoryPath, string fileSuffix)
        {
            // The tick count keeps names apart across calls, and the P or C suffix separates the
            // two files of one call even when both get the same tick.
            string tempFileName = "F" + DateTime.UtcNow.Ticks + "_" + fileSuffix;
            string tempFilePath = Path.Combine(tempDirectoryPath, tempFileName);
            File.WriteAllText(tempFilePath, data);
            return tempFilePath;
        }

        public void ShowChange(VersionChange change, string from, string to)
        {
            RemoveOldTemporaryFiles();
            string tempDirectoryPath = GetTemporaryDirectoryPath();
            string previousFilePath = StoreInTemporaryLocation(from, tempDirectoryPath, "P");
            string currentFilePath = StoreInTemporaryLocation(to, tempDirectoryPath, "C");
            // The base side is the older text and the mine side the newer, so the diff reads from
            // previous to current.
            string arguments = string.Format(@"/base:""{0}"" /basename:""{1}"" /mine:""{2}"" /minename:""{3}"" /readonly", previousFilePath, change.From.ChangeDatetime, currentFilePath, change.To.ChangeDatetime);
            Process.Start("TortoiseMerge.exe", arguments);
        }
    }
}
