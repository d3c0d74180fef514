/*
 * Decodes URL-safe Base64 by mapping '-' and '_' back to '+' and '/' and padding with '=' to a
 * multiple of four.
 */
using System;
using System.Text;

namespace DalbeTra.Utilities
{
    public static class Base64
    {
        public static byte[] DecodeFromUrlSafeBase64(string encoded)
        {
            var builder = new StringBuilder(encoded);
            builder = builder.Replace('-', '+');
            builder = builder.Replace('_', '/');

            // For example, 10 characters gain two '='. A length of 4k+1 gets three and is still
            // rejected by Convert.FromBase64String.
            while (builder.Length % 4 != 0)
            {
                builder.Append("=");
            }

            return Convert.FromBase64String(builder.ToString());
        }
    }
}
