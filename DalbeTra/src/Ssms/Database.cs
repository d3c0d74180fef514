/*
 * Describes one database on one server as a connection string builder plus the matching
 * UIConnectionInfo used by the management studio's connection manager. Instances compare equal by
 * server and database name, ignoring case. VerifyCanConnect checks that a connection opens and
 * turns any failure into a readable message.
 */
using System;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;

namespace DalbeTra.Ssms
{
    public class Database
    {
        public Database(string server, string databaseName)
        {
            Server = server;
            DatabaseName = databaseName;

            // Uses Windows authentication, no pooling and no encryption. The UIConnectionInfo is
            // derived from this builder, so both describe the same server and database.
            ConnectionString = new SqlConnectionStringBuilder
            {
                DataSource = server, InitialCatalog = databaseName, IntegratedSecurity = true, Pooling = false,Encrypt = false
            };

            ConnectionInfo = ConnectionInfoUtilities.CreateConnectionInfo(ConnectionString, null, null);
        }

        public Database(SqlConnectionStringBuilder connectionString, UIConnectionInfo connectionInfo)
        {
            ConnectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            ConnectionInfo = connectionInfo ?? throw new ArgumentNullException(nameof(connectionInfo));

            // Server and DatabaseName come from the builder, not from the connection info.
            Server = connectionString.DataSource;
            DatabaseName = connectionString.InitialCatalog;
        }

        public string Server { get; }
        public string DatabaseName { get; }
        public SqlConnectionStringBuilder ConnectionString { get; }
        public UIConnectionInfo ConnectionInfo { get; }

        public SqlConnection CreateConnection() => new SqlConnection(ConnectionString.ToString());

        public string RegisteredServerName { get; set; }

        /// <summary>
        /// Hashing only the database name stays consistent with Equals, because equal objects share
        /// it. For example, SRV\A with Sales and srv\a with SALES are equal and hash alike.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(DatabaseName);

        public override bool Equals(object obj)
            => obj is Database other
            && StringComparer.OrdinalIgnoreCase.Equals(DatabaseName, other.DatabaseName)
            && StringComparer.OrdinalIgnoreCase.Equals(Server, other.Server);

        public void VerifyCanConnect()
        {
            using(SqlConnection conn = CreateConnection())
            {
                try
                {
                    conn.Open();
                }
                catch(Exception ex)
                {
                    // Any failure to open becomes a plain Exception whose message holds the
                    // server, the database, the connection string and the original message; the
                    // original exception is not attached. RegisteredServerName, when set, selects
                    // the wording that names it.
                    if(RegisteredServerName != null)
                    {
                        throw new Exception($@"Unable to connect to the registered server {RegisteredServerName}.
Server: {Server}
Database: {DatabaseName}
Connection string: {ConnectionString}

{ex.Message}");
                    }
                    else
                    {
                        throw new Exception($@"Unable to connect to server {Server}, database {DatabaseName}.
Connection string: {ConnectionString}

{ex.Message}");
                    }

                }
            }
        }
    }
}
