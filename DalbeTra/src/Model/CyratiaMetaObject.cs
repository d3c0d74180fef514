/*
 * Recognises a metadata entry named in an unclosed autocomment header at the cursor. The nearest
 * earlier line containing "is called from the following" gives the entry type through typeLookup.
 * The cursor's line gives the id, written in its last pair of parentheses as an integer or a GUID.
 * The result is CyratiaMetaObject's two strings, filled only when both are found.
 */
using System;
using System.Collections.Generic;

namespace DalbeTra.Model
{
    public class CyratiaMetaObject
    {
        public string Id { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// Maps lower-case headings, in singular and plural form, to type names. Matching is
        /// case-sensitive and requires a colon right after the key.
        /// </summary>
        static Dictionary<string, string> typeLookup = new Dictionary<string, string>()
        {
            { "menu items", "MenuItem"},
            { "menu item", "MenuItem"},
            { "menu groups", "MenuGroup"},
            { "menu group", "MenuGroup"},
            { "field information", "FieldInfo"},
            { "parameters", "Parameter"},
            { "parameter", "Parameter"},
            { "jobs", "Job"},
            { "job", "Job"},
            { "links", "Link"},
            { "link", "Link"},
            { "plugins", "Plugin"},
            { "plugin", "Plugin"},
            { "menu dropdowns", "MenuDropdown"},
            { "menu dropdown", "MenuDropdown"},
            { "settings", "Setting"},
            { "setting", "Setting"},
            { "published web services", "PublishedWebService"},
            { "published web service", "PublishedWebService"},
            { "published web service methods", "PublishedWebServiceMethod"},
            { "published web service method", "PublishedWebServiceMethod"},
            { "published web service (legacy)", "PublishedWebServiceLegacy"},
            { "published web services (legacy)", "PublishedWebServiceLegacy"},
            { "event listeners", "EventListener"},
            { "event listener", "EventListener"},
            { "service bus listeners", "ServiceBusListener"},
            { "service bus listener", "ServiceBusListener"},
            { "field validations", "FieldValidation"},
            { "field validation", "FieldValidation"},
            { "path pattern", "PathPattern"},
            { "path patterns", "PathPattern"},
            { "snippets", "Snippet"},
            { "snippet", "Snippet"},
            { "guides", "Guide"},
            { "guide", "Guide"},
        };

        public static bool TryExtractFromAutoCommentString(string autoCommentText, int cursorIndex, out CyratiaMetaObject metaObject)
        {
            // Returns the line containing index, without its line break. Example: in "ab\ncd\nef"
            // with index 4, the newlines at 2 and 5 bound the line, giving "cd".
            string GetLineOfIndex(int index)
            {
                // input: if foo=bar \r\nthen
                var start = autoCommentText.LastIndexOf("\n", index, StringComparison.Ordinal);
                var end = autoCommentText.IndexOf("\n", index, StringComparison.Ordinal);

                start = start < 0 ? 0 : start;
                end = end < 0 ? autoCommentText.Length : end;

                return autoCommentText.Substring(start + 1, end - start - 1)
                    .TrimEnd('\n').TrimEnd('\r');
            }

            metaObject = null;

            // Check if we're within a well-formed cyratia AUTOCOMMENT
            if (autoCommentText.IndexOf("<AUTOCOMMENT>", StringComparison.Ordinal) < 0 ||
                autoCommentText.IndexOf("</AUTOCOMMENT>", StringComparison.Ordinal) >= 0)
                return false;


            var currentLine = GetLineOfIndex(cursorIndex);
            var foundIndex = autoCommentText.LastIndexOf("is called from the following", cursorIndex, StringComparison.Ordinal);
            if (foundIndex < 0)
                return false;

            var foundLine = GetLineOfIndex(foundIndex);

            string type = null;
            // The colon after each key prevents prefix clashes: "published web service:" does not
            // occur inside "published web service methods:". The first match found wins.
            foreach (var keyValuePair in typeLookup)
                if (foundLine.Contains(keyValuePair.Key + ":"))
                {
                    type = keyValuePair.Value;
                    break;
                }

            if (type == null)
                return false;


            // non greedy match
            var openParNdx = currentLine.LastIndexOf("(", StringComparison.Ordinal);
            var closeParNdx = currentLine.LastIndexOf(")", StringComparison.Ordinal);

            if (openParNdx < 0 || closeParNdx < 0)
                return false;
            

            string id = null;
            var idString = currentLine.Substring(openParNdx + 1, closeParNdx - openParNdx - 1);

            // The id is normalised. int.TryParse accepts leading zeros, so "042" becomes "42", and
            // a GUID is rewritten in its lower-case hyphenated form.
            if (int.TryParse(idString, out var idFromInt))
                id = idFromInt.ToString();
            else if (Guid.TryParse(idString, out var guid))
                id = guid.ToString();
            else
                return false;

            metaObject = new CyratiaMetaObject()
            {
                Id = id, Type = type,
            };

            return true;
        }
    }
}
