using System;
using System.Text;

namespace DalbeTra.Utilities
{
    internal static class StringUtils
    {
        public static string ConvertLineBreaks(string script)
        {
            var sb = new StringBuilder(script);
            sb.Replace("\r\n", "\n");
            sb.Replace("\r", "\n");
            sb.Replace("\n", Environment.NewLine);

            return sb.ToString().Trim();
        }
    }
}
