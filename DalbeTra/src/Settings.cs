/*
 * Keeps one per-user option as a registry integer, opening or creating the key on every access and
 * closing it after. A missing or non-integer value reads as false.
 */
using Microsoft.Win32;

namespace DalbeTra
{
    public class Settings
    {
        public bool ShowCyratiaSpecificObjects
        {
            get { using (var key = RegistryKey) return key.GetValue("ShowCyratiaObjects") is int value ? value != 0 : false; }
            set { using (var key = RegistryKey) key.SetValue("ShowCyratiaObjects", value ? 1 : 0); }
        }

        private RegistryKey RegistryKey => Registry.CurrentUser.CreateSubKey(@"Software\DalbeTra");
    }
}
