/*
 * Runs all catalog and tool-table queries for one connection string, opening a new connection for
 * each call and closing it before returning. It lists and looks up user objects, classifying each
 * by schema and name rules, and fetches a module's SQL or CLR definition. It also searches module
 * definitions, reads audit comments with recent version history, checks server support for CREATE
 * OR ALTER, and reads settings and queued scripts from application tables. The only state kept
 * between calls is the cached answer to whether the audit comment table exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.SqlClient;
using DalbeTra.Model;

namespace DalbeTra.Data
{
    /// <summary>
    /// Queries the database for objects and their definitions.
    /// </summary>
    public class SqlRepository : ISqlRepository
    {
        public SqlRepository(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// OpenConnection uses this string unchanged; VerifyAvailable uses a copy with a shorter
        /// timeout.
        /// </summary>
        public readonly string ConnectionString;
        /// <summary>
        /// Stays null until AutoCommentTableExist first runs, then holds its answer for the life of
        /// this instance, so a table created later is not noticed.
        /// </summary>
        private bool? autoCommentTableExist;

        public const string ClrModuleQuery = @"
SELECT
	A.name,
	M.assembly_class,
	M.assembly_method
FROM
	sys.assembly_modules M
	JOIN sys.assemblies A ON
		A.assembly_id = M.assembly_id
WHERE
	M.object_id = object_id(@ObjectName)";

        private const string SqlModuleQuery = @"
SELECT
	M.uses_ansi_nulls,
	M.uses_quoted_identifier,
	M.definition
FROM
	sys.sql_modules M
WHERE
	M.object_id = object_id(@ObjectName)";

        /// <summary>
        /// Excludes objects shipped with SQL Server; its column order is the order ObjectFromReader
        /// reads.
        /// </summary>
        private const string ObjectsQuery = @"
SELECT
	O.name AS ObjectName,
	S.name AS SchemaName,
	O.type,
	O.object_id,
	O.parent_object_id
FROM
	sys.objects O
	JOIN sys.schemas S ON
		O.schema_id = S.schema_id
WHERE
	O.is_ms_shipped = 0";

        private const string SqlModuleSearchQuery = @"
SELECT
	object_id
FROM
	sys.sql_modules
WHERE
	definition LIKE @Pattern";

        private const string ServerPropertyQuery = @"
SELECT
	SERVERPROPERTY('ProductVersion'),
	SERVERPROPERTY('ProductLevel')";

        private const string ObjectQuery = @"
SELECT
	O.name AS ObjectName,
	S.name AS SchemaName,
	O.type,
	O.object_id,
	O.parent_object_id
FROM
	sys.objects O
	JOIN sys.schemas S ON
		O.schema_id = S.schema_id
WHERE
	O.is_ms_shipped = 0 AND
	O.object_id = object_id(@ObjectName)";

        private const string AutoCommentTableExistsQuery = @"
SELECT
	T.name
FROM
	sys.tables T
	JOIN sys.schemas S ON
	T.schema_id = S.schema_id
WHERE
	T.name = 'SqlModuleUses' AND
	S.name = 'SaDevTools';
";

        private const string AutoCommentQuery = @"
SELECT
	SMU.CommentText,
	SMU.InsertDatetime
FROM
	SaDevTools.SqlModuleUses SMU
WHERE
	SMU.ObjectName = @ObjectName AND
	SMU.SchemaName = @SchemaName;
";

        /// <summary>
        /// Returns at most the three newest changes, newest first.
        /// </summary>
        private const string VersionHistoryQuery = @"
SELECT TOP(3)
	VH.ChangeUser,
	VH.ChangeDatetime
FROM
	dbo.ADMINVersionHistory VH
WHERE
	VH.ObjectName = @ObjectName AND
	VH.SchemaName = @SchemaName
ORDER BY
	VH.ChangeDatetime DESC;
";

        private bool AutoCommentTableExist()
        {
            if(autoCommentTableExist != null)
            {
                // Result has been cached before. Use that one.
                return (bool)autoCommentTableExist;
            }

            using(var connection = OpenConnection())
            using(var command = connection.CreateCommand())
            {
                // Any returned row means the table exists, and that answer is stored in the field
                // as it is returned.
                command.CommandText = AutoCommentTableExistsQuery;
                using SqlDataReader reader = command.ExecuteReader();

                // If there is a result row, then it exists.
                return (bool)(autoCommentTableExist = reader.Read());
            }
        }

        /// <summary>
        /// Public takes precedence: a schema starting with Cyratia, or dbo with an ADMIN_ or
        /// ADMINDEV_ prefix, sets isPublic. Otherwise, a schema of Sa followed by an uppercase
        /// letter, or dbo with an ADMIN or PUBLISH prefix, counts as internal. For example,
        /// dbo.ADMIN_X is public, dbo.ADMINX is internal, and Sales.X is neither because its third
        /// letter is lowercase. All comparisons are case-sensitive.
        /// </summary>
        public static bool IsCyratiaObject(string schema, string objectName, out bool isPublic)
        {
            bool IsInternalSchema() => schema.Length > 2 && schema[0] == 'S' && schema[1] == 'a' && char.IsUpper(schema[2]);
            bool IsPublicSchema() => schema.StartsWith("Cyratia", StringComparison.Ordinal);
            bool HasCyratiaPrefix() => objectName.StartsWith("ADMIN", StringComparison.Ordinal) 
                || objectName.StartsWith("PUBLISH", StringComparison.Ordinal);
            bool HasPublicPrefix() => objectName.StartsWith("ADMIN_", StringComparison.Ordinal) || objectName.StartsWith("ADMINDEV_");

            // The order matters: every ADMIN_ name also starts with ADMIN, so checking the
            // internal rule first would never mark a dbo object as public.
            if (IsPublicSchema() || (schema == "dbo" && HasPublicPrefix()))
            {
                isPublic = true;
                return true;
            }
            if (IsInternalSchema() || (schema == "dbo" && HasCyratiaPrefix()))
            {
                isPublic = false;
                return true;
            }

            isPublic = false;
            return false;
        }

        /// <summary>
        /// Looks in sys.sql_modules first and falls back to the CLR module catalog; returns null
        /// when neither has a row for the name.
        /// </summary>
        public Module GetSqlModule(Identifier identifier)
        {
            SqlModule SqlModuleFromReader(DbDataReader reader)
            {
                if (!reader.Read())
                {
                    return null;
                }

                return new SqlModule(identifier)
                {
                    // Read definition
                    UsesAnsiNull = reader.GetFieldValue<bool>(0),
                    UsesQuotedIdentifiers = reader.GetFieldValue<bool>(1),
                    Definition = !reader.IsDBNull(2)
                        ? reader.GetFieldValue<string>(2)
                        : null
                };
            }

            ClrModule ClrModuleFromReader(DbDataReader reader)
            {
                if (!reader.Read())
                {
                    return null;
                }
                return new ClrModule(identifier)
                {
                    // Read definition
                    AssemblyName = reader.GetFieldValue<string>(0),
                    ClassName = reader.GetFieldValue<string>(1),
                    MethodName = !reader.IsDBNull(2)
                        ? reader.GetFieldValue<string>(2)
                        : null
                };
            }

            using (SqlConnection connection = OpenConnection())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    // One parameter serves both queries, since only CommandText changes between
                    // them.
                    command.Parameters.AddWithValue("ObjectName", identifier.QuotedName);

                    // The using declaration closes the reader when this local function returns, so
                    // the next ExecuteReader on the same command and connection does not meet an
                    // open reader.
                    Module GetSqlModule()
                    {
                        command.CommandText = SqlModuleQuery;
                        using DbDataReader reader = command.ExecuteReader();
                        return SqlModuleFromReader(reader);
                    }

                    Module GetClrModule()
                    {
                        command.CommandText = ClrModuleQuery;
                        using DbDataReader reader = command.ExecuteReader();
                        return ClrModuleFromReader(reader);
                    }

                    // GetClrModule runs only when the SQL module query found no row.
                    return GetSqlModule() ?? GetClrModule();
                }
            }
        }

        public AutoComment GetAutoComment(Identifier identifier)
        {
            // Without the tool table no query is run and the result is null, the same as for an
            // object that has no comment.
            if (!AutoCommentTableExist())
            {
                return null;
            }

            var autoComment = new AutoComment();
            using (SqlConnection connection = OpenConnection())
            {
                // Get comment and date.
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = AutoCommentQuery;
                    command.Parameters.AddWithValue("ObjectName", identifier.ObjectName);
                    command.Parameters.AddWithValue("SchemaName", identifier.SchemaName);

                    using SqlDataReader reader = command.ExecuteReader();
                    // An object without a comment row gets null, and its version history is never
                    // read.
                    if (!reader.Read())
                    {
                        return null;
                    }

                    autoComment.Comment = reader.GetString(0);
                    autoComment.InsertDatetime = reader.GetDateTime(1);
                }

                // Get version history
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = VersionHistoryQuery;
                    command.Parameters.AddWithValue("ObjectName", identifier.ObjectName);
                    command.Parameters.AddWithValue("SchemaName", identifier.SchemaName);

                    using SqlDataReader reader = command.ExecuteReader();
                    // Each row adds a username and change time pair; with no history rows, the
                    // comment is still returned.
                    while (reader.Read())
                    {
                        autoComment.VersionHistory.Add(new Tuple<string, DateTimeOffset>(
                            reader.GetString(0), // Username
                            reader.GetDateTimeOffset(1)));
                    }
                }
            }

            return autoComment;
        }

        /// <summary>
        /// The major version is the text before the first dot of ProductVersion, and the service
        /// pack is read from ProductLevel. 13.0.4001.0 with SP1 gives true. 13 with RTM gives
        /// false, because a level without the SP prefix counts as 0. Version 12 gives false, and 14
        /// or above gives true.
        /// </summary>
        public bool GetSupportsCreateOrAlter()
        {
            int GetProductVersion(IDataRecord reader)
            {
                return int.Parse(reader.GetString(0).Split('.')[0]);
            }

            int GetServicePack(SqlDataReader reader)
            {
                var spString = reader.GetString(1);
                return spString.StartsWith("SP") ? int.Parse(spString.Substring(2)) : 0;
            }

            using SqlConnection connection = OpenConnection();
            using SqlCommand command = connection.CreateCommand();
            command.CommandText = ServerPropertyQuery;
            using SqlDataReader reader = command.ExecuteReader();

            // Read 1 row.
            reader.Read();
            // Read version
            int version = GetProductVersion(reader);

            if (version == 13)
            {
                // Check service pack
                return GetServicePack(reader) >= 1;
            }
            return version > 13;
        }

        /// <summary>
        /// Objects are keyed by object_id so that each one can find its parent in a single pass
        /// after the reader closes; a parent that is not in the result leaves Parent unset.
        /// </summary>
        public IEnumerable<SqlObject> GetObjects()
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = ObjectsQuery;
            var table = new Dictionary<int, SqlObject>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    SqlObject sqlObject = ObjectFromReader(reader);
                    table.Add(sqlObject.ObjectId, sqlObject);
                }
            }
            // Linking waits until the whole result has been read, because a child row can come
            // before its parent's row.
            foreach (SqlObject sqlObject in table.Values)
            {
                if (sqlObject.ParentId != null && table.TryGetValue(sqlObject.ParentId.Value, out SqlObject parent))
                {
                    sqlObject.Parent = parent;
                }
            }

            return table.Values;
        }

        /// <summary>
        /// Returns null when the name resolves to no object, or to an object shipped with SQL
        /// Server.
        /// </summary>
        public SqlObject GetObject(Identifier identifier)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = ObjectQuery;
            command.Parameters.AddWithValue("ObjectName", identifier.QuotedName);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }
            return ObjectFromReader(reader);
        }

        public string GetSqlFromId(Guid id)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();

            // Runs the stored procedure with the id and returns its first value as text, or null
            // when that value is missing or is not a string.
            command.CommandText = "dbo.ADMININTERNAL_SqlEditor_DequeueTempSql";
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.AddWithValue("SqlId", id);
            return command.ExecuteScalar() as string;
        }

        public ISet<int> SearchObjectDefinitions(string searchText)
        {
            // Brackets are escaped first so that the brackets added around % and _ are not escaped
            // again; for example, 50%_x becomes 50[%][_]x.
            string EscapeSearchText() => searchText.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");

            var results = new HashSet<int>();
            using var connection = OpenConnection();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = SqlModuleSearchQuery;
                // The surrounding % signs make this a substring match anywhere in the definition.
                command.Parameters.AddWithValue("Pattern", $"%{EscapeSearchText()}%");
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    results.Add(reader.GetInt32(0));
                }
            }
            return results;
        }

        public string GetSystemSetting(string settingName)
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT Value FROM dbo.ADMINAppVariable WHERE Name = @Name";
                command.Parameters.AddWithValue("Name", settingName);
                // Returns null when no row has that name or its value is not a string.
                return command.ExecuteScalar() as string;
            }
        }

        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "We don't care about this error.")]
        public IEnumerable<string> GetSupportedMetaObjects()
        {
            // A set, so an alias that appears in several rows is kept only once.
            var objectIds = new HashSet<string>();
            try
            {
                using (SqlConnection connection = OpenConnection())
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT L.LinkAlias FROM dbo.ADMINLink L WHERE L.MenuItemIdFrom = 93965";
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            objectIds.Add(reader.GetString(0));
                        }
                    }
                    return objectIds;
                }
            }
            catch
            {
                // Any failure returns whatever aliases were read before it, which may be none.
                return objectIds;
            }
        }

        public bool VerifyAvailable()
        {
            try
            {
                // A copy of the connection string with a 5-second connect timeout keeps the check
                // short, and the connection is closed at once.
                var connectionString = new SqlConnectionStringBuilder(ConnectionString)
                {
                    ConnectTimeout = 5
                };
                using (var connection = new SqlConnection(connectionString.ToString()))
                {
                    connection.Open();
                    return true;
                }
            }
            catch (SqlException)
            {
                // Only a SqlException counts as unavailable; other exceptions, such as one from a
                // malformed connection string, reach the caller.
                return false;
            }
        }

        private static SqlObject ObjectFromReader(DbDataReader reader)
        {
            string schema = reader.GetFieldValue<string>(1);
            string name = reader.GetFieldValue<string>(0);
            string typeKey = reader.GetFieldValue<string>(2);
            int objectId = reader.GetInt32(3);
            // parent_object_id is 0 for objects without a parent, and 0 matches no key in
            // GetObjects' table, so such objects keep no Parent.
            var parentId = reader.GetValue(4) as int?;
            // Both flags come from the schema and name rules in IsCyratiaObject.
            bool isCyratiaObject = IsCyratiaObject(schema, name, out bool isCyratiaPublic);

            return new SqlObject(objectId, parentId, schema, name, typeKey)
            {
                IsCyratiaSpecific = isCyratiaObject,
                IsCyratiaPublic = isCyratiaPublic
            };
        }

        private SqlConnection OpenConnection()
        {
            // Each call opens its own connection, and the caller disposes it.
            var connection = new SqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
