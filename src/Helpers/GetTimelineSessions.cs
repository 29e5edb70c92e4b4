/*
 * Builds timeline sessions from network logons, local logons and RDP sessions, and merges
 * per-protocol session lists into one time-ordered list. The logon builder only converts, in input
 * order, leaving trimming and sorting to the caller. The RDP builder converts its sessions, puts
 * them ahead of the other lists and hands all of them to BuildTimeline, which merges them, trims
 * them with SessionCorrelator.TrimToRange and sorts the result.
 */
using System;
using System.Collections.Generic;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Builds a single chronological timeline of remote-access sessions.
    /// </summary>
    internal static class GetTimelineSessions
    {
        /// <summary>
        /// Merges the per-protocol session lists into one list, trims to the
        /// selected time range, and sorts chronologically (session start).
        /// </summary>
        public static List<Models.RemoteAccessSession> BuildTimeline(
            IEnumerable<List<Models.RemoteAccessSession>> sources,
            DateTime start,
            DateTime end)
        {
            var merged = new List<Models.RemoteAccessSession>();
            // A null sources collection returns the empty list without calling TrimToRange.
            if (sources == null) return merged;
            foreach (var source in sources)
            {
                // Null inner lists are skipped, so a missing protocol contributes nothing.
                if (source != null)
                    merged.AddRange(source);
            }
            // The list returned by TrimToRange replaces merged, so the sort below works on that
            // returned list.
            merged = SessionCorrelator.TrimToRange(merged, start, end);
            merged.Sort((a, b) =>
            {
                // The sort key falls back from start to end time, and then to DateTime.MaxValue.
                // For example, a session with only an end time of 10:00 sorts after one starting
                // at 09:00, and a session with neither time sorts last.
                var sa = a.StartTime ?? a.EndTime ?? DateTime.MaxValue;
                var sb = b.StartTime ?? b.EndTime ?? DateTime.MaxValue;
                int c = sa.CompareTo(sb);
                if (c != 0) return c;
                // Equal times are ordered by an ordinal Software comparison. List.Sort is
                // unstable, so rows with equal time and equal Software may come out in any order.
                return string.Compare(a.Software, b.Software, StringComparison.Ordinal);
            });
            return merged;
        }

        /// <summary>
        /// Turns local and network logon events into timeline sessions.
        /// </summary>
        public static List<Models.RemoteAccessSession> BuildTimelineFromLogons(
            IEnumerable<Models.NetworkLogon> networkLogons,
            IEnumerable<Models.LocalLogon> localLogons)
        {
            // Network logons are added first, then local logons, each group in input order, with
            // no trimming or sorting.
            var list = new List<Models.RemoteAccessSession>();

            if (networkLogons != null)
            {
                foreach (var logon in networkLogons)
                {
                    // Null entries are skipped rather than throwing.
                    if (logon == null) continue;
                    // The user name becomes Domain\UserName when a domain is present, and the bare
                    // UserName otherwise. No EndTime is set, so each entry is a point-in-time
                    // logon.
                    list.Add(new Models.RemoteAccessSession
                    {
                        Software = "Network",
                        UserName = string.IsNullOrWhiteSpace(logon.Domain)
                            ? logon.UserName : logon.Domain + "\\" + logon.UserName,
                        RemoteIpAddress = logon.SourceIpAddress,
                        RemotePort = logon.SourcePort,
                        RemoteHostName = logon.WorkstationName,
                        StartTime = logon.LogonTime,
                        Status = "Logged on",
                        ConnectionType = logon.DisplayLogonType,
                        Direction = "Inbound",
                        AuthenticationType = logon.AuthenticationPackage,
                        SessionId = logon.LogonId,
                        LogSource = "Security 4624 (type " + logon.LogonType + ")",
                        EventId = 4624,
                        MachineName = logon.ServerName,
                        Details = "Network logon " + logon.DisplayLogonType
                                  + " via " + logon.AuthenticationPackage
                                  + " process " + logon.LogonProcess
                                  + " SID " + logon.UserSid
                    });
                }
            }

            if (localLogons != null)
            {
                foreach (var logon in localLogons)
                {
                    if (logon == null) continue;
                    // When FailedLogonCount is above zero, the count and the last failure time
                    // (yyyy-MM-dd HH:mm:ss) are appended to Details. Otherwise nothing is
                    // appended.
                    string failedSuffix = logon.FailedLogonCount > 0
                        ? string.Format(" | {0} failed attempt(s), last {1:yyyy-MM-dd HH:mm:ss}",
                            logon.FailedLogonCount, logon.LastFailedLogonTime)
                        : string.Empty;
                    list.Add(new Models.RemoteAccessSession
                    {
                        Software = "Local Logon",
                        UserName = string.IsNullOrWhiteSpace(logon.Domain)
                            ? logon.UserName : logon.Domain + "\\" + logon.UserName,
                        RemoteHostName = logon.WorkstationName,
                        StartTime = logon.LogonTime,
                        Status = logon.IsElevated ? "Logged on (elevated)" : "Logged on",
                        ConnectionType = logon.DisplayLogonType,
                        Direction = "Local",
                        AuthenticationType = logon.AuthenticationPackage,
                        SessionId = logon.LogonId,
                        LogSource = "Security 4624 (type " + logon.LogonType + ")",
                        EventId = 4624,
                        MachineName = logon.ServerName,
                        Details = "Local logon " + logon.DisplayLogonType
                                  + " (" + logon.DisplayLogonCategory + ") token "
                                  + logon.Elevation + " process " + logon.LogonProcess
                                  + failedSuffix
                    });
                }
            }

            return list;
        }

        public static List<Models.RemoteAccessSession> BuildTimelineFromRDP(List<Models.RDPSession> rdpSessions,
            IEnumerable<List<Models.RemoteAccessSession>> remoteSources, DateTime start, DateTime end)
        {
            var list = new List<Models.RemoteAccessSession>();
            if (rdpSessions != null)
            {
                foreach (var s in rdpSessions)
                {
                    // StartTime falls back from SessionStartTime to LogonTime to
                    // AuthenticationTime, and EndTime falls back from DisconnectTime to
                    // LogoffTime. A missing SessionId gets a fresh Guid, so it differs on every
                    // call. A missing ServerName falls back to this machine's name.
                    list.Add(new Models.RemoteAccessSession
                    {
                        Software = "RDP",
                        StartTime = s.SessionStartTime ?? s.LogonTime ?? s.AuthenticationTime,
                        EndTime = s.DisconnectTime ?? s.LogoffTime,
                        UserName = s.UserName,
                        RemoteIpAddress = s.ClientIpAddress,
                        RemoteHostName = s.ClientComputerName,
                        Status = s.Status,
                        Details = "RDP " + s.LogonType + " " + s.AuthenticationPackage,
                        SessionId = s.SessionId?.ToString() ?? Guid.NewGuid().ToString(),
                        MachineName = s.ServerName ?? Environment.MachineName,
                        LogSource = "Security"
                    });
                }
            }
            // The RDP list goes first among the sources. Ordering still comes from BuildTimeline's
            // sort, and trimming to start and end applies to all sources alike.
            var sources = new List<List<Models.RemoteAccessSession>> { list };
            if (remoteSources != null) sources.AddRange(remoteSources);
            return BuildTimeline(sources, start, end);
        }

    }
}
