/*
 * Builds a list of RDP sessions from Windows event logs by merging several sources in a fixed
 * order. Security 4624 records of type 10 or 12 become sessions, while type-3 records are
 * buffered. Each enrichment pass then changes the shared session list: 1149 events from
 * RemoteConnectionManager add authentication times or new sessions; the buffered type-3 logons
 * fill missing client IPs and computer names; Security logoff, reconnect, disconnect and failure
 * events update state through a logon-id index; LocalSessionManager events add session ids and
 * disconnect or reconnect data. Two process-wide caches memoise the name and GUID checks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using WinLogAudit.Models;

namespace WinLogAudit.Helpers
{
    internal static class GetRDPSessions
    {
        private const int LogonTypeRemoteInteractive = 10;
        private const int LogonTypeCachedRemoteInteractive = 12;
        private const int LogonTypeNetwork = 3;

        // Small helpers reused across thousands of events; cached to avoid
        // re-running the same char-scan + IPAddress.TryParse on every iteration
        // of the O(events × sessions) matching loops below.
        private static readonly ConcurrentDictionary<string, bool> PlausibleNameCache = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, bool> MeaningfulGuidCache = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds the fields of a failed logon of type 10 or 12 that ApplySecurityEvents later
        /// matches to sessions by user, IP and time.
        /// </summary>
        private class FailedLogonInfo
        {
            public string Username { get; set; }
            public string IpAddress { get; set; }
            public DateTime? Time { get; set; }
        }

        /// <summary>
        /// Holds type-3 fields buffered during the 4624 scan for ApplyType3Enrichment. Workstation
        /// is stored raw, so placeholders are screened later through IsEmpty and
        /// IsPlausibleClientName.
        /// </summary>
        private class NetworkLogonInfo
        {
            public string Username { get; set; }
            public string Domain { get; set; }
            public string IpAddress { get; set; }
            public string Workstation { get; set; }
            public string LogonGuid { get; set; }
            public DateTime? Time { get; set; }
        }

        /// <summary>
        /// One pass over 4624 records creates the sessions and buffers type-3 logons. The four
        /// enrichment passes then run in a set order, each building on fields the earlier ones
        /// filled. aoErro receives both read errors and diagnostic messages.
        /// </summary>
        public static List<RDPSession> GetSessions(DateTime filterDateBegin, DateTime filterDateEnd, Action<string> aoErro = null)
        {
            List<RDPSession> sessions = new List<RDPSession>();
            // Only ApplySecurityEvents uses this index, to reach sessions from logoff, reconnect
            // and disconnect events. Keys compare case-insensitively. If a later 4624 has the same
            // TargetLogonId, it replaces the index entry, but both sessions stay in the list.
            Dictionary<string, RDPSession> byLogonId = new Dictionary<string, RDPSession>(StringComparer.OrdinalIgnoreCase);

            // Pre-parsed type-3 logons used to attach a client IP to type-10 sessions,
            // which Windows does not fill the source IP on.
            List<NetworkLogonInfo> networkLogons = new List<NetworkLogonInfo>();

            EventLogReaderHelper.ForEachCachedEvent("Security", new[] { 4624 }, filterDateBegin, filterDateEnd, record =>
            {
                int? logonType = EventLogReaderHelper.ParseInt(EventLogReaderHelper.GetEventDataValue(record, "LogonType"));

                // Type-3 records never become sessions themselves. They are kept only as evidence
                // for filling in client details. Technical accounts are dropped, but loopback and
                // placeholder addresses are kept.
                if (logonType == LogonTypeNetwork)
                {
                    string networkUser = EventLogReaderHelper.GetEventDataValue(record, "TargetUserName");
                    string networkDomain = EventLogReaderHelper.GetEventDataValue(record, "TargetDomainName");
                    string networkSid = EventLogReaderHelper.GetEventDataValue(record, "TargetUserSid");
                    if (TechnicalAccountFilter.IsTechnicalAccount(networkUser, networkDomain, networkSid))
                    {
                        return;
                    }

                    networkLogons.Add(
                        new NetworkLogonInfo
                        {
                            Username = networkUser,
                            Domain = networkDomain,
                            IpAddress = EventLogReaderHelper.GetEventDataValue(record, "IpAddress"),
                            Workstation = EventLogReaderHelper.GetEventDataValue(record, "WorkstationName"),
                            LogonGuid = EventLogReaderHelper.GetEventDataValue(record, "LogonGuid"),
                            Time = record.TimeCreated
                        });
                    return;
                }

                // Any other type, including a null LogonType, ends processing for this record.
                if (logonType != LogonTypeRemoteInteractive && logonType != LogonTypeCachedRemoteInteractive)
                {
                    return;
                }

                string logonId = EventLogReaderHelper.GetEventDataValue(record, "TargetLogonId");
                string username = EventLogReaderHelper.GetEventDataValue(record, "TargetUserName");
                string domain = EventLogReaderHelper.GetEventDataValue(record, "TargetDomainName");
                string userSid = EventLogReaderHelper.GetEventDataValue(record, "TargetUserSid");

                if (TechnicalAccountFilter.IsTechnicalAccount(username, domain, userSid))
                {
                    return;
                }

                // Every new session starts as active. The later logoff and disconnect passes are
                // what clear IsActive.
                RDPSession session = new RDPSession
                {
                    UserName = username,
                    Domain = domain,
                    UserSid = userSid,
                    ClientIpAddress = EventLogReaderHelper.GetEventDataValue(record, "IpAddress"),
                    ClientPort = EventLogReaderHelper.ParseInt(EventLogReaderHelper.GetEventDataValue(record, "IpPort")),
                    LogonId = logonId,
                    LogonGuid = EventLogReaderHelper.GetEventDataValue(record, "LogonGuid"),
                    LogonType = logonType,
                    LogonProcess = EventLogReaderHelper.GetEventDataValue(record, "LogonProcessName"),
                    AuthenticationPackage = EventLogReaderHelper.GetEventDataValue(record, "AuthenticationPackageName"),
                    LogonTime = record.TimeCreated,
                    SessionStartTime = record.TimeCreated,
                    IsActive = true
                };

                string workstation = EventLogReaderHelper.GetEventDataValue(record, "WorkstationName");
                // A rejected workstation leaves ClientComputerName unset, so ApplyType3Enrichment
                // can still fill it in.
                if (!IsEmpty(workstation) && IsPlausibleClientName(workstation, session.ClientIpAddress))
                {
                    session.ClientComputerName = workstation;
                }
                else if (!IsEmpty(workstation) && AppLogger.IsVerboseEnabled)
                {
                    aoErro?.Invoke($"[RDP] type-10 workstation='{workstation}' rejected (server name/IP/placeholder) for user='{session.UserName}' at {record.TimeCreated:HH:mm:ss}.");
                }

                // Empty, whitespace and "-" values are turned into null. This lets the later
                // passes treat the field as missing and fill it.
                if (IsEmpty(session.ClientIpAddress))
                {
                    session.ClientIpAddress = null;
                }

                if (IsEmpty(session.Domain))
                {
                    session.Domain = null;
                }

                sessions.Add(session);

                // Sessions without a TargetLogonId stay in the list. They cannot receive logoff,
                // reconnect or disconnect data from ApplySecurityEvents, though.
                if (!string.IsNullOrEmpty(logonId))
                {
                    byLogonId[logonId] = session;
                }
            }, aoErro);

            // The order matters. Sessions created from 1149 events must exist before type-3
            // enrichment runs. Logoff times set by ApplySecurityEvents bound the session-id match
            // in ApplySessionManagerEvents.
            EnrichFromRemoteConnectionManager(filterDateBegin, filterDateEnd, sessions, aoErro);
            ApplyType3Enrichment(sessions, networkLogons, aoErro);
            ApplySecurityEvents(filterDateBegin, filterDateEnd, sessions, byLogonId, aoErro);
            ApplySessionManagerEvents(filterDateBegin, filterDateEnd, sessions, aoErro);

            // Sorts newest first by start time, falling back to logon time. Sessions with neither
            // time compare as null and end up last.
            sessions.Sort((a, b) =>
            {
                DateTime? aStart = a.SessionStartTime ?? a.LogonTime;
                DateTime? bStart = b.SessionStartTime ?? b.LogonTime;
                return Nullable.Compare(bStart, aStart);
            });

            return sessions;
        }

        /// <summary>
        /// Examples: null, "  " and " - " all count as empty, while "-x" does not.
        /// </summary>
        private static bool IsEmpty(string value)
        {
            return string.IsNullOrWhiteSpace(value) || value.Trim() == "-";
        }

        /// <summary>
        /// Reject names that are clearly the server itself (cached RDP logons record the
        /// server's own hostname in WorkstationName) or an IP address.
        /// </summary>
        private static bool IsPlausibleClientName(string name, string clientIp)
        {
            string key = (name ?? string.Empty) + "|" + (clientIp ?? string.Empty);

            return PlausibleNameCache.GetOrAdd(key, _ =>
            {
                if (IsEmpty(name))
                {
                    return false;
                }

                string trimmed = name.Trim();

                // Pure IP address: it is an address, not a computer name.
                if (System.Net.IPAddress.TryParse(trimmed, out System.Net.IPAddress parsedAddress))
                {
                    return false;
                }

                // The server's own name ends up in WorkstationName for cached RDP logons.
                if (string.Equals(trimmed, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Sometimes WorkstationName carries the client IP. That is not a usable name.
                if (!IsEmpty(clientIp) && string.Equals(trimmed, clientIp.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // A name must have at least two characters after trimming, so "A" is rejected and
                // "AB" is accepted.
                return trimmed.Length > 1;
            });
        }

        /// <summary>
        /// A LogonGuid of all zeroes means "no guid" — never use it to match sessions.
        /// </summary>
        private static bool IsMeaningfulLogonGuid(string logonGuid)
        {
            // The cache is keyed by the raw string, so differently formatted copies of the same
            // GUID are cached separately. Braces, hyphens and spaces are stripped before the digit
            // check.
            return MeaningfulGuidCache.GetOrAdd(logonGuid ?? string.Empty, _ =>
            {
                if (string.IsNullOrWhiteSpace(logonGuid))
                {
                    return false;
                }

                string normalized = logonGuid.Trim().Trim('{', '}').Replace("-", string.Empty).Replace(" ", string.Empty);
                if (normalized.Length == 0)
                {
                    return false;
                }

                // The first character other than '0' marks the GUID as meaningful.
                foreach (char c in normalized)
                {
                    if (c != '0')
                    {
                        return true;
                    }
                }

                return false;
            });
        }

        /// <summary>
        /// Drops everything up to and including the first backslash, so "DOMAIN\\alice" becomes
        /// "alice". Names without a backslash, such as "alice@corp", come back unchanged. Null and
        /// empty strings are returned as they are.
        /// </summary>
        private static string GetUsernameWithoutDomain(string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                return username;
            }

            int separator = username.IndexOf('\\');
            return separator < 0 ? username : username.Substring(separator + 1);
        }

        /// <summary>
        /// Reads event 1149. Each field is tried first by its ParamN name and then by its named
        /// field. The event is attached to a session within two minutes that has the same user. If
        /// no such session exists, a new session is created. Sessions created here have no
        /// LogonTime or LogonId.
        /// </summary>
        private static void EnrichFromRemoteConnectionManager(DateTime begin, DateTime end, List<RDPSession> sessions, Action<string> aoErro = null)
        {
            EventLogReaderHelper.ForEachEvent("Microsoft-Windows-TerminalServices-RemoteConnectionManager/Operational", new[] { 1149 }, begin, end, record =>
            {
                string username = EventLogReaderHelper.GetEventDataValue(record, "Param1");
                if (IsEmpty(username)) username = EventLogReaderHelper.GetEventDataValue(record, "User");

                string domain = EventLogReaderHelper.GetEventDataValue(record, "Param2");
                if (IsEmpty(domain)) domain = EventLogReaderHelper.GetEventDataValue(record, "Domain");

                string ip = EventLogReaderHelper.GetEventDataValue(record, "Param3");
                if (IsEmpty(ip)) ip = EventLogReaderHelper.GetEventDataValue(record, "IpAddress");

                DateTime? time = record.TimeCreated;

                // No SID is available from this event, so the filter is checked on user and domain
                // only.
                if (TechnicalAccountFilter.IsTechnicalAccount(username, domain, null))
                {
                    return;
                }

                RDPSession existing = null;

                if (time.HasValue)
                {
                    // An event at 10:00 gives a window from 09:58 to 10:02.
                    DateTime lowerBound = time.Value.AddMinutes(-2);
                    DateTime upperBound = time.Value.AddMinutes(2);

                    for (int i = 0; i < sessions.Count; i++)
                    {
                        RDPSession s = sessions[i];
                        if (s.LogonTime == null)
                        {
                            continue;
                        }

                        DateTime logonTime = s.LogonTime.Value;

                        // Sessions newer than the window are skipped. The scan stops at the first
                        // session older than the window.
                        if (logonTime > upperBound) continue;
                        if (logonTime < lowerBound) break;

                        // An event with no username matches the first session found in the window,
                        // whoever its user is.
                        if (IsEmpty(username) || string.Equals(GetUsernameWithoutDomain(s.UserName), GetUsernameWithoutDomain(username), StringComparison.OrdinalIgnoreCase))
                        {
                            existing = s;
                            break;
                        }
                    }
                }

                if (existing == null)
                {
                    // An event carrying no user, domain or IP adds nothing and is dropped.
                    if (IsEmpty(username) && IsEmpty(domain) && IsEmpty(ip))
                    {
                        return;
                    }

                    // Sessions created here cannot be reached through byLogonId. Because LogonTime
                    // is null, the failed-logon matching in ApplySecurityEvents skips them.
                    existing = new RDPSession
                    {
                        UserName = IsEmpty(username) ? null : username,
                        Domain = IsEmpty(domain) ? null : domain,
                        ClientIpAddress = IsEmpty(ip) ? null : ip,
                        AuthenticationTime = time,
                        SessionStartTime = time,
                        IsActive = true
                    };

                    sessions.Add(existing);
                    return;
                }

                // Each matching 1149 event overwrites AuthenticationTime. The other fields are
                // filled only when they are still empty.
                existing.AuthenticationTime = time;

                if (IsEmpty(existing.ClientIpAddress) && !IsEmpty(ip)) existing.ClientIpAddress = ip;
                if (IsEmpty(existing.Domain) && !IsEmpty(domain)) existing.Domain = domain;
                if (IsEmpty(existing.UserName) && !IsEmpty(username)) existing.UserName = username;
            }, aoErro);
        }

        /// <summary>
        /// Works in three stages, from the strictest evidence to the weakest. First, each session
        /// is matched by LogonGuid or by the nearest logon in time. Next, an IP is mapped to a name
        /// when only one workstation has used it. Last, a (user, IP) pair is mapped when it points
        /// to exactly one workstation. Each stage fills only fields that are still empty.
        /// </summary>
        private static void ApplyType3Enrichment(List<RDPSession> sessions, List<NetworkLogonInfo> networkLogons, Action<string> aoErro = null)
        {
            if (networkLogons == null || networkLogons.Count == 0)
            {
                aoErro?.Invoke("[RDP] No type-3 network logons found in the interval; cannot resolve client PC names from NLA.");
                return;
            }

            aoErro?.Invoke($"[RDP] Type-3 enrichment: {networkLogons.Count} network logons captured, {sessions.Count} RDP sessions to scan.");

            // Strict per-session matching (LogonGuid, then nearest by time). Left empty
            // if nothing matches -- the commitment is that we never guess a PC name.
            foreach (RDPSession session in sessions)
            {
                bool missingIp = IsEmpty(session.ClientIpAddress);
                bool missingPc = string.IsNullOrEmpty(session.ClientComputerName);

                // Sessions created from 1149 events have no LogonTime, so they fall back to
                // SessionStartTime.
                DateTime? sessionTime = session.LogonTime ?? session.SessionStartTime ?? session.AuthenticationTime;

                // Sessions that already have both an IP and a computer name need nothing from this
                // pass.
                if (!missingIp && !missingPc) continue;
                if (!sessionTime.HasValue) continue;

                // A non-zero LogonGuid ties a type-10 to its type-3 directly. A guid of
                // all zeroes is the Security log idiom for "no guid" and must never match.
                NetworkLogonInfo bestMatch = null;

                if (IsMeaningfulLogonGuid(session.LogonGuid))
                {
                    // The GUIDs are compared as raw strings, ignoring case. A type-3 GUID written
                    // in another format therefore does not match.
                    bestMatch = networkLogons.FirstOrDefault(l =>
                        IsMeaningfulLogonGuid(l.LogonGuid) &&
                        string.Equals(l.LogonGuid, session.LogonGuid, StringComparison.OrdinalIgnoreCase));

                    if (bestMatch == null && missingPc && AppLogger.IsVerboseEnabled && aoErro != null)
                    {
                        aoErro($"[RDP] No type-3 with matching LogonGuid for user='{session.UserName}' guid='{session.LogonGuid}' at {sessionTime:HH:mm:ss}.");
                    }
                }

                if (bestMatch == null)
                {
                    // Collect every candidate, then pick the NEAREST one.
                    NetworkLogonInfo nearest = null;
                    double nearestDistance = double.MaxValue;

                    foreach (NetworkLogonInfo logon in networkLogons)
                    {
                        if (logon.Time == null) continue;

                        // Only type-3 logons from 15 minutes before to 5 minutes after the session count.
                        TimeSpan delta = logon.Time.Value - sessionTime.Value;
                        // With a session at 10:00, a type-3 logon at 09:47 (delta −13 min) is
                        // kept, while one at 10:06 (delta +6 min) is skipped.
                        if (delta > TimeSpan.FromMinutes(5) || delta < -TimeSpan.FromMinutes(15)) continue;

                        bool userMatch = string.Equals(GetUsernameWithoutDomain(logon.Username), GetUsernameWithoutDomain(session.UserName), StringComparison.OrdinalIgnoreCase);
                        bool ipMatch = !IsEmpty(logon.IpAddress) && !IsEmpty(session.ClientIpAddress) && string.Equals(logon.IpAddress, session.ClientIpAddress, StringComparison.OrdinalIgnoreCase);

                        // Require the username or the IP to match; time proximity alone is not enough.
                        if (!userMatch && !ipMatch) continue;

                        // Distance is the absolute time gap. The strict < keeps the earlier logon
                        // in list order when two are equally near.
                        double distance = Math.Abs(delta.TotalMilliseconds);
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearest = logon;
                        }
                    }

                    bestMatch = nearest;

                    // This block only produces a diagnostic message. It finds the nearest type-3
                    // logon with no filters applied and does not change the session.
                    if (bestMatch == null && missingPc && AppLogger.IsVerboseEnabled)
                    {
                        NetworkLogonInfo nearestAny = null;
                        double nearestAnyDistance = double.MaxValue;

                        foreach (NetworkLogonInfo logon in networkLogons)
                        {
                            if (logon.Time == null) continue;
                            double distance = Math.Abs((logon.Time.Value - sessionTime.Value).TotalMilliseconds);
                            if (distance < nearestAnyDistance)
                            {
                                nearestAnyDistance = distance;
                                nearestAny = logon;
                            }
                        }

                        string hint = nearestAny != null
                            ? $"nearest type-3: user='{nearestAny.Username}' ip='{nearestAny.IpAddress}' work='{nearestAny.Workstation}' at {nearestAny.Time:HH:mm:ss} ({nearestAnyDistance / 1000.0:F0}s away)"
                            : "no type-3 events at all";

                        aoErro?.Invoke($"[RDP] Fallback missed; {hint} (session {sessionTime:HH:mm:ss}).");
                    }
                }

                if (bestMatch != null)
                {
                    if (AppLogger.IsVerboseEnabled && aoErro != null)
                    {
                        aoErro($"[RDP] Session user='{session.UserName}' ip='{session.ClientIpAddress}' logonGuid='{session.LogonGuid}' at {sessionTime:HH:mm:ss} -> matched type-3 workstation='{bestMatch.Workstation}' guid='{bestMatch.LogonGuid}'.");
                    }

                    // missingIp and missingPc were captured before any filling, so each field is
                    // overwritten only if it was empty at the start of this iteration.
                    if (missingIp && !IsEmpty(bestMatch.IpAddress))
                    {
                        session.ClientIpAddress = bestMatch.IpAddress;
                    }

                    if (missingPc && !IsEmpty(bestMatch.Workstation))
                    {
                        session.ClientComputerName = bestMatch.Workstation;
                    }

                    // Domain is filled whenever it is still empty, whether or not the IP or
                    // computer name was missing.
                    if (IsEmpty(session.Domain) && !IsEmpty(bestMatch.Domain))
                    {
                        session.Domain = bestMatch.Domain;
                    }
                }
            }

            // IP -> name database: every trustworthy type-3 logon speaks for its source IP.
            Dictionary<string, HashSet<string>> namesPerIp = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            // Every buffered type-3 logon is used here, with no time window, so the map covers the
            // whole date range.
            foreach (NetworkLogonInfo l in networkLogons)
            {
                if (IsEmpty(l.IpAddress) || IsEmpty(l.Workstation) || !IsPlausibleClientName(l.Workstation, l.IpAddress)) continue;

                if (!namesPerIp.TryGetValue(l.IpAddress, out HashSet<string> names))
                {
                    names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    namesPerIp[l.IpAddress] = names;
                }

                names.Add(l.Workstation);
            }

            // Unambiguity guard: one IP carrying multiple distinct names means
            // translation or DHCP lease reuse, and guessing would be wrong.
            Dictionary<string, string> nameByIp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int ambiguousIps = 0;

            foreach (KeyValuePair<string, HashSet<string>> pair in namesPerIp)
            {
                // For example, an IP seen with {PC01} maps to PC01, while an IP seen with {PC01,
                // PC02} is counted as ambiguous and skipped.
                if (pair.Value.Count == 1)
                {
                    nameByIp[pair.Key] = pair.Value.First();
                }
                else
                {
                    ambiguousIps++;
                }
            }

            int filledByIp = 0;
            foreach (RDPSession session in sessions)
            {
                // This runs after the per-session stage, so it reaches only sessions that stage
                // left without a name.
                if (string.IsNullOrEmpty(session.ClientComputerName) &&
                    !IsEmpty(session.ClientIpAddress) &&
                    nameByIp.TryGetValue(session.ClientIpAddress, out string ipName))
                {
                    session.ClientComputerName = ipName;
                    filledByIp++;
                }
            }

            aoErro?.Invoke($"[RDP] IP->name pass: {nameByIp.Count} unambiguous IP(s) mapped, {ambiguousIps} ambiguous (multi-PC) IP(s) skipped, {filledByIp} session(s) filled by IP.");

            // Last resort: accept a (username, IP) pair only when that pair maps to exactly one name.
            Dictionary<(string User, string Ip), HashSet<string>> namesPerUserIp = new Dictionary<(string, string), HashSet<string>>();

            foreach (NetworkLogonInfo l in networkLogons)
            {
                if (IsEmpty(l.Username) || IsEmpty(l.IpAddress) || IsEmpty(l.Workstation) || !IsPlausibleClientName(l.Workstation, l.IpAddress)) continue;

                string user = GetUsernameWithoutDomain(l.Username);
                var key = (user, l.IpAddress);

                if (!namesPerUserIp.TryGetValue(key, out HashSet<string> names))
                {
                    names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    namesPerUserIp[key] = names;
                }

                names.Add(l.Workstation);
            }

            int filledByUserIp = 0;
            foreach (RDPSession session in sessions)
            {
                if (!string.IsNullOrEmpty(session.ClientComputerName) || IsEmpty(session.UserName) || IsEmpty(session.ClientIpAddress)) continue;

                var key = (GetUsernameWithoutDomain(session.UserName), session.ClientIpAddress);
                // If a pair points to two or more workstations, the name is left empty.
                if (namesPerUserIp.TryGetValue(key, out HashSet<string> names) && names.Count == 1)
                {
                    session.ClientComputerName = names.First();
                    filledByUserIp++;
                }
            }

            aoErro?.Invoke($"[RDP] User+IP->name pass: {namesPerUserIp.Count} (user,IP) pair(s) mapped, {filledByUserIp} session(s) filled by user+IP.");
        }

        /// <summary>
        /// Makes one pass over failed logons (4625), logoffs (4634, 4647), reconnects (4778) and
        /// disconnects (4779). Logoff, reconnect and disconnect events find their session through
        /// byLogonId. Failures of type 10 or 12 are collected and matched to sessions afterwards by
        /// user, IP and time.
        /// </summary>
        private static void ApplySecurityEvents(DateTime begin, DateTime end, List<RDPSession> sessions, Dictionary<string, RDPSession> byLogonId, Action<string> aoErro = null)
        {
            List<FailedLogonInfo> failures = new List<FailedLogonInfo>();

            EventLogReaderHelper.ForEachCachedEvent("Security", new[] { 4625, 4634, 4647, 4778, 4779 }, begin, end, record =>
            {
                int id = record.Id;

                // 4634/4647 carry TargetLogonId.
                if (id == 4634 || id == 4647)
                {
                    string logonId = EventLogReaderHelper.GetEventDataValue(record, "TargetLogonId");

                    if (string.IsNullOrEmpty(logonId) || !byLogonId.TryGetValue(logonId, out RDPSession session))
                    {
                        return;
                    }

                    // If a logon id has more than one logoff event, the last one read sets
                    // LogoffTime.
                    session.LogoffTime = record.TimeCreated;
                    session.IsActive = false;
                    session.IsClosedProperly = true;
                    return;
                }

                if (id == 4778 || id == 4779)
                {
                    // The logon id is read from LogonId first, with TargetLogonId as a fallback.
                    string logonId = EventLogReaderHelper.GetEventDataValue(record, "LogonId");
                    if (string.IsNullOrEmpty(logonId))
                    {
                        logonId = EventLogReaderHelper.GetEventDataValue(record, "TargetLogonId");
                    }

                    if (string.IsNullOrEmpty(logonId) || !byLogonId.TryGetValue(logonId, out RDPSession session))
                    {
                        return;
                    }

                    if (id == 4778)
                    {
                        // Session reconnect / restored on the same session id.
                        session.ReconnectionCount++;
                        session.IsActive = true;
                    }
                    else
                    {
                        // Only the first disconnect is recorded. Later 4779 events still mark the
                        // session inactive.
                        if (session.DisconnectTime == null) session.DisconnectTime = record.TimeCreated;
                        session.IsActive = false;
                    }

                    return;
                }

                // Only 4625 can reach this point, since the other ids have all returned above.
                int? logonType = EventLogReaderHelper.ParseInt(EventLogReaderHelper.GetEventDataValue(record, "LogonType"));
                if (logonType != LogonTypeRemoteInteractive && logonType != LogonTypeCachedRemoteInteractive) return;

                failures.Add(new FailedLogonInfo
                {
                    Username = EventLogReaderHelper.GetEventDataValue(record, "TargetUserName"),
                    IpAddress = EventLogReaderHelper.GetEventDataValue(record, "IpAddress"),
                    Time = record.TimeCreated
                });
            }, aoErro);

            // Each failure is compared with every session. A single failure can add to the count
            // of several sessions.
            if (failures.Count == 0 || sessions.Count == 0) return;

            foreach (RDPSession session in sessions)
            {
                if (session.LogonTime == null) continue;

                foreach (FailedLogonInfo f in failures)
                {
                    if (f.Time == null) continue;

                    TimeSpan delta = f.Time.Value - session.LogonTime.Value;
                    // With a logon at 10:00, failures from 09:50 to 10:05 count, so one at 09:49
                    // is ignored.
                    if (delta.TotalMinutes < -10 || delta.TotalMinutes > 5) continue;

                    if (!string.Equals(GetUsernameWithoutDomain(f.Username), GetUsernameWithoutDomain(session.UserName), StringComparison.OrdinalIgnoreCase)) continue;

                    // A different IP excludes the failure only when both sides have an IP. A
                    // failure with no IP can match any session of the same user.
                    if (!IsEmpty(f.IpAddress) && !IsEmpty(session.ClientIpAddress) && !string.Equals(f.IpAddress, session.ClientIpAddress, StringComparison.OrdinalIgnoreCase)) continue;

                    session.FailedLogonCount++;

                    if (session.LastFailedLogonTime == null || f.Time.Value > session.LastFailedLogonTime.Value)
                    {
                        session.LastFailedLogonTime = f.Time;
                    }
                }
            }
        }

        /// <summary>
        /// Reads LocalSessionManager events 21 (session start), 24 (disconnect) and 25 (reconnect).
        /// Each is attached to the first session that matches by session id or by username. The
        /// user and session id are read from named fields first, with ParamN fields as a fallback.
        /// </summary>
        private static void ApplySessionManagerEvents(DateTime begin, DateTime end, List<RDPSession> sessions, Action<string> aoErro = null)
        {
            EventLogReaderHelper.ForEachEvent("Microsoft-Windows-TerminalServices-LocalSessionManager/Operational", new[] { 21, 24, 25 }, begin, end, record =>
            {
                int id = record.Id;

                string user = EventLogReaderHelper.GetEventDataValue(record, "User");
                if (IsEmpty(user)) user = EventLogReaderHelper.GetEventDataValue(record, "Param1");

                int? sessionId = EventLogReaderHelper.ParseInt(EventLogReaderHelper.GetEventDataValue(record, "SessionID"));
                if (sessionId == null) sessionId = EventLogReaderHelper.ParseInt(EventLogReaderHelper.GetEventDataValue(record, "Param2"));

                // Matches on session id while the event falls between the session's start and
                // its logoff (Windows reuses ids for later logons), or on username within 12 hours
                // of the session start; the first session in list order that satisfies either is
                // used.
                RDPSession session = sessions.FirstOrDefault(s =>
                    (sessionId != null && s.SessionId == sessionId &&
                     record.TimeCreated >= s.SessionStartTime && (s.LogoffTime == null || record.TimeCreated <= s.LogoffTime)) ||
                    (!IsEmpty(user) &&
                     string.Equals(GetUsernameWithoutDomain(s.UserName), GetUsernameWithoutDomain(user), StringComparison.OrdinalIgnoreCase) &&
                     record.TimeCreated != null && s.SessionStartTime != null &&
                     Math.Abs((record.TimeCreated.Value - s.SessionStartTime.Value).TotalHours) < 12));

                if (session == null)
                {
                    return;
                }

                // Storing the id here means later events for the same session can match through
                // the id branch.
                if (sessionId != null) session.SessionId = sessionId;

                if (id == 21)
                {
                    // 21 sets the start time only when none exists. Sessions from 4624 and 1149
                    // usually already have one.
                    if (session.SessionStartTime == null)
                    {
                        session.SessionStartTime = record.TimeCreated;
                    }
                }
                else if (id == 24)
                {
                    // Unlike 4779, each 24 event overwrites DisconnectTime, so the last disconnect
                    // read is the one kept.
                    session.DisconnectTime = record.TimeCreated;
                    session.IsActive = false;
                }
                else if (id == 25)
                {
                    // This adds to the same counter that 4778 raises in ApplySecurityEvents, so a
                    // reconnect logged in both logs counts twice.
                    session.ReconnectionCount++;
                }
            }, aoErro);
        }
    }
}
