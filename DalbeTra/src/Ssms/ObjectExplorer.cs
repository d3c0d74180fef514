/*
 * Finds a database object in the management studio's Object Explorer tree and selects it.
 * SelectNode builds an XPath-like node path from the name the server reports for itself, the
 * database name, and the object's type, schema and name. It then makes sure the server is
 * connected in the tree, finds the node and synchronizes the tree to it. The Object Explorer
 * service is fetched once and shared by all instances. The server name is cached per instance
 * after its first query.
 */
using System;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Microsoft.VisualStudio.Shell;
using SqlObject = DalbeTra.Model.SqlObject;
using ObjectType = DalbeTra.Model.ObjectType;

namespace DalbeTra.Ssms
{
    public class ObjectExplorer : IObjectExplorer
    {
        private static readonly IObjectExplorerService ObjectExplorerService =
                (IObjectExplorerService)ServiceProvider.GlobalProvider.GetService(typeof(IObjectExplorerService));

        public ObjectExplorer(Database database)
        {
            Database = database;
        }

        public Database Database { get; }

        private string ServerNameCached { get; set; }

        public bool SelectNode(SqlObject sqlObject)
        {
            string nodePath = GetNodePath(sqlObject);
            // The order of these checks matters. Objects without a path, such as diagrams, return
            // false before any connection attempt, and the tree is searched only after Connect
            // returns true.
            return nodePath != null && Connect() && SelectInObjectExplorer(nodePath);
        }

        public bool Connect()
        {
            bool ConnectionIsEstablished()
            {
                string loadedPath = "Server[@Name='" + GetServerName() + "']";
                return ObjectExplorerService.FindNode(loadedPath) != null;
            }

            // Returns true only when a server node with the reported server name is already in the
            // tree. Otherwise it starts a connection with the database's connection info and
            // returns false, whether or not that call succeeds.
            if(ConnectionIsEstablished())
                return true;

            try
            {
                ObjectExplorerService.ConnectToServer(Database.ConnectionInfo);
            }
            catch
            {
                // ignore exceptions, just return state of the connection
            }

            return false;
        }

        private static bool SelectInObjectExplorer(string nodePath)
        {
            try
            {
                // Any failure from the service is reported as false rather than thrown.
                INodeInformation node = ObjectExplorerService.FindNode(nodePath);
                if(node == null)
                    return false;

                ObjectExplorerService.SynchronizeTree(node);
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        private string GetNodePath(SqlObject sqlObject)
        {
            string GetServerPart()
                => "Server[@Name='" + GetServerName() + "']/Database[@Name='" + Database.DatabaseName + "']";

            string GetObjectPart(SqlObject o)
            {
                // For table dbo.Orders in database Sales on server SRV1, the full path is
                // Server[@Name='SRV1']/Database[@Name='Sales']/Table[@Name='Orders' and
                // @Schema='dbo'].
                string namePredicate = "[@Name='" + o.Identifier.ObjectName + "' and @Schema='" + o.Identifier.SchemaName + "']";
                switch(o.ObjectType)
                {
                    case ObjectType.Procedure:
                        return "/StoredProcedure" + namePredicate;
                    case ObjectType.Table:
                        return "/Table" + namePredicate;
                    case ObjectType.View:
                        return "/View" + namePredicate;
                    case ObjectType.Function:
                        return "/UserDefinedFunction" + namePredicate;
                    case ObjectType.TableType:
                        return "/UserDefinedTableType" + namePredicate;
                    case ObjectType.AggregateFunction:
                        return "/UserDefinedAggregate" + namePredicate;
                    case ObjectType.Diagram:
                        return null;
                    case ObjectType.DmlTrigger:
                        // A trigger lies under its parent's node, so the parent's part is built
                        // recursively and the trigger is matched by name only.
                        return GetObjectPart(o.Parent) + "/Trigger[@Name='" + o.Identifier.ObjectName + "']";
                }

                return null;
            }
            
            string objectPart = GetObjectPart(sqlObject);
            return objectPart != null ? (GetServerPart() + objectPart) : null;
        }

        private string GetServerName()
        {
            void FetchServerName()
            {
                using(var conn = new SqlConnection(Database.ConnectionString.ToString()))
                using(var cmd = conn.CreateCommand())
                {
                    // The path uses the name the server reports for itself, which may differ from
                    // the DataSource text held in Database.Server.
                    cmd.CommandText = "SELECT SERVERPROPERTY('ServerName')";
                    conn.Open();
                    ServerNameCached = (string)cmd.ExecuteScalar();
                }
            }

            // Only a null cache triggers the query. A connection failure throws to the caller and
            // leaves the cache empty for the next try.
            if(ServerNameCached == null)
                FetchServerName();

            return ServerNameCached;
        }
    }
}
