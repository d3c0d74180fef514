/*
 * Stand-in for SSMS's SqlWorkbench.Interfaces (SSMS is the host program and no registry serves
 * it): the script factory that opens query windows. It keeps the windows it opens, in order, each
 * with its text, connection and title; the window opened last is the active one.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;

namespace Microsoft.SqlServer.Management.UI.VSIntegration
{
    public static class ServiceCache
    {
        public static ScriptFactory ScriptFactory { get; } = new ScriptFactory();
    }

    public class ScriptFactory
    {
        public List<ScriptWindow> Windows { get; } = new List<ScriptWindow>();

        public ScriptWindow ActiveWindow => Windows.LastOrDefault();

        public CurrentlyActiveWndConnectionInfo CurrentlyActiveWndConnectionInfo =>
            ActiveWindow == null ? null : new CurrentlyActiveWndConnectionInfo(ActiveWindow.ConnectionInfo);

        public void CreateNewBlankScript(ScriptType scriptType, UIConnectionInfo connectionInfo, IDbConnection connection)
            => Windows.Add(new ScriptWindow(string.Empty, connectionInfo, null));

        public void CreateNewScript(string path, UIConnectionInfo connectionInfo, IDbConnection connection, string title)
            => Windows.Add(new ScriptWindow(File.ReadAllText(path), connectionInfo, title));
    }

    public class CurrentlyActiveWndConnectionInfo
    {
        public CurrentlyActiveWndConnectionInfo(UIConnectionInfo connectionInfo)
        {
            UIConnectionInfo = connectionInfo;
        }

        public UIConnectionInfo UIConnectionInfo { get; }
    }
}

namespace Microsoft.SqlServer.Management.UI.VSIntegration.Editors
{
    public enum ScriptType
    {
        Sql,
    }
}
