/*
 * Turns requests from menu commands, the quick-edit box and launcher messages into editor actions
 * against SQL Server databases. Each request resolves a database, either by server and database
 * name through the registered servers or from the active editor's connection string. It then
 * creates a repository for it, reads what it needs and hands the resulting script to the SQL
 * editor or the browser. Alter scripts for existing modules always go through BuildAlterScript.
 * Most methods return quietly when nothing is selected, no connection is active or no module is
 * found.
 */
using System;
using System.Diagnostics;
using System.Linq;
using DalbeTra.Data;
using DalbeTra.ExternalTools;
using DalbeTra.Model;
using DalbeTra.Ssms;
using DalbeTra.Ui;

namespace DalbeTra
{
    public class CoreController : ICoreController
    {
        public IRegisteredServers RegisteredServers { get; }

        public IRegisteredDatabases RegisteredDatabases { get; } = new RegisteredDatabases();

        public IDiffTool DiffTool { get; } = new DiffTool();

        private ISqlEditor SqlEditor { get; }

        private SqlRepositoryFactory SqlRepositoryFactory { get; }

        private IUiFactory UiFactory { get; }

        public CoreController(ISqlEditor sqlEditor, SqlRepositoryFactory sqlRepositoryFactory, IRegisteredServers registeredServers, IUiFactory uiFactory)
        {
            SqlEditor = sqlEditor;
            SqlRepositoryFactory = sqlRepositoryFactory;
            RegisteredServers = registeredServers;
            UiFactory = uiFactory;
        }

        public void ShowException(Exception exception)
        {
            UiFactory.OpenMessageBox(exception.ToString());
        }

        public void NewQuery(string server, string databaseName)
        {
            // If VerifyCanConnect throws, no editor tab is opened.
            var database = RegisteredServers.GetDatabase(server, databaseName);
            database.VerifyCanConnect();
            SqlEditor.OpenEmptyEditor(database);
        }

        public void EditObject(string server, string databaseName, Identifier identifier)
        {
            var title = identifier.Name;
            var database = RegisteredServers.GetDatabase(server, databaseName);
            database.VerifyCanConnect();
            var repository = SqlRepositoryFactory.CreateRepository(database);
            var module = repository.GetSqlModule(identifier);

            // When no module is found, a create statement for the identifier opens instead. The
            // flag from GetSupportsCreateOrAlter selects which statement form is produced.
            if (module != null)
            {
                var alterScript = BuildAlterScript(identifier, repository, module);
                SqlEditor.OpenEditor(database, alterScript, title);
            }
            else
            {
                var supportsCreateOrAlter = repository.GetSupportsCreateOrAlter();
                var createOrAlterStatement = SqlModule.GetCreateStatement(identifier, supportsCreateOrAlter);
                SqlEditor.OpenEditor(database, createOrAlterStatement, title);
            }
        }

        public void EditSelectedObject()
        {
            // Works only from the active tab, using its selected identifier and its connection
            // string. If either is missing or the object has no module, nothing happens and no
            // message is shown.
            if (SqlEditor.TryGetSelectedIdentifier(out var identifier))
            {
                if (SqlEditor.GetActiveConnectionString() is { } connectionString)
                {
                    var repository = SqlRepositoryFactory.CreateRepository(connectionString);
                    var module = repository.GetSqlModule(identifier);

                    if (module is { })
                    {
                        var script = BuildAlterScript(identifier, repository, module);
                        SqlEditor.OpenEditorWithActiveConnection(script, identifier.Name);
                    }
                }
            }
        }

        public void EditSql(string server, string databaseName, string sql)
        {
            var database = RegisteredServers.GetDatabase(server, databaseName);
            database.VerifyCanConnect();
            SqlEditor.OpenEditor(database, sql);
        }

        /// <summary>
        /// Looks up stored SQL text by its Guid in the named database; the other overload opens the
        /// given text directly.
        /// </summary>
        public void EditSql(string server, string databaseName, Guid id)
        {
            var database = RegisteredServers.GetDatabase(server, databaseName);
            database.VerifyCanConnect();
            var repository = SqlRepositoryFactory.CreateRepository(database);
            var sql = repository.GetSqlFromId(id);
            SqlEditor.OpenEditor(database, sql);
        }

        public void OpenAssistant()
        {
            UiFactory.OpenAssistantWindow();
        }

