/*
 * A schema-qualified object name stored as a value type. It can parse bracket-quoted names of up
 * to four parts, quote names for output, round-trip through XML and compare names without regard
 * to case. Create parses the text and assigns the parts from the right, so the last part is always
 * the object name. TryExtractFromString finds the name under a cursor in SQL text and passes it to
 * Create.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Xml;

namespace DalbeTra.Model
{
    [DebuggerDisplay("Identifier, {" + nameof(QuotedName) + "}")]
    public struct Identifier
    {
        /// <summary>
        /// Null or empty means the schema was not given; SchemaName then reports dbo.
        /// </summary>
        readonly string schemaName;

        public Identifier(string schemaName, string objectName)
        {
            this.schemaName = schemaName;
            ObjectName = objectName;
        }

        public string ObjectName { get; }

        /// <summary>
        /// Explicit schema or dbo by default
        /// </summary>
        public string SchemaName => HasExplicitSchema ? schemaName : "dbo";

        public bool HasExplicitSchema => !String.IsNullOrEmpty(schemaName);

        public string QuotedName => QuoteName(SchemaName) + "." + QuoteName(ObjectName);
        public string Name => SchemaName + "." + ObjectName;

        /// <summary>
        /// A name made only of ASCII letters and underscores is returned unchanged. Any other
        /// character, digits included, causes the name to be bracketed with each ] doubled.
        /// Examples: "Orders" stays "Orders", "Table1" becomes "[Table1]", "a]b" becomes "[a]]b]".
        /// Null and empty are returned as they are.
        /// </summary>
        public static string QuoteName(string name)
        {
            bool DoesNotNeedQuotes(char c)
                => 'A' <= c && c <= 'Z' || 'a' <= c && c <= 'z' || c == '_';

            string QuoteIfNeeded(string input)
            {
                if (String.IsNullOrEmpty(input)) return input;
                if (input.All(DoesNotNeedQuotes)) return input;
                return "[" + input.Replace("]", "]]") + "]";
            }

            return QuoteIfNeeded(name);
        }

        public static bool TryExtractFromString(string sql, int index, out Identifier identifier)
        {
            // The added space ensures that a name at the very end of the text is still closed and
            // checked.
            sql += " ";
            identifier = default;
            var nameStartIndex = 0;
            var inName = false;
            var inQuoteName = false;
            // A name starts at a letter or '[' and continues through letters, digits, '.', '_' and
            // bracketed parts. At the first other character it is parsed if index lies between its
            // start and that character. Example: in "EXEC dbo.Foo 1" with index 7, the name spans
            // 5..12 and yields dbo.Foo.
            for (int i = 0; i < sql.Length; i++)
            {
                var cc = sql[i];

                if (inQuoteName)
                {
                    if (cc == ']')
                        inQuoteName = false;

                    continue;
                }

                if (inName)
                {
                    if (cc == '[')
                    {
                        inQuoteName = true;
                        continue;
                    }

                    if (char.IsLetterOrDigit(cc) || cc == '.' || cc == '_')
                        continue;

                    if (nameStartIndex <= index && index <= i)
                    {
                        try
                        {
                            identifier = Identifier.Create(sql.Substring(nameStartIndex, i - nameStartIndex));
                            return true;
                        }
                        catch
                        {
                            // A parse error is reported as "not found" instead of being thrown to
                            // the caller.
                            return false;
                        }
                    }

                    inName = false;
                    continue;
                }

                if (char.IsLetter(cc))
                {
                    inName = true;
                    nameStartIndex = i;
                }
                else if (cc == '[')
                {
                    inName = true;
                    inQuoteName = true;
                    nameStartIndex = i;
                }

            }

            return false;
        }

        /// <summary>
        /// Takes one dotted part off the front of input, returns it and leaves input holding the
        /// text after the dot. It returns null once input is empty. Example: "[a]]b].c" returns
        /// "a]b" and leaves "c"; "dbo.Foo" returns "dbo" and leaves "Foo".
        /// </summary>
        static string ParseToNextPart(ref string input)
        {
            if (input.Length == 0)
                return null;

            string result = String.Empty;

            int index;
            if (input[0] == '[')
            {
                for (index = 1; index < input.Length; ++index)
                {
                    if (input[index] == ']')
                    {
                        // Make sure that this is not an escaped "]]"
                        if (input.Length > index + 1 && input[index + 1] == ']')
                            ++index;
                        else
                            break;
                    }
                    result += input[index];
                }

                // If there is a "]" then we found the end of the name part, but it is not unless there is a "."
                // or there is nothing past the end of this part.
                if (result.Length == 0)
                    throw new Exception("Parser error, invalid name");

                ++index;
                // When the loop ran off the end without finding a closing bracket, index is past
                // the end after the increment.
                if (index > input.Length)
                    throw new Exception("Expected a single ]-character, found end of line");
                if (index == input.Length)
                {
                    input = string.Empty;
                    return result;
                }
                // After a closing bracket, only a dot or the end of the text is allowed.
                if (input[index] != '.')
                    throw new Exception("Expected '.', found " + input[index]);
            }
            else
            {
                int dotIndex = input.IndexOf('.');
                if (dotIndex == -1)
                {
                    result = input;
                    input = String.Empty;
                    return result;
                }
                result = input.Substring(0, dotIndex);
                index = dotIndex;
            }

            input = input.Substring(index + 1);
            return result;
        }

        /// <summary>
        /// Fills the parts from left to right, and any unused trailing parts stay null. Text left
        /// after numberOfParts parts, such as a five-part name, throws.
        /// </summary>
        public static string[] Parse(string input, int numberOfParts)
        {
            input = input.Trim();
            var result = new string[numberOfParts];
            for (int i = 0; i < numberOfParts; i++)
                result[i] = ParseToNextPart(ref input);

            if (input.Length != 0)
                throw new Exception($"Text remains even though four-part named finished parsing. Text: " + input);

            return result;
        }

        public static Identifier Create(string fullname)
            => Create(fullname, out _, out _);

        /// <summary>
        /// Works back from the last part that is not null. Example: "a.b" parses to [a, b, null,
        /// null], giving object b and schema a, with the database and server null; "srv.db.s.o"
        /// fills all four.
        /// </summary>
        public static Identifier Create(string fullname, out string databaseName, out string serverName)
        {
            var parts = Identifier.Parse(fullname, 4);
            var i = 3;
            while (parts[i] == null)
                i--;
            var objectName = i >= 0 ? parts[i--] : null;
            var schemaName = i >= 0 ? parts[i--] : null;
            var result = new Identifier(schemaName, objectName);
            databaseName = i >= 0 ? parts[i--] : null;
            serverName = i >= 0 ? parts[i] : null;

            return result;
        }

        /// <summary>
        /// A null node gives null. A missing attribute leaves its part null, so SchemaName falls
        /// back to dbo.
        /// </summary>
        public static Identifier? Deserialize(XmlNode node)
        {
            if (node == null) return null;
            if (node.Attributes == null) return new Identifier(null, null);
            var objectName = node.Attributes["ObjectName"];
            return new Identifier(node.Attributes["SchemaName"]?.Value, objectName != null ? objectName.Value : null);
        }

        public XmlElement Serialize(XmlDocument doc)
        {
            var result = doc.CreateElement("Identifier");
            result.SetAttribute("ObjectName", ObjectName);
            // The raw schema field is written rather than SchemaName, so an implied dbo is saved
            // as no schema instead of "dbo".
            result.SetAttribute("SchemaName", schemaName);
            return result;
        }

        /// <summary>
        /// Compares the effective schema, so an implied dbo equals an explicit "DBO". Both parts
        /// are compared ordinally and without regard to case.
        /// </summary>
        public bool Equals(Identifier ident)
        {
            // if the schema name differs, it's always false
            if (String.Compare(ident.SchemaName, SchemaName, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            // if the object name differs, it's always false
            if (String.Compare(ident.ObjectName, ObjectName, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            return true;
        }

        public override string ToString() => QuotedName;

        #region

        public override bool Equals(object obj)
        {
            if (!(obj is Identifier))
                return false;

            return Equals((Identifier)obj);
        }

        /// <summary>
        /// Hashes only the object name, without regard to case. This agrees with Equals, because
        /// equal identifiers always have equal object names.
        /// </summary>
        public override int GetHashCode()
            => StringComparer.OrdinalIgnoreCase.GetHashCode(ObjectName);
        #endregion
    }
}
