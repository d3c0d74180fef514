/*
 * Turns text commands of the form action:arguments, as they arrive from the launcher, into calls
 * on the core controller. The text before the first colon picks a handler, ignoring case, and
 * unknown actions are ignored. Any exception from parsing or from the controller is shown through
 * ShowException rather than passed to the caller.
 */
using System;
using System.Text;
using DalbeTra.Model;
using DalbeTra.Utilities;

namespace DalbeTra.Ipc
{
    public sealed class LauncherCommandRouter
    {
        public LauncherCommandRouter(ICoreController controller)
        {
            Controller = controller;
        }

        public ICoreController Controller { get; }

        public void OnCommandReceived(string uri)
        {
            int colon = uri.IndexOf(':');
            // No colon (-1) or an empty action (0) drops the command silently.
            if(colon <= 0)
                return;

            string action = uri.Substring(0, colon);
            string args = uri.Substring(colon + 1);
            try
            {
                InvokeCommand(action, args);
            }
            catch(Exception ex)
            {
                Controller.ShowException(ex);
            }
        }

        private void InvokeCommand(string action, string args)
        {
            switch(action.ToLowerInvariant())
            {
                case "newquery":
                    NewQuery(args);
                    break;
                case "editobject":
                    EditObject(args);
                    break;
                case "sql":
                    EditSql(args);
                    break;
                case "sqlid":
                    EditSqlId(args);
                    break;
            }
        }

        private void NewQuery(string args)
        {
            string[] conn = Identifier.Parse(args, 2);
            Controller.NewQuery(conn[0], conn[1]);
        }

        private void EditObject(string args)
        {
            string[] nameParts = Identifier.Parse(args, 4);
            // When the fourth part is null, the third part is taken as the object name with no
            // schema.
            Identifier sqlIdentifier = nameParts[3] == null
                ? new Identifier(null, nameParts[2])
                : new Identifier(nameParts[2], nameParts[3]);
            Controller.EditObject(nameParts[0], nameParts[1], sqlIdentifier);
        }

        private void EditSql(string args)
        {
            string[] connectionParts = Identifier.Parse(args, 3);
            string sql = DecodeSql(connectionParts[2]);
            Controller.EditSql(connectionParts[0], connectionParts[1], sql);
        }

        private void EditSqlId(string args)
        {
            string[] connectionParts = Identifier.Parse(args, 3);
            // An argument that is not a GUID is ignored without any message.
            if(Guid.TryParse(connectionParts[2], out Guid sqlId))
                Controller.EditSql(connectionParts[0], connectionParts[1], sqlId);
        }

        private string DecodeSql(string encoded)
        {
            // The SQL text arrives as URL-safe Base64 of UTF-16 little-endian bytes, which
            // Encoding.Unicode turns back into a string.
            byte[] bytes = Base64.DecodeFromUrlSafeBase64(encoded);
            return Encoding.Unicode.GetString(bytes);
        }
    }
}
