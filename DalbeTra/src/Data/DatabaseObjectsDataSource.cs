/*
 * Passes object queries to the SQL repository and keeps only objects of relevant types; it also
 * exposes availability and the application URL setting.
 */
using System.Collections.Generic;
using System.Linq;
using DalbeTra.Model;

namespace DalbeTra.Data
{
    /// <summary>
    /// Provides access to db object.
    /// </summary>
    public class DatabaseObjectsDataSource : IDatabaseObjectsDataSource
    {
        public DatabaseObjectsDataSource(ISqlRepository sqlRepository, IVersionHistoryRepository versionHistoryRepository)
        {
            SqlRepository = sqlRepository;
            VersionHistory = versionHistoryRepository;
        }

        public ISqlRepository SqlRepository { get; }
        public IVersionHistoryRepository VersionHistory { get; }
        /// <summary>
        /// Each read opens a test connection, and each read of ApplicationUrl runs a settings
        /// query; neither result is cached.
        /// </summary>
        public bool IsAvailable => SqlRepository.VerifyAvailable();
        public string ApplicationUrl => SqlRepository.GetSystemSetting("APPLICATIONURL");

        public IEnumerable<SqlObject> GetObjects()
        {
            return SqlRepository.GetObjects().Where(o => IsRelevantObjectType(o.Type));
        }

        public ISet<int> SearchObjectDefinitions(string searchText)
        {
            return SqlRepository.SearchObjectDefinitions(searchText);
        }

        internal static bool IsRelevantObjectType(SqlObjectType type)
        {
            int value = (int)type;
            // Keeps types whose numeric value is 1 to 4 or 6 to 13; value 5, zero, negatives and
            // anything above 13 are dropped.
            return (value >= 1 && value <= 4) || (value >= 6 && value <= 13);
        }
    }
}