        public void OpenAssistantWithCurrentDatabase()
        {
            // Without an active database the assistant window is not opened at all, unlike
            // OpenAssistant.
            var database = SqlEditor.GetActiveDatabase();

            if (database != null)
            {
                var assistant = UiFactory.OpenAssistantWindow();
                assistant.OpenDatabase(database);
            }
        }

        public void OpenEditObjectTextbox()
        {
            if (SqlEditor.GetActiveConnectionString() is { } connectionString)
            {
                // The object list is loaded once, and the callback closes over this repository. A
                // pick is therefore always resolved against the connection that was active when
                // the box opened, even if the user has switched tabs since.
                var repository = SqlRepositoryFactory.CreateRepository(connectionString);
                var objects = repository.GetObjects();

                UiFactory.OpenQuickEdit(objects, identifier =>
                {
                    var module = repository.GetSqlModule(identifier);

                    if (module != null)
                    {
                        var alterScript = BuildAlterScript(identifier, repository, module);
                        SqlEditor.OpenEditorWithActiveConnection(alterScript, identifier.Name);
                    }
                });
            }
        }

        public void BrowseSelectedObject()
        {
            var connectionString = SqlEditor.GetActiveConnectionString();

            if (connectionString is null)
            {
                return;
            }

            var repository = SqlRepositoryFactory.CreateRepository(connectionString);

            void OpenBrowser(string urlSystemSetting, string urlSuffix)
            {
                var url = repository.GetSystemSetting(urlSystemSetting);

                if (string.IsNullOrEmpty(url))
                {
                    return;
                }

                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                Process.Start(url.TrimEnd('/') + urlSuffix);
            }

            if (SqlEditor.TryGetSelectedIdentifier(out var identifier))
            {
                var sqlObject = repository.GetObject(identifier);

                if (sqlObject is {IsCyratiaPublic: true})
                {
                    // Tables and views use id 20 with a TableName parameter; other objects use id
                    // 11 with SqlModule. The identifier is inserted in its string form.
                    var id = sqlObject.Type is SqlObjectType.Table or SqlObjectType.View ? 20 : 11;
                    var urlParameter = sqlObject.Type is SqlObjectType.Table or SqlObjectType.View ? "TableName" : "SqlModule";
                    OpenBrowser("DocumentationWebsiteUrl", $"?id={id}&{urlParameter}={identifier}");
                    // Only public objects stop here. A selected object that is missing or not
                    // public falls through to the meta-object link below.
                    return;
                }
            }

            // Materialized once so Any and Contains do not enumerate the source twice.
            var metaObjectTypes = repository.GetSupportedMetaObjects().ToArray();

            if (metaObjectTypes.Any())
            {
                if (SqlEditor.TryGetSelectedAutoCommentObject(out var value) && metaObjectTypes.Contains(value.Type))
                {
                    // The object type and id of the selected auto-comment object are appended to a
                    // fixed login-page path on the ApplicationUrl setting.
                    var link = $"/admin/Login.aspx?Link=WlDDuI-oNanaXCWZVgHZkv3qSXI&ObjectType={value.Type}&Id={value.Id}";
                    OpenBrowser("ApplicationUrl", link);
                    return;
                }
            }
        }

        /// <summary>
        /// Same lookup as EditSelectedObject, but the alter script overwrites the current tab
        /// instead of opening a new one.
        /// </summary>
        public void ReplaceTabContent()
        {
            if (SqlEditor.TryGetSelectedIdentifier(out var identifier))
            {
                var connectionString = SqlEditor.GetActiveConnectionString();

                if (connectionString is { })
                {
                    var repository = SqlRepositoryFactory.CreateRepository(connectionString);
                    var module = repository.GetSqlModule(identifier);

                    if (module is { })
                    {
                        var script = BuildAlterScript(identifier, repository, module);
                        SqlEditor.ReplaceTabContent(script);
                    }
                }
            }
        }

        /// <summary>
        /// Only a SqlModule receives the auto comment, which is fetched for the identifier from the
        /// same repository. Other module kinds script themselves without it.
        /// </summary>
        private static string BuildAlterScript(Identifier identifier, ISqlRepository repository, Data.Module module)
        {
            if (module is not SqlModule sqlModule)
            {
                return module.ScriptAsAlter();
            }

            var autoComment = repository.GetAutoComment(identifier);
            return sqlModule.ScriptAsAlter(autoComment);
        }
    }
}
