/*
 * Text helpers for T-SQL built on one tokenizer. TokenizeSql scans the text once and records the
 * inclusive span of each comment and single-quoted string, plus double-quoted strings or bracketed
 * identifiers when asked. SafeCommentsAndStringsSql overwrites the inside of those spans with a
 * marker letter while keeping the length. SeparateBatchesAsEnumerable can then search the masked
 * copy for GO and cut the original at the same positions, and StripComments deletes the comment
 * spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalbeTra.Utilities
{
    public static class SqlUtils
    {
        #region Helper classes

        /// <summary>
        /// One span found by TokenizeSql. EndPos is inclusive and stays null until the closing
        /// delimiter is seen, so Length must not be read before then.
        /// </summary>
        private class SqlToken
        {
            public SqlToken(SqlTokenType tokenType, int startPos)
            {
                TokenType = tokenType;
                StartPos = startPos;
            }

            public int? EndPos { get; set; }

            public int Length => EndPos.Value - StartPos + 1;

            public int StartPos { get; }

            public SqlTokenType TokenType { get; }
        }

        private enum SqlTokenType
        {
            Normal,
            MultiLineComment,
            SingleLineComment,
            SingleQuotedString,
            DoubleQuotedString,
            BracketedIdentifier,
        }

        #endregion Helper classes

        /// <summary>
        /// Only space, tab, \n and \r count; other Unicode whitespace does not.
        /// </summary>
        public static bool IsWhiteSpace(char c)
        {
            switch (c)
            {
                case ' ':
                case '\t':
                case '\n':
                case '\r':
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the line containing position n, without its line break characters. For
        /// ab\nGO\ncd with n = 3, it scans back to the \n at 2 and forward to the \n at 5, giving
        /// GO. n may equal s.Length.
        /// </summary>
        public static string LineAtOrdinal(string s, int n)
        {
            var start = n - 1;

            while (start >= 0 && s[start] != '\n' && s[start] != '\r')
            {
                start--;
            }

            start++;
            var end = n;

            while (end < s.Length && s[end] != '\n' && s[end] != '\r')
            {
                end++;
            }

            return s.Substring(start, end - start);
        }

        /// <summary>
        /// Doubles every ']' and wraps the name in brackets, so a]b becomes [a]]b].
        /// </summary>
        public static string QuoteName(string name)
        {
            return '[' + name.Replace("]", "]]") + ']';
        }

        public static string SafeCommentsAndStringsSql(string str)
        {
            return SafeCommentsAndStringsSql(str, false, false);
        }

        public static string SafeCommentsAndStringsSql(string str, bool useBrackets, bool useDoubleQuotes)
        {
            var chars = str.ToCharArray();
            var tokens = TokenizeSql(str, useBrackets, useDoubleQuotes);

            foreach (var token in tokens)
            {
                char tokenChar = (char)0;
                int start = token.StartPos + 1;
                int end = token.EndPos.Value - 1;

                switch (token.TokenType)
                {
                    case SqlTokenType.BracketedIdentifier: tokenChar = 'I'; break;
                    case SqlTokenType.DoubleQuotedString: tokenChar = 'Q'; break;
                    case SqlTokenType.MultiLineComment: tokenChar = 'C'; start++; end--; break;
                    case SqlTokenType.SingleLineComment: tokenChar = 'C'; start++; end++; break;
                    case SqlTokenType.SingleQuotedString: tokenChar = 'S'; break;
                }

                for (int i = start; i <= end; i++)
                {
                    chars[i] = tokenChar;
                }
            }

            return new string(chars);
        }

        public static string[] SeparateBatches(string sqlstr)
        {
            return SeparateBatchesAsEnumerable(sqlstr).ToArray();
        }

        /// <summary>
        /// The body is an iterator, so the length check and all scanning run only when the result
        /// is enumerated.
        /// </summary>
        public static IEnumerable<string> SeparateBatchesAsEnumerable(string sqlstr)
        {
            // Brackets and double quotes are masked as well. Upper-casing lets a lower-case go
            // match, and the length check keeps masked positions valid for the original text.
            var ncsql = SafeCommentsAndStringsSql(sqlstr, true, true).ToUpper();

            if (ncsql.Length != sqlstr.Length)
            {
                throw new Exception("Failed to separate batches! SafeCommentsAndStringsSql returned an invalid result.");
            }

            int startpos = ncsql.IndexOf("GO");
            int spos;

            if (startpos < 0)
            {
                yield return sqlstr;  // No 'GO' found.  Return the string as the only batch.
                yield break;
            }
            else
            {
                spos = 0;
            }

            while (startpos >= 0)
            {
                // A GO counts only when its whole trimmed line is GO, so SELECT 1 GO, GO 5 and
                // GOTO do not split. For A\nGO\nB the batches are A\n and \nB, and the GO itself
                // is dropped.
                if (LineAtOrdinal(ncsql, startpos).Trim() == "GO")
                {
                    // Found a GO on a separate line (no comments between the beginning of the line and the GO).
                    yield return sqlstr.Substring(spos, startpos - spos);
                    // The next batch starts right after GO, so it begins with that line's break.
                    // Consecutive GO lines produce batches holding only whitespace.
                    spos = startpos + 2;  // length of "GO"
                }

                startpos = ncsql.IndexOf("GO", startpos + 1);
            }

            if (sqlstr.Length - spos > 0)
            {
                yield return sqlstr.Substring(spos, sqlstr.Length - spos);  // Remainder of the contents
            }
        }

        public static string StripComments(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            var sb = new System.Text.StringBuilder(str);
            List<SqlToken> tokens = TokenizeSql(str, false, false);

            for (int i = tokens.Count - 1; i >= 0; i--)
            {
                SqlToken tok = tokens[i];

                if (tok.TokenType == SqlTokenType.SingleLineComment || tok.TokenType == SqlTokenType.MultiLineComment)
                {
                    sb.Remove(tok.StartPos, tok.Length);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only a name starting with [ is changed: the first and last characters are dropped and ]]
        /// collapses to ]. For example, [a]]b] becomes a]b, and null passes through.
        /// </summary>
        public static string UnQuoteName(string name)
        {
            if (name == null)
            {
                return null;
            }

            if (name.StartsWith("["))
            {
                return name.Substring(1, name.Length - 2).Replace("]]", "]");
            }

            return name;
        }

        /// <summary>
        /// Only literals starting with a single quote are changed. The outer quotes are dropped, ''
        /// becomes ', and backslash sequences become their characters; a doubled backslash stands for
        /// one backslash and starts no sequence. Other values and null pass through.
        /// </summary>
        public static string UnescapeLiteral(string literal)
        {
            if (literal == null)
            {
                return null;
            }

            if (literal.Length > 0 && literal[0] == '\'')
            {
                literal = literal.Substring(1, literal.Length - 2);
                literal = literal.Replace("''", "'");
                literal = literal.Replace("\\\\", "\0");
                literal = literal.Replace("\\\"", "\"");
                literal = literal.Replace("\\n", "\n");
                literal = literal.Replace("\\r", "\r");
                literal = literal.Replace("\\t", "\t");
                literal = literal.Replace("\\a", "\a");
                literal = literal.Replace("\\b", "\b");
                literal = literal.Replace("\\f", "\f");
                literal = literal.Replace("\\v", "\v");
                literal = literal.Replace("\0", "\\");
            }

            return literal;
        }

        private static List<SqlToken> TokenizeSql(string str, bool tokenizeBrackets, bool tokenizeDoubleQuotes)
        {
            var tokentype = SqlTokenType.Normal;
            int lvl = 0;
            var tokens = new List<SqlToken>();

            for (int i = 0; i < str.Length; i++)
            {
                char ch = str[i];
                char nextch = (i < str.Length - 1) ? str[i + 1] : (char)0;

                switch (ch)
                {
                    case '/':
                        if (nextch == '*' && (tokentype == SqlTokenType.Normal || tokentype == SqlTokenType.MultiLineComment))
                        {
                            lvl++;

                            if (lvl == 1)
                            {
                                tokentype = SqlTokenType.MultiLineComment;
                                tokens.Add(new SqlToken(SqlTokenType.MultiLineComment, i));
                            }

                            i++;
                        }

                        break;
                    case '*':
                        if (nextch == '/' && tokentype == SqlTokenType.MultiLineComment)
                        {
                            lvl--;

                            if (lvl == 0)
                            {
                                tokentype = SqlTokenType.Normal;
                                tokens[tokens.Count - 1].EndPos = i + 1;
                            }

                            i++;
                        }

                        break;
                    case '-':
                        if (nextch == '-' && tokentype == SqlTokenType.Normal)
                        {
                            tokentype = SqlTokenType.SingleLineComment;
                            tokens.Add(new SqlToken(SqlTokenType.SingleLineComment, i));
                            i++;
                        }

                        break;
                    case '\n':
                    case '\r':
                        if (tokentype == SqlTokenType.SingleLineComment)
                        {
                            tokentype = SqlTokenType.Normal;
                            // The span ends on the character before the break, leaving the \n, or
                            // the \r of a \r\n pair, outside it.
                            tokens[tokens.Count - 1].EndPos = i - 1;
                        }

                        break;
                    case '\'':
                        if (tokentype == SqlTokenType.Normal)
                        {
                            tokentype = SqlTokenType.SingleQuotedString;
                            tokens.Add(new SqlToken(SqlTokenType.SingleQuotedString, i));
                        }
                        else if (tokentype == SqlTokenType.SingleQuotedString)
                        {
                            // A doubled quote is an escaped quote: both characters are skipped and
                            // the string stays open. The same rule applies to "" and ]] below.
                            if (nextch == '\'')
                            {
                                i++;
                            }
                            else
                            {
                                tokentype = SqlTokenType.Normal;
                                tokens[tokens.Count - 1].EndPos = i;
                            }
                        }

                        break;
                    case '"':
                        if (!tokenizeDoubleQuotes)
                        {
                            break;
                        }

                        if (tokentype == SqlTokenType.Normal)
                        {
                            tokentype = SqlTokenType.DoubleQuotedString;
                            tokens.Add(new SqlToken(SqlTokenType.DoubleQuotedString, i));
                        }
                        else if (tokentype == SqlTokenType.DoubleQuotedString)
                        {
                            if (nextch == '"')
                            {
                                i++;
                            }
                            else
                            {
                                tokentype = SqlTokenType.Normal;
                                tokens[tokens.Count - 1].EndPos = i;
                            }
                        }

                        break;
                    case '[':
                        // With brackets off, [ is plain text, so a quote inside a bracketed name
                        // starts a string.
                        if (!tokenizeBrackets)
                        {
                            break;
                        }

                        if (tokentype == SqlTokenType.Normal)
                        {
                            tokentype = SqlTokenType.BracketedIdentifier;
                            tokens.Add(new SqlToken(SqlTokenType.BracketedIdentifier, i));
                        }

                        break;
                    case ']':
                        if (tokenizeBrackets && tokentype == SqlTokenType.BracketedIdentifier)
                        {
                            if (nextch == ']')
                            {
                                i++;
                            }
                            else
                            {
                                tokentype = SqlTokenType.Normal;
                                tokens[tokens.Count - 1].EndPos = i;
                            }
                        }

                        break;
                }
            }

            // Only the last token can still be open, because a new token starts only after the
            // previous one has closed.
            if (tokens.Count > 0)
            {
                if (!tokens[tokens.Count - 1].EndPos.HasValue)
                {
                    // Occurs when there is no terminal/matching token for a token whose length overextends to the end of text.
                    tokens[tokens.Count - 1].EndPos = str.Length - 1;
                }
            }

            return tokens;
        }
    }
}
