/*
 * Two string helpers: a blank test that accepts null, and removal of a leading sip: scheme.
 */
using System;

namespace com.daldator.eqall.core.Extensions
{
    public static class StringExtensions
    {
        public static bool NotBlank(this string s)
        {
            return !string.IsNullOrWhiteSpace(s);
        }

        /// <summary>
        /// The text without a leading "sip:" scheme.
        /// </summary>
        public static string TrimSipPrefix(this string s)
        {
            // Null comes back unchanged. The match ignores case, so "SIP:100" gives "100", and
            // only one prefix is removed, so "sip:sip:1" gives "sip:1".
            if (s != null && s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                return s.Substring(4);
            return s;
        }
    }
}
