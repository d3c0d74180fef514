/*
 * Applies a normal-format diff to a text: a/d/c headers, '< ' removed lines, '---' separators and
 * '> ' added lines. Line endings on both sides become \n, unchanged lines are copied between
 * hunks, and every output line ends in \n. Null is returned when the diff points past the end of
 * either line array.
 */
using System;
using System.Text;

namespace DalbeTra.Utilities
{
    public static class Patcher
    {
        public static string Patch(string original, string diff)
        {
            // An empty or whitespace-only diff returns the original untouched, with its own line
            // endings.
            diff = diff.Trim().Replace("\r\n", "\n").Replace("\r", "\n");

            if (diff == string.Empty)
            {
                return original;
            }

            original = original.Replace("\r\n", "\n").Replace("\r", "\n");

            return Patch(original.Split('\n'), diff.Split('\n'));
        }

        private static string Patch(string[] s, string[] diff)
        {
            var res = new StringBuilder();
            int prevLine = 0;

            for (int i = 0; i < diff.Length; i++)
            {
                try
                {
                    // header
                    var head = diff[i];

                    // In a header such as 3,5c3,4, the letter splits a left range n1..n2 of
                    // 1-based original lines from a right range k1..k2 of new lines. A single
                    // number means a one-line range.
                    int k = head.IndexOfAny(new[] { 'a', 'd', 'c' });
                    var cmd = head[k];

                    var l1 = head.Substring(0, k);
                    int n = l1.IndexOf(',');
                    int n1 = n < 0 ? int.Parse(l1) : int.Parse(l1.Substring(0, n));
                    int n2 = n < 0 ? n1 : int.Parse(l1.Substring(n + 1));

                    var l2 = head.Substring(k + 1);
                    n = l2.IndexOf(',');
                    int k1 = n < 0 ? int.Parse(l2) : int.Parse(l2.Substring(0, n));
                    int k2 = n < 0 ? k1 : int.Parse(l2.Substring(n + 1));

                    int j = (cmd == 'a') ? n1 : n1 - 1;

                    while (prevLine < j)
                    {
                        res.Append(s[prevLine++] + "\n");
                    }

                    prevLine = n2;
                    if (cmd != 'a')
                    {
                        // assert s[j] == diff[i+1]
                        i += n2 - n1 + 1;
                    }

                    if (cmd == 'c')
                    {
                        i++; // skip ---
                    }

                    if (cmd != 'd')
                    {
                        for (int p = k1; p <= k2; p++)
                        {
                            // assert diff[i+1] starts with "> "
                            var str = diff[++i];
                            // Drops the two-character '> ' prefix. Math.Min keeps a line shorter
                            // than two characters from throwing.
                            res.Append(str.Substring(Math.Min(str.Length, 2)) + "\n");
                        }
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    return null;
                }
            }

            while (prevLine < s.Length)
            {
                res.Append(s[prevLine++] + "\n");
            }

            return res.ToString();
        }
    }
}
