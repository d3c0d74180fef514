/*
 * Keeps one per-user option as a registry integer, opening or creating the key on every access. A
 * missing or non-integer value reads as false.
 */
using Microsoft.Win32;

namespace DalbeTra
{
    public class Settings
    {
        public bool ShowCyratiaSpecificObjects
        {
            get => RegistryKey.GetValue("ShowCyratiaObjects") is int value ? value != 0 : false;
            set => RegistryKey.SetValue("ShowCyratiaObjects", value ? 1 : 0);
        }

        private RegistryKey RegistryKey => Registry.CurrentUser.CreateSubKey(@"Software\DalbeTra");
    }
}
