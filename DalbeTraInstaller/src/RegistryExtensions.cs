/*
 * Adds SetValue overloads that open or create a named subkey under a key, write one value there
 * and dispose the subkey.
 */
using Microsoft.Win32;

namespace DalbeTra.Installer
{
    internal static class RegistryExtensions
    {
        public static void SetValue(this RegistryKey root, string key, string name, string value)
        {
            SetValue(root, key, name, (object) value);
        }

        public static void SetValue(this RegistryKey root, string key, string name, int value)
        {
            SetValue(root, key, name, (object) value);
        }

        private static void SetValue(RegistryKey root, string key, string name, object value)
        {
            // The subkey is closed after each write, so every call reopens it. An empty name
            // writes the key's default value.
            using (var subKey = root.CreateSubKey(key))
                subKey.SetValue(name, value);
        }
    }
}
