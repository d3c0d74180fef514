/*
 * Looks up a server in the user's saved registrations, reached by reflection on the management
 * tool's store, and turns it into a database description. GetDatabase walks every registered
 * server in the database-engine group tree, gathered by the private helpers, and passes a match to
 * CreateDatabaseInfo, which merges the stored connection string, display name and colour. With no
 * store or no match it returns only the given names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace DalbeTra.Ssms
{
    public class RegisteredServers : IRegisteredServers
    {
        public Database GetDatabase(string server, string databaseName)
        {
            // The store type is resolved by assembly-qualified name; if the type or its
            // LocalFileStore property is missing, the chain yields null and the plain pair is
            // returned.
            dynamic registeredServersStore = Type.GetType(@"Microsoft.SqlServer.Management.RegisteredServers.RegisteredServersStore, " +
                                                      @"Microsoft.SqlServer.Management.RegisteredServers")
                ?.GetProperty("LocalFileStore")?.GetValue(null);
            if (registeredServersStore != null)
            {
                // An address match returns at once; a display-name match is only remembered, the
                // last one seen winning, and is used only if no address matched anywhere in the
                // tree.
                dynamic serverWithMatchingName = null;
                foreach (var registeredServer in AllRegisteredServers(registeredServersStore.DatabaseEngineServerGroup))
                {
                    if (registeredServer.ServerName.Equals(server, StringComparison.OrdinalIgnoreCase))
                        return CreateDatabaseInfo(registeredServer, databaseName);
                    if (registeredServer.Name.Equals(server, StringComparison.OrdinalIgnoreCase))
                        serverWithMatchingName = registeredServer;
                }
                if (serverWithMatchingName != null)
                    return CreateDatabaseInfo(serverWithMatchingName, databaseName);
            }
            return new Database(server, databaseName);
        }

        private static Database CreateDatabaseInfo(dynamic registeredServer, string databaseName)
        {
            var builder = new SqlConnectionStringBuilder(registeredServer.ConnectionString) {InitialCatalog = databaseName};
            builder.Encrypt = builder.Encrypt;

            var connectionId = registeredServer.Name;

            // The colour is passed as the ARGB number in invariant-culture text, or null when the
            // registration does not use a custom colour.
            dynamic customConnectionColor =
                registeredServer.UseCustomConnectionColor
                    ? registeredServer.CustomConnectionColorArgb.ToString(CultureInfo.InvariantCulture)
                    : null;

            var connectionInfo = ConnectionInfoUtilities.CreateConnectionInfo(builder, connectionId, customConnectionColor);

            return new Database(builder, connectionInfo) {
                RegisteredServerName = registeredServer.Name
            };
        }

        internal static IEnumerable<dynamic> AllRegisteredServers(dynamic root)
        {
            foreach (var group in Descendants(root))
                foreach (var registeredServer in group.RegisteredServers)
                    yield return registeredServer;
        }

        internal static IEnumerable<dynamic> Descendants(dynamic root)
        {
            var list = new List<dynamic>();
            AddDescendants(root, list);
            return list;
        }

        /// <summary>
        /// Pre-order: each group is added before its children, so servers in the root group are
        /// listed first.
        /// </summary>
        private static void AddDescendants(dynamic serverGroup, List<dynamic> list)
        {
            list.Add(serverGroup);
            foreach (var child in serverGroup.ServerGroups)
                AddDescendants(child, list);
        }
    }
}
