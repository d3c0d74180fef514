/*
 * Builds SQL repositories from a connection string. The Database overload passes on its connection
 * string's text, so a subclass implements only the string overload; SqlRepositoryFactoryImpl
 * returns a SqlRepository.
 */
using DalbeTra.Ssms;

namespace DalbeTra.Data
{
    public abstract class SqlRepositoryFactory
    {
        public abstract ISqlRepository CreateRepository(string connectionString);
        public ISqlRepository CreateRepository(Database database)
            => CreateRepository(database.ConnectionString.ToString());
    }

    public class SqlRepositoryFactoryImpl : SqlRepositoryFactory
    {
        public override ISqlRepository CreateRepository(string connectionString)
            => new SqlRepository(connectionString);
    }
}
