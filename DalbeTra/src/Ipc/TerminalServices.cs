/*
 * Finds the account that owns a process through WMI, by querying Win32_Process for the process id
 * and calling its GetOwner method.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace DalbeTra.Ipc
{
    public class TerminalServices
    {
        public static string GetProcessOwner(Process process)
        {
            var query = "Select * From Win32_Process Where ProcessID = " + process.Id;
            using(var searcher = new ManagementObjectSearcher(query))
            using(var moc = searcher.Get())
            foreach(ManagementObject mo in moc.OfType<ManagementObject>())
            using(mo)
            {
                // GetOwner fills the first slot with the user name and the second with the domain.
                // A return value of zero means success; any other value, or no matching process,
                // yields null.
                var argList = new object[] { string.Empty, string.Empty };
                int returnVal = Convert.ToInt32(mo.InvokeMethod("GetOwner", argList));
                if(returnVal == 0)
                {

                    // return DOMAIN\user
                    return argList[1] + "\\" + argList[0];
                }
            }

            return null;
        }
    }
}
