/*
 * A source of one database's objects, version history and application URL. It can search object
 * definitions, returning a set of integers. IsAvailable reports whether the source can be used.
 */
using System.Collections.Generic;
using DalbeTra.Model;

namespace DalbeTra.Data
{
    public interface IDatabaseObjectsDataSource

    {
        bool IsAvailable { get; }
        string ApplicationUrl { get; }
        IVersionHistoryRepository VersionHistory { get; }

        IEnumerable<SqlObject> GetObjects();
        ISet<int> SearchObjectDefinitions(string searchText);
    }
}
