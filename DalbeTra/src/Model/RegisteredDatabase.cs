/*
 * An entry in the list of registered databases. Deserialize parses a stored connection string,
 * takes the server and database names from it, and stores the string as rebuilt by
 * SqlConnectionStringBuilder.
 */
using System;
using Microsoft.Data.SqlClient;

namespace DalbeTra.Model
{
    public class RegisteredDatabase
    {
        public Guid Id { get; set; }
        public string Server { get; set; }
        public string DatabaseName { get; set; }
        public string ConnectionString { get; set; }

        public static RegisteredDatabase Deserialize(Guid id, string connectionString)
        {
            var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            connectionStringBuilder.Encrypt = connectionStringBuilder.Encrypt;
            
            return new RegisteredDatabase()
            {
                Id = id,
                DatabaseName = connectionStringBuilder.InitialCatalog,
                Server = connectionStringBuilder.DataSource,
                ConnectionString = $"{connectionStringBuilder}"
            };
        }
    }
}
