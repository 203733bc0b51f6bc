using System;
using System.Linq;

namespace com.daldator.eqall.core.Utilities
{
    public static class Tools
    {
        private const string NumberSeparators = " -()";

        /// <summary>
        /// Seconds from 1970-01-01 (of the given kind) to the given time.
        /// </summary>
        public static long ToEpoch(DateTime time, DateTimeKind kind)
        {
            return (long)(time - new DateTime(1970, 1, 1, 0, 0, 0, kind)).TotalSeconds;
        }

        /// <summary>
        /// Splits "[sip:]user[@host[:port]]" into its parts. Host is empty and port 0 when they
        /// are not given. False when there is no user part.
        /// </summary>
        public static bool ParseSipAddress(string address, out string user, out string host, out int port)
        {
            user = string.Empty;
            host = string.Empty;
            port = 0;
            if (string.IsNullOrWhiteSpace(address))
                return false;

            string rest = StripScheme(address.Trim());
            int at = rest.IndexOf('@');
            if (at < 0)
            {
                user = rest;
                return user.Length > 0;
            }
            user = rest.Substring(0, at);
            host = rest.Substring(at + 1);
            int colon = host.IndexOf(':');
            if (colon >= 0)
            {
                int.TryParse(host.Substring(colon + 1), out port);
                host = host.Substring(0, colon);
            }
            return user.Length > 0;
        }

        /// <summary>
        /// The user part of a user name or SIP address, without the "sip:" scheme and the host,
        /// and without the characters in <paramref name="removeChars"/> (by default the
        /// separators of a written phone number).
        /// </summary>
        public static string TrimUsername(string username, string removeChars = NumberSeparators)
        {
            if (string.IsNullOrEmpty(username))
                return username;
            string user = StripScheme(username.Trim());
            int at = user.IndexOf('@');
            if (at >= 0)
                user = user.Substring(0, at);
            return new string(user.Where(c => removeChars.IndexOf(c) < 0).ToArray());
        }

        private static string StripScheme(string address)
        {
            foreach (string scheme in new[] { "sip:", "sips:" })
            {
                if (address.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                    return address.Substring(scheme.Length);
            }
            return address;
        }
    }
}
