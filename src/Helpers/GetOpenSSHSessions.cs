using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WinLogAudit.Models;
using WinLogAudit.Parsers;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Collects OpenSSH server evidence from the OpenSSH/Operational and OpenSSH/Admin event
    /// channels and from sshd's own log files. Both sources carry the same sshd messages, so one
    /// parser reads them; connects and disconnects are then paired and kept in the requested
    /// period.
    /// </summary>
    internal static class GetOpenSSHSessions
    {
        private const string Software = "OpenSSH";

        private static readonly string[] Channels = { "OpenSSH/Operational", "OpenSSH/Admin" };

        // "Accepted password for bob from 10.0.0.5 port 50022 ssh2"
        private static readonly Regex RegexAccepted = new Regex(@"\bAccepted\s+(\S+)\s+for\s+(\S+)\s+from\s+(\S+)\s+port\s+(\d+)", RegexOptions.Compiled);
        // "Failed password for invalid user bob from 10.0.0.5 port 50022 ssh2"; the "invalid
        // user" marker is dropped so the user name is what the client tried.
        private static readonly Regex RegexFailed = new Regex(@"\bFailed\s+(\S+)\s+for\s+(?:invalid user\s+)?(\S+)\s+from\s+(\S+)\s+port\s+(\d+)", RegexOptions.Compiled);
        // "Disconnected from user bob 10.0.0.5 port 50022"
        private static readonly Regex RegexDisconnectedUser = new Regex(@"\bDisconnected from user\s+(\S+)\s+(\S+)\s+port\s+(\d+)", RegexOptions.Compiled);
        // "Received disconnect from 10.0.0.5 port 50022:11: disconnected by user"
        private static readonly Regex RegexReceivedDisconnect = new Regex(@"\bReceived disconnect from\s+(\S+)\s+port\s+(\d+)", RegexOptions.Compiled);

        public static List<RemoteAccessSession> Get(DateTime start, DateTime end, Action<string> onWarning)
        {
            var sessions = new List<RemoteAccessSession>();

            // Event channels: the sshd message is in the "payload" data field; the rendered
            // description is used when that field is missing.
            try
            {
                EventLogReaderHelper.ForEachEvent(Channels, "Provider[@Name='OpenSSH']", start, end, record =>
                {
                    if (!record.TimeCreated.HasValue) return;

                    string message = EventLogReaderHelper.GetEventDataValue(record, "payload");
                    if (string.IsNullOrWhiteSpace(message)) message = EventLogReaderHelper.GetSafeEventDescription(record);

                    var session = ParseSshdMessage(message);
                    if (session == null) return;

                    if (session.Status == "Disconnected")
                        session.EndTime = record.TimeCreated.Value;
                    else
                        session.StartTime = record.TimeCreated.Value;

                    session.Software = Software;
                    session.EventId = record.Id;
                    session.LogSource = record.LogName ?? "OpenSSH EventLog";
                    session.MachineName = record.MachineName ?? Environment.MachineName;
                    session.Details = message.Trim();
                    session.SessionId = Guid.NewGuid().ToString();
                    sessions.Add(session);
                }, onWarning);
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[OpenSSH] Error reading OpenSSH event channels: " + ex.Message);
            }

            // sshd log files, read line by line with the same parser.
            try
            {
                var reader = new TextLogSessionReader(Software,
                    new[] { TextLogSessionReader.FolderUnder(Environment.SpecialFolder.CommonApplicationData, "ssh", "logs") },
                    new[] { "sshd*.log" },
                    ParseSshdMessage);
                sessions.AddRange(reader.GetSessions(start, end, onWarning));
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[OpenSSH] Error reading log files: " + ex.Message);
            }

            var paired = SessionCorrelator.PairDisconnects(sessions);
            // sshd ends a session with two lines ("Received disconnect from …", then
            // "Disconnected from user …"). The first closes the session; the second, left
            // without a start, is dropped.
            var withoutSecondDisconnects = paired.Where(s => !IsSecondDisconnect(s, paired)).ToList();
            return SessionCorrelator.TrimToRange(withoutSecondDisconnects, start, end);
        }

        /// <summary>
        /// True for a disconnect without a start whose connection already has its end: the latest
        /// entry of the same ip:port that started at or before it is a session that ended at or
        /// before it.
        /// </summary>
        private static bool IsSecondDisconnect(RemoteAccessSession disconnect, List<RemoteAccessSession> sessions)
        {
            if (disconnect.StartTime.HasValue || !disconnect.EndTime.HasValue) return false;

            RemoteAccessSession latest = null;
            foreach (var s in sessions)
            {
                if (s.StartTime.HasValue && s.StartTime <= disconnect.EndTime && s.SessionKey == disconnect.SessionKey
                    && (latest == null || s.StartTime >= latest.StartTime))
                    latest = s;
            }
            return latest != null && latest.EndTime.HasValue && latest.EndTime <= disconnect.EndTime;
        }

        /// <summary>
        /// Reads one sshd message (a log line or an event payload) into an entry without times:
        /// Status "Connected" for an accepted login, "Failed" for a failed one and "Disconnected"
        /// for either disconnect message. Any other message gives null. SessionKey is "ip:port",
        /// one TCP connection, so a disconnect pairs only with the login of its own connection.
        /// </summary>
        internal static RemoteAccessSession ParseSshdMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return null;

            var m = RegexAccepted.Match(message);
            if (m.Success)
                return Entry("Connected", m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[1].Value);

            m = RegexFailed.Match(message);
            if (m.Success)
            {
                var failed = Entry("Failed", m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[1].Value);
                failed.IsFailedAttempt = true;
                return failed;
            }

            m = RegexDisconnectedUser.Match(message);
            if (m.Success)
                return Entry("Disconnected", m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, null);

            m = RegexReceivedDisconnect.Match(message);
            if (m.Success)
                return Entry("Disconnected", null, m.Groups[1].Value, m.Groups[2].Value, null);

            return null;
        }

        private static RemoteAccessSession Entry(string status, string user, string ip, string port, string method)
        {
            return new RemoteAccessSession
            {
                Software = Software,
                Status = status,
                UserName = user,
                RemoteIpAddress = ip,
                RemotePort = port,
                SessionKey = ip + ":" + port,
                AuthenticationType = method
            };
        }
    }
}
