/*
 * Wraps the SSMS script factory and the active EnvDTE text document. It opens query windows, reads
 * the active connection, reads the identifier or comment-block object under the caret, and
 * overwrites the current tab. The methods that open windows post their work to the synchronization
 * context given at construction and return before that work runs. The reading and replacing
 * methods run on the calling thread. Failures while opening a window are swallowed, so the caller
 * gets no sign that nothing opened.
 */
using System;
using System.IO;
using System.Threading;
using EnvDTE;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.VisualStudio.Shell;
using DalbeTra.Model;
using DalbeTra.Utilities;

namespace DalbeTra.Ssms
{
    public class SqlEditor : ISqlEditor
    {
        public SqlEditor(SynchronizationContext synchronizationContext, IServiceProvider serviceProvider)
        {
            // Every window-opening call is posted to this context, so each window is created on
            // the thread that owns the context.
            SynchronizationContext = synchronizationContext;
            ServiceProvider = serviceProvider;
        }

        private SynchronizationContext SynchronizationContext { get; }
        public IServiceProvider ServiceProvider { get; }

        public void OpenEmptyEditor(Database database)
        {
            UIConnectionInfo uiConnectionInfo = database.ConnectionInfo;
            ExecuteOnMainThread(() =>
            {
                try
                {
                    ServiceCache.ScriptFactory.CreateNewBlankScript(ScriptType.Sql, uiConnectionInfo, null);
                }
                catch {}
            });
        }

        public void OpenEditor(Database database, string sql, string title)
        {
            UIConnectionInfo uiConnectionInfo = database.ConnectionInfo;
            // A fresh GUID names each temporary script, so concurrent calls never share a file;
            // the path is built before posting, but the file is written only inside the posted
            // action.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("D")) + ".sql";
            ExecuteOnMainThread(() =>
            {
                try
                {
                    CreateScriptFromFile(path, sql, uiConnectionInfo, title);
                }
                catch {}
            });
        }

        public string GetActiveConnectionString()
        {
            CurrentlyActiveWndConnectionInfo activeWndConnectionInfo = ServiceCache.ScriptFactory.CurrentlyActiveWndConnectionInfo;

            // Returns null when no window is active or the active window has no connection.
            return activeWndConnectionInfo?.UIConnectionInfo == null
                ? null
                : ConnectionInfoUtilities.ToConnectionString(activeWndConnectionInfo.UIConnectionInfo)?.ToString();
        }
        
        public Database GetActiveDatabase()
        {
            UIConnectionInfo connectionInfo = ServiceCache.ScriptFactory.CurrentlyActiveWndConnectionInfo?.UIConnectionInfo;

            return connectionInfo == null
                ? null
                : new Database(ConnectionInfoUtilities.ToConnectionString(connectionInfo), connectionInfo);
        }

        public void OpenEditorWithActiveConnection(string sql, string title)
        {
            string sqlFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("D")) + ".sql";
            ExecuteOnMainThread(() =>
            {
                try
                {
                    // The connection is read when the posted action runs, not when this method is
                    // called, so it follows whichever window is active at that time; with no
                    // active connection the resulting exception is swallowed and nothing opens.
                    CurrentlyActiveWndConnectionInfo activeWndConnectionInfo = ServiceCache.ScriptFactory.CurrentlyActiveWndConnectionInfo;
                    UIConnectionInfo uiConnectionInfo = activeWndConnectionInfo.UIConnectionInfo;
                    
                    CreateScriptFromFile(sqlFilePath, sql, uiConnectionInfo, title);
                }
                catch {}
            });
        }

        public bool TryGetSelectedIdentifier(out Identifier identifier)
        {
            var vs = (EnvDTE.DTE) ServiceProvider.GetService(typeof(EnvDTE.DTE));
            if (vs.ActiveWindow?.Document?.Object() is TextDocument document) {
                TextSelection selection = document.Selection;
                // A non-empty selection is parsed from its first character; otherwise the
                // identifier is looked up around the caret.
                if (!string.IsNullOrEmpty(selection.Text))
                {
                    return Identifier.TryExtractFromString(selection.Text, 0, out identifier);
                }

                VirtualPoint point = selection.ActivePoint;
                // GetLines(line, line + 1) returns only the caret's line, and LineCharOffset is
                // 1-based, so a caret at column 5 is passed as offset 4.
                return Identifier.TryExtractFromString(document.CreateEditPoint(point).GetLines(point.Line, point.Line + 1), point.LineCharOffset - 1, out identifier);
            }

            identifier = default;
            return false;
        }
        
        public bool TryGetSelectedAutoCommentObject(out CyratiaMetaObject metaObject)
        {
            var vs = (EnvDTE.DTE) ServiceProvider.GetService(typeof(EnvDTE.DTE));
            if (vs.ActiveWindow?.Document?.Object() is TextDocument document) {
                VirtualPoint point = document.Selection.ActivePoint;
                EditPoint editPoint = document.CreateEditPoint(point);
                // Only lines starting with " *" are treated as part of a comment block; any other
                // line returns false without parsing.
                if (!editPoint.GetLines(point.Line, point.Line + 1).StartsWith(" *"))
                {
                    metaObject = null;
                    return false;
                }

                return CyratiaMetaObject.TryExtractFromAutoCommentString(editPoint.GetLines(1, point.Line + 1), point.AbsoluteCharOffset + point.Line - 2, out metaObject);
            }
            metaObject = null;
            return false;
        }

        public void ReplaceTabContent(string sql)
        { 
            var vs = (EnvDTE.DTE) ServiceProvider.GetService(typeof(EnvDTE.DTE));
            // Without an active text document the call does nothing.
            if(vs?.ActiveWindow?.Document?.Object() is TextDocument document)
            {
                document.Selection.SelectAll();
                document.Selection.Insert(sql);
                document.Selection.MoveTo(1, 1);
            }
        }

        private static void CreateScriptFromFile(string path, string sql, UIConnectionInfo uiConnectionInfo, string title)
        {
            File.WriteAllText(path, StringUtils.ConvertLineBreaks(sql));
            // The file is removed right after the script window has been created from it, or
            // creating it has failed.
            try
            {
                ServiceCache.ScriptFactory.CreateNewScript(path, uiConnectionInfo, null, title);
            }
            finally
            {
                File.Delete(path);
            }
        }

        private void ExecuteOnMainThread(Action action)
        {
            // Post queues the action, so callers return before it has run.
            SynchronizationContext.Post(_ =>
            {
                action();
            }, null);
        }
    }
}
