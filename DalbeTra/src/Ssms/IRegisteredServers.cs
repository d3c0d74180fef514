/*
 * Looks up a Database by server name and database name.
 */

namespace DalbeTra.Ssms
{
    public interface IRegisteredServers
    {
        Database GetDatabase(string server, string databaseName);
    }
}
