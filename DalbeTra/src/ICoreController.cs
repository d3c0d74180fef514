/*
 * The add-in's main actions. It opens query and edit windows for a server and database or for the
 * selected object, opens the assistant, replaces tab content and shows exceptions. It also gives
 * access to the registered databases, the registered servers and the diff tool.
 */
using System;
using DalbeTra.Data;
using DalbeTra.ExternalTools;
using DalbeTra.Model;

namespace DalbeTra
{
    public interface ICoreController
    {
        IRegisteredDatabases RegisteredDatabases { get; } 
        Ssms.IRegisteredServers RegisteredServers { get;  }
        IDiffTool DiffTool { get;  }

        void NewQuery(string server, string databaseName);
        void EditObject(string server, string databaseName, Identifier identifier);
        void EditSelectedObject();
        void OpenEditObjectTextbox();
        void EditSql(string server, string databaseName, string sql);
        void EditSql(string server, string databaseName, Guid id);
        void OpenAssistantWithCurrentDatabase();
        void OpenAssistant();
        void ShowException(Exception exception);
        void BrowseSelectedObject();
        void ReplaceTabContent();
    }
}
