/*
 * Keeps saved connection strings as values under a per-user registry key, one value per database
 * named by its Guid, plus a separate value that holds the most recently used id.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using DalbeTra.Model;

namespace DalbeTra.Data
{
    /// <summary>
    /// Registers saved databases and allows reading and modification.
    /// </summary>
    public class RegisteredDatabases : IRegisteredDatabases
    {
        /// <summary>
        /// Each access opens the key and creates it if it is missing, so no method needs the key to
        /// exist beforehand.
        /// </summary>
        private RegistryKey RegistryKey => Registry.CurrentUser.CreateSubKey(@"Software\DalbeTra\Databases");

        public Guid MostRecent
        {
            // Returns Guid.Empty when the stored value is missing or is not a valid Guid.
            get { using (var key = RegistryKey) return Guid.TryParse(key.GetValue("") as string, out Guid id) ? id : Guid.Empty; }
            set { using (var key = RegistryKey) key.SetValue("", value.ToString("")); }
        }
        
        public IReadOnlyCollection<RegisteredDatabase> GetAll()
        {
            var registeredDatabases = new List<RegisteredDatabase>();
            using (RegistryKey registryKey = RegistryKey)
            {
                // Values whose name is not a Guid, or whose data fails to deserialize, are skipped
                // silently.
                foreach (string valueName in registryKey.GetValueNames())
                {
                    try
                    {
                        var id = new Guid(valueName);

                        registeredDatabases.Add(RegisteredDatabase.Deserialize(id, (string)registryKey.GetValue(valueName)));
                    }
                    catch {}
                }
            }
            return registeredDatabases;
        }

        public Guid Add(string connectionString)
        {
            // A new Guid is made on every call, so adding the same connection string twice creates
            // two separate entries.
            Guid id = Guid.NewGuid();
            using (var key = RegistryKey)
                key.SetValue(id.ToString(""), connectionString);
            return id;
        }

        public void Delete(Guid id)
        {
            using (var key = RegistryKey)
                key.DeleteValue(id.ToString(""), false);
        }
    }
}
