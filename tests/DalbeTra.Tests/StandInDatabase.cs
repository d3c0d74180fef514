/*
 * An xUnit collection fixture that, once per collection, drops and recreates two databases, loads
 * TestData.sql into the first and runs a trivial query against the second. Tests take
 * ConnectionString, or build their own through Builder. Server port, user and password come from
 * environment variables, with fallbacks when they are unset.
 */
using System;
using System.IO;
using Microsoft.Data.SqlClient;
using Xunit;

namespace DalbeTra.Tests
{
    /// <summary>
    /// Creates the test databases through the SQL Server stand-in (SQLSTANDIN_PORT, SQLSTANDIN_USER and
    /// SQLSTANDIN_PASSWORD; .ci/run starts it) and loads TestData.sql into the first.
    /// </summary>
    public sealed class StandInDatabase
    {
        public const string Name = "dalbetra_tests";
        public const string Empty = "dalbetra_empty";
        /// <summary>
        /// SqlClient reads a comma in the data source as the host and port separator.
        /// </summary>
        public static readonly string Server = "127.0.0.1," + (Environment.GetEnvironmentVariable("SQLSTANDIN_PORT") ?? "14330");

        public StandInDatabase()
        {
            foreach (var database in new[] { Name, Empty })
            {
                // Each run starts from freshly created databases, so rows from an earlier run do
                // not carry over.
                Run("master", $"DROP DATABASE IF EXISTS {database} WITH (FORCE)");
                Run("master", $"CREATE DATABASE {database}");
            }
            // The whole file goes in as one command, and SqlClient does not understand GO, so the
            // file must hold a single batch.
            Run(Name, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "TestData.sql")));
            // Opening a connection and querying makes the constructor fail if the empty database
            // cannot be reached.
            Run(Empty, "SELECT 1");
        }

        public string ConnectionString => Builder(Name).ToString();

        public static SqlConnectionStringBuilder Builder(string database) => new SqlConnectionStringBuilder
        {
            DataSource = Server,
            InitialCatalog = database,
            UserID = Environment.GetEnvironmentVariable("SQLSTANDIN_USER") ?? "dalbetra",
            Password = Environment.GetEnvironmentVariable("SQLSTANDIN_PASSWORD") ?? "dalbetra",
            Encrypt = false,
        };

        /// <summary>
        /// Every call opens its own connection and disposes it on return.
        /// </summary>
        public static void Run(string database, string sql)
        {
            using var connection = new SqlConnection(Builder(database).ToString());
            connection.Open();
            using var command = new SqlCommand(sql, connection);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Test classes marked with this collection name share one fixture instance and do not run in
    /// parallel with each other.
    /// </summary>
    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandInDatabase>
    {
    }
}
