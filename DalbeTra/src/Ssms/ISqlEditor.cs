/*
 * Editor operations. It opens editors for a Database with SQL and an optional title, and replaces
 * the text of the current tab. It also reads the identifier or autocomment metadata entry under
 * the selection, and reports the active connection and database.
 */
using DalbeTra.Model;

namespace DalbeTra.Ssms
{
    public interface ISqlEditor
    {
        void OpenEmptyEditor(Database database);

        void OpenEditor(Database database, string sql, string title = null);
        bool TryGetSelectedIdentifier(out Identifier identifier);
        bool TryGetSelectedAutoCommentObject(out CyratiaMetaObject metaObject);

        string GetActiveConnectionString();
        Database GetActiveDatabase();
        void OpenEditorWithActiveConnection(string sql, string title = null);

        void ReplaceTabContent(string text);
    }
}
