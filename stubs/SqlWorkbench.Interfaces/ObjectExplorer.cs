/*
 * Stand-in for SSMS's Object Explorer service interfaces (SqlWorkbench.Interfaces). Inside SSMS the
 * host hands the add-in the service; here only the members the add-in calls are declared.
 */
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;

namespace Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer
{
    public interface INodeInformation
    {
    }

    public interface IObjectExplorerService
    {
        INodeInformation FindNode(string urnPath);
        void ConnectToServer(UIConnectionInfo connectionInfo);
        void SynchronizeTree(INodeInformation node);
    }
}
