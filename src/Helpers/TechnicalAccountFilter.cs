using System;
using System.Net;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Tells real user logons apart from the operating system's own accounts and from events
    /// whose source address is the machine itself or a placeholder.
    /// </summary>
    internal static class TechnicalAccountFilter
    {
        /// <summary>
        /// True for accounts that are not a person:
        /// <list type="bullet">
        /// <item>machine accounts (name ending in "$");</item>
        /// <item>SYSTEM, LOCAL SERVICE, NETWORK SERVICE and ANONYMOUS LOGON;</item>
        /// <item>desktop window manager and font driver sessions: DWM-n and UMFD-n, or any user
        /// in the "Window Manager" or "Font Driver Host" domains;</item>
        /// <item>well-known SIDs S-1-5-18, S-1-5-19, S-1-5-20, S-1-5-7, and anything under
        /// S-1-5-90- (window manager) or S-1-5-96- (font driver host);</item>
        /// <item>an empty or "-" user name when the caller passes a SID value (Security events,
        /// where a missing name is the null session). A caller that passes a null SID reads a
        /// source without SIDs, such as the RDP 1149 event, which leaves user and domain empty
        /// when NLA is off; there an empty name is not judged here, so the caller's own
        /// empty-user handling applies.</item>
        /// </list>
        /// </summary>
        public static bool IsTechnicalAccount(string user, string domain, string sid)
        {
            string u = Clean(user);
            string d = Clean(domain);
            string s = Clean(sid);

            if (s.Length > 0 && IsWellKnownServiceSid(s))
            {
                return true;
            }

            if (u.Length == 0)
            {
                return sid != null;
            }

            // A name may arrive as DOMAIN\user; only the account part is judged.
            int separator = u.LastIndexOf('\\');
            if (separator >= 0)
            {
                if (d.Length == 0) d = u.Substring(0, separator);
                u = u.Substring(separator + 1);
                if (u.Length == 0) return sid != null;
            }

            if (u.EndsWith("$", StringComparison.Ordinal))
            {
                return true;
            }

            if (u.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase)
                || u.Equals("LOCAL SERVICE", StringComparison.OrdinalIgnoreCase)
                || u.Equals("NETWORK SERVICE", StringComparison.OrdinalIgnoreCase)
                || u.Equals("ANONYMOUS LOGON", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (HasNumberedPrefix(u, "DWM-") || HasNumberedPrefix(u, "UMFD-"))
            {
                return true;
            }

            return d.Equals("Window Manager", StringComparison.OrdinalIgnoreCase)
                || d.Equals("Font Driver Host", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the address does not name another machine: empty or whitespace, the "-"
        /// placeholder, "localhost", the unspecified addresses 0.0.0.0 and ::, ::1, any 127.x.x.x
        /// address, and the IPv4-mapped forms of these (::ffff:127.0.0.1). Callers drop such
        /// events, so a logon whose source IP is missing is dropped as well.
        /// </summary>
        public static bool IsLoopbackOrPlaceholderAddress(string ip)
        {
            string value = Clean(ip);
            if (value.Length == 0)
            {
                return true;
            }

            if (value.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Brackets ("[::1]") and a zone suffix ("::1%1") are tolerated.
            string candidate = value.Trim('[', ']');
            int zone = candidate.IndexOf('%');
            if (zone >= 0) candidate = candidate.Substring(0, zone);

            if (!IPAddress.TryParse(candidate, out IPAddress address))
            {
                // Not an address at all (e.g. a host name): it names some machine.
                return false;
            }

            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }

            return IPAddress.IsLoopback(address)
                || address.Equals(IPAddress.Any)
                || address.Equals(IPAddress.IPv6Any);
        }

        /// <summary>Trims, and turns null and the "-" placeholder into an empty string.</summary>
        private static string Clean(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string trimmed = value.Trim();
            return trimmed == "-" ? string.Empty : trimmed;
        }

        private static bool IsWellKnownServiceSid(string sid)
        {
            return sid.Equals("S-1-5-18", StringComparison.OrdinalIgnoreCase)
                || sid.Equals("S-1-5-19", StringComparison.OrdinalIgnoreCase)
                || sid.Equals("S-1-5-20", StringComparison.OrdinalIgnoreCase)
                || sid.Equals("S-1-5-7", StringComparison.OrdinalIgnoreCase)
                || sid.StartsWith("S-1-5-90-", StringComparison.OrdinalIgnoreCase)
                || sid.StartsWith("S-1-5-96-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Matches prefix followed by one or more digits only, e.g. "DWM-3".</summary>
        private static bool HasNumberedPrefix(string user, string prefix)
        {
            if (user.Length <= prefix.Length || !user.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            for (int i = prefix.Length; i < user.Length; i++)
            {
                if (!char.IsDigit(user[i])) return false;
            }

            return true;
        }
    }
}
