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
            // Keeps Table to ClrStoredProcedure and SqlTableValuedFunction to AggregateFunction;
            // Unknown, ExtendedProcedure, TableType, Diagram and values outside the enum are
            // dropped.
            return (type >= SqlObjectType.Table && type <= SqlObjectType.ClrStoredProcedure)
                || (type >= SqlObjectType.SqlTableValuedFunction && type <= SqlObjectType.AggregateFunction);
        }
    }
}
