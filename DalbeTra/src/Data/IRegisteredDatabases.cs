/*
 * Registered connection strings keyed by Guid. Add returns the new key, Delete removes an entry by
 * its key, and MostRecent holds one key.
 */
using System;
using System.Collections.Generic;
using DalbeTra.Model;

namespace DalbeTra.Data
{
    public interface IRegisteredDatabases
    {
        IReadOnlyCollection<RegisteredDatabase> GetAll();
        Guid Add(string connectionString);
        void Delete(Guid id);
        Guid MostRecent { get; set; }
    }
}
