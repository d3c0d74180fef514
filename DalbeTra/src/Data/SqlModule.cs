/*
 * SqlModule holds a module's definition and its ANSI_NULLS and QUOTED_IDENTIFIER settings. It
 * turns the module's CREATE statement into an ALTER script, optionally topped with a generated
 * autocomment block. Any earlier autocomment block is removed from the definition before the new
 * one is written. GetCreateStatement produces a stub procedure script for an object that does not
 * exist yet.
 */
using Microsoft.Data.SqlClient;
using DalbeTra.Model;
using DalbeTra.Ssms;
using DalbeTra.Utilities;
using System;
using System.Linq;
using System.Text;

namespace DalbeTra.Data
{
    public class SqlModule : Data.Module
    {
        /// <summary>
        /// Contains the full definition, including options, of the module.
        /// Null if the definition is encrypted.
        /// </summary>
        public string Definition { get; set; }
        public bool UsesQuotedIdentifiers { get; set; }
        public bool UsesAnsiNull { get; set; }

        /// <summary>
        /// A null Definition is what marks the module as encrypted. No ALTER script can be produced
        /// from it.
        /// </summary>
        public bool IsEncrypted => Definition == null;

        public SqlModule(Identifier identifier) : base(identifier)
        {
        }

        public override string ScriptAsAlter()
        {
            return ScriptAsAlter(null);
        }

        public string ScriptAsAlter(AutoComment autoComment)
        {
            if (IsEncrypted)
                return $"-- {Identifier.QuotedName} is encrypted.";

            var result = new StringBuilder();
            // Looks for the first CREATE in the text returned by
            // SqlUtils.SafeCommentsAndStringsSql. The index is then applied to the unmodified
            // Definition.
            var createStatementIndex = SqlUtils.SafeCommentsAndStringsSql(Definition).IndexOf("CREATE", StringComparison.OrdinalIgnoreCase);

            result.AppendLine($"SET ANSI_NULLS {(UsesAnsiNull ? "ON" : "OFF")};");
            result.AppendLine($"SET QUOTED_IDENTIFIER {(UsesQuotedIdentifiers ? "ON" : "OFF")};");
            result.AppendLine("GO");

            if (autoComment != null)
            {
                // Remove any legacy autocomments
                if (Definition.Substring(0, createStatementIndex).TrimStart().Contains("/* <AUTOCOMMENT>"))
                    Definition = StripLegacyAutocommentFromDefinition(Definition);

                result.AppendLine("/* <AUTOCOMMENT>");
                result.AppendLine(" *");
                result.AppendLine($" * THESE COMMENTS WERE AUTOMATICALLY GENERATED ON {autoComment.InsertDatetime:yyyy-MM-dd HH:mm:ss}");
                result.AppendLine(" * ALL MODIFICATIONS WITHIN THE AUTOCOMMENT TAG WILL BE LOST UPON REGENERATION");
                result.AppendLine(" *");
                var lastWasEmpty = false;
                foreach (var line in autoComment.Comment.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
                {
                    // A line beginning with a space counts as indented. A blank " * " line is
                    // added wherever indented lines are followed by an unindented one. Example:
                    // "A", " x", "B" becomes " * A", " *  x", " * ", " * B".
                    bool curIsEmpty = line.Length > 0 && line[0] == ' ';
                    if (lastWasEmpty && !curIsEmpty)
                        result.AppendLine(" * ");

                    result.AppendLine($" * {line}");
                    lastWasEmpty = curIsEmpty;
                }

                if(autoComment.VersionHistory.Count > 0)
                    result.AppendLine(" * Latest changes:");
                
                // Each tuple holds the user and the change time. The K specifier prints the time's
                // offset.
                foreach (var (changeUser, changeDatetime) in autoComment.VersionHistory)
                    result.AppendLine($" *  {changeDatetime:yyyy-MM-dd HH:mm:ss K} {changeUser}");

                result.AppendLine(" * ");
                result.AppendLine(" * </AUTOCOMMENT>");
                result.AppendLine(" */");
                result.AppendLine("GO");
            }

            // recalculate the createStatementIndex
            createStatementIndex = SqlUtils.SafeCommentsAndStringsSql(Definition).IndexOf("CREATE", StringComparison.OrdinalIgnoreCase);

            // Any text before CREATE is kept, and CREATE is replaced by ALTER; the +6 skips the
            // six letters of the keyword. Definition must contain CREATE, or Substring receives -1
            // and throws.
            result.Append(Definition.Substring(0, createStatementIndex).TrimStart());
            result.Append("ALTER ");
            result.Append(Definition.Substring(createStatementIndex + 6).Trim());

            return result.ToString();
        }

        public static string GetCreateStatement(Identifier identifier, bool supportsCreateOrAlter)
        {
            var quotedObjectName = identifier.QuotedName;

            // CREATE OR ALTER is used only when the server supports it; otherwise a plain CREATE
            // is written.
            var operation = supportsCreateOrAlter ? "CREATE OR ALTER" : "CREATE";
            return
                $@"-- Object {quotedObjectName} does not exist in database, generating stub.
GO
SET ANSI_NULLS ON;
SET QUOTED_IDENTIFIER ON;
GO
{operation} PROCEDURE {quotedObjectName}
AS
BEGIN
	SET NOCOUNT, XACT_ABORT ON;

END;";
        }

        static string StripLegacyAutocommentFromDefinition(string definition)
        {
            var tagStartIndex = definition.IndexOf("/* <AUTOCOMMENT>", StringComparison.Ordinal);
            var createStatementPart = definition.Substring(0, tagStartIndex);
            var tagEndIndex = definition.IndexOf("*/", tagStartIndex, StringComparison.Ordinal);
            var afterTagPart = definition.Substring(tagEndIndex + 2);
            return (createStatementPart + afterTagPart).TrimStart();
        }
    }
}
