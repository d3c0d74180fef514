/*
 * Looks up a Database by server name and database name.
 */
using SimpleRegisteredServers;
using DalbeTra.Ssms.Commands;

namespace DalbeTra.Ssms
{
    public interface IRegisteredServers
    {
        Database GetDatabase(string server, string databaseName);
    }
}
