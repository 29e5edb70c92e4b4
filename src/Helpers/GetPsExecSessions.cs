using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WinLogAudit.Models;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Builds PsExec sessions from the Security log: process creations (4688) of PSEXESVC.exe or
    /// a psexec binary and share access checks (5145) on IPC$ for the PSEXESVC pipes. Entries from
    /// one source and logon ID form one session spanning the earliest to the latest event.
    /// </summary>
    internal static class GetPsExecSessions
    {
        private const string Software = "PsExec";

        private static readonly string[] PsExecBinaries = { "psexesvc.exe", "psexec.exe", "psexec64.exe" };

        // "PSEXESVC" alone, or "PSEXESVC-<host>-<pid>-stdin|stdout|stderr". The host group is
        // greedy and backtracks, so host names that contain dashes stay whole.
        private static readonly Regex RegexPipe = new Regex(@"^PSEXESVC(?:-(.+)-(\d+)-(?:stdin|stdout|stderr))?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// One session under construction, with the distinct things seen for its Details and the
        /// earliest time each was seen.
        /// </summary>
        private sealed class Group
        {
            public RemoteAccessSession Session;
            public readonly Dictionary<string, DateTime> Seen = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        }

        public static List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning)
        {
            var sessions = new List<RemoteAccessSession>();

            try
            {
                var groups = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);

                EventLogReaderHelper.ForEachCachedEvent("Security", new[] { 4688, 5145 }, start, end, record =>
                {
                    if (!record.TimeCreated.HasValue) return;

                    if (record.Id == 4688)
                        Read4688(record, groups);
                    else if (record.Id == 5145)
                        Read5145(record, groups);
                }, onWarning);

                foreach (var group in groups.Values)
                {
                    // Listed in time order, whatever order the snapshot delivered them in.
                    group.Session.Details = string.Join("; ", group.Seen.OrderBy(kv => kv.Value).Select(kv => kv.Key));
                    sessions.Add(group.Session);
                }
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[PsExec] Error reading Security log: " + ex.Message);
            }

            var paired = SessionCorrelator.PairDisconnects(sessions);
            return SessionCorrelator.TrimToRange(paired, start, end);
        }

        private static void Read4688(CachedEventRecord record, Dictionary<string, Group> groups)
        {
            string processName = EventLogReaderHelper.GetEventDataValue(record, "NewProcessName");
            // The path is a Windows path, so it is split on backslashes by hand rather than with
            // Path, which would not split it outside Windows.
            string fileName = processName.Substring(processName.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            if (!PsExecBinaries.Contains(fileName, StringComparer.OrdinalIgnoreCase)) return;

            // The subject is the account that started the process. When that is a technical
            // account (PSEXESVC.exe is started by the service control manager as SYSTEM), the
            // target account the process runs as is used instead, if the event has one; else the
            // subject stays, since the start of the service is itself the evidence.
            string user = EventLogReaderHelper.GetEventDataValueFallback(record, "SubjectUserName");
            string domain = EventLogReaderHelper.GetEventDataValueFallback(record, "SubjectDomainName");
            string sid = EventLogReaderHelper.GetEventDataValueFallback(record, "SubjectUserSid");
            string logonId = EventLogReaderHelper.GetEventDataValueFallback(record, "SubjectLogonId");
            string targetUser = EventLogReaderHelper.GetEventDataValueFallback(record, "TargetUserName");
            if (TechnicalAccountFilter.IsTechnicalAccount(user, domain, sid) && targetUser.Length > 0)
            {
                user = targetUser;
                domain = EventLogReaderHelper.GetEventDataValueFallback(record, "TargetDomainName");
                logonId = EventLogReaderHelper.GetEventDataValueFallback(record, "TargetLogonId");
            }

            var group = GetGroup(groups, record, string.Empty, logonId, user, domain);
            AddSeen(group, "4688 " + processName, record.TimeCreated.Value);
        }

        private static void Read5145(CachedEventRecord record, Dictionary<string, Group> groups)
        {
            string shareName = EventLogReaderHelper.GetEventDataValue(record, "ShareName");
            if (!shareName.Equals("IPC$", StringComparison.OrdinalIgnoreCase) &&
                !shareName.EndsWith(@"\IPC$", StringComparison.OrdinalIgnoreCase)) return;

            string pipe = EventLogReaderHelper.GetEventDataValue(record, "RelativeTargetName").Trim('\\');
            var pm = RegexPipe.Match(pipe);
            if (!pm.Success) return;

            string user = EventLogReaderHelper.GetEventDataValueFallback(record, "SubjectUserName");
            string domain = EventLogReaderHelper.GetEventDataValueFallback(record, "SubjectDomainName");
            string sid = EventLogReaderHelper.GetEventDataValueFallback(record, "SubjectUserSid");
            if (TechnicalAccountFilter.IsTechnicalAccount(user, domain, sid)) return;

            // The pipe name carries the client's host name; the source IP, when logged, is
            // preferred as the session's source.
            string ip = EventLogReaderHelper.GetEventDataValueFallback(record, "IpAddress");
            string host = pm.Groups[1].Value;
            string logonId = EventLogReaderHelper.GetEventDataValueFallback(record, "SubjectLogonId");

            var group = GetGroup(groups, record, ip.Length > 0 ? ip : host, logonId, user, domain);
            var session = group.Session;
            if (session.RemoteIpAddress == null && ip.Length > 0)
            {
                session.RemoteIpAddress = ip;
                string port = EventLogReaderHelper.GetEventDataValueFallback(record, "IpPort");
                if (port.Length > 0) session.RemotePort = port;
            }
            if (session.RemoteHostName == null && host.Length > 0) session.RemoteHostName = host;
            AddSeen(group, "5145 " + shareName + @"\" + pipe, record.TimeCreated.Value);
        }

        /// <summary>
        /// Finds or starts the session for a source and logon ID and widens its span to the
        /// record's time. EventId follows the earliest record, since the snapshot arrives newest
        /// first.
        /// </summary>
        private static Group GetGroup(Dictionary<string, Group> groups, CachedEventRecord record, string source, string logonId, string user, string domain)
        {
            DateTime time = record.TimeCreated.Value;
            string key = source + "|" + logonId;
            if (!groups.TryGetValue(key, out var group))
            {
                group = new Group
                {
                    Session = new RemoteAccessSession
                    {
                        Software = Software,
                        UserName = domain.Length > 0 ? domain + @"\" + user : user,
                        StartTime = time,
                        EndTime = time,
                        EventId = record.Id,
                        // Security events show what was seen, not whether the session ended.
                        Status = "Observed",
                        LogSource = "Security",
                        MachineName = record.MachineName ?? Environment.MachineName,
                        SessionKey = key,
                        SessionId = Guid.NewGuid().ToString()
                    }
                };
                groups[key] = group;
                return group;
            }

            var session = group.Session;
            if (time < session.StartTime)
            {
                session.StartTime = time;
                session.EventId = record.Id;
            }
            if (time > session.EndTime) session.EndTime = time;
            return group;
        }

        private static void AddSeen(Group group, string text, DateTime time)
        {
            if (!group.Seen.TryGetValue(text, out var seen) || time < seen) group.Seen[text] = time;
        }
    }
}
