using System;
using System.Collections.Generic;
using WinLogAudit.Models;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Joins the separate connect and disconnect entries that log parsers produce, and trims
    /// session lists to the queried range. Both methods return new lists and leave the input
    /// list and its entries unchanged.
    /// </summary>
    internal static class SessionCorrelator
    {
        /// <summary>
        /// Gives each connect the end time of its disconnect.
        /// <para>
        /// A connect is an entry with a StartTime and no EndTime that is not a failed attempt and
        /// whose status is neither "Unknown" nor a disconnect. A disconnect is an entry with an
        /// EndTime and no StartTime.
        /// Entries with both times are complete sessions, entries with neither (registry
        /// evidence) take no part, and the other start-only entries are events; all of these are
        /// returned as they are.
        /// </para>
        /// <para>
        /// Disconnects are handled oldest first. Each one closes the most recent still-open
        /// connect of the same Software that started at or before it and has a compatible peer
        /// identity. The identity fields are SessionKey, RemoteId and RemoteIpAddress (trimmed,
        /// case-insensitive); a field is compared only when both entries have it, and any
        /// difference rules the pair out. A connect sharing at least one identity value is
        /// preferred over one that merely does not conflict. SessionId is not compared: parsers
        /// assign a fresh GUID or record id to every entry, so it never identifies the peer.
        /// </para>
        /// <para>
        /// The pair becomes one session: a copy of the connect with the disconnect's EndTime and
        /// status ("Disconnected" when it has none), missing fields filled from the disconnect
        /// and the disconnect's details appended. Unmatched disconnects stay as entries of their
        /// own. Timed entries that are exact duplicates (the same file read through two paths)
        /// are kept once.
        /// </para>
        /// </summary>
        public static List<RemoteAccessSession> PairDisconnects(List<RemoteAccessSession> sessions)
        {
            List<RemoteAccessSession> result = new List<RemoteAccessSession>();
            if (sessions == null) return result;

            List<RemoteAccessSession> unique = RemoveDuplicates(sessions);

            List<int> connectIndexes = new List<int>();
            List<int> disconnectIndexes = new List<int>();
            for (int i = 0; i < unique.Count; i++)
            {
                RemoteAccessSession s = unique[i];
                if (IsConnect(s)) connectIndexes.Add(i);
                else if (IsDisconnect(s)) disconnectIndexes.Add(i);
            }

            // Oldest disconnect first; equal times keep list order (the sort is made stable by
            // the index).
            disconnectIndexes.Sort((a, b) =>
            {
                int c = unique[a].EndTime.Value.CompareTo(unique[b].EndTime.Value);
                return c != 0 ? c : a.CompareTo(b);
            });

            // Position of the entry in 'unique' -> merged replacement, or null when the entry
            // (a consumed disconnect) is dropped.
            Dictionary<int, RemoteAccessSession> replaced = new Dictionary<int, RemoteAccessSession>();
            HashSet<int> closedConnects = new HashSet<int>();

            foreach (int d in disconnectIndexes)
            {
                RemoteAccessSession disconnect = unique[d];
                int best = -1;
                bool bestShared = false;

                foreach (int c in connectIndexes)
                {
                    if (closedConnects.Contains(c)) continue;

                    RemoteAccessSession connect = unique[c];
                    if (!string.Equals(Normalize(connect.Software), Normalize(disconnect.Software), StringComparison.OrdinalIgnoreCase)) continue;
                    if (connect.StartTime.Value > disconnect.EndTime.Value) continue;
                    if (!IdentitiesCompatible(connect, disconnect, out bool shared)) continue;

                    // A shared identity beats a merely compatible one; within the same kind the
                    // latest start wins (ties: the later entry in the list).
                    if (best < 0
                        || (shared && !bestShared)
                        || (shared == bestShared && connect.StartTime.Value >= unique[best].StartTime.Value))
                    {
                        best = c;
                        bestShared = shared;
                    }
                }

                if (best < 0) continue;

                closedConnects.Add(best);
                replaced[best] = Merge(unique[best], disconnect);
                replaced[d] = null;
            }

            for (int i = 0; i < unique.Count; i++)
            {
                if (replaced.TryGetValue(i, out RemoteAccessSession merged))
                {
                    if (merged != null) result.Add(merged);
                }
                else
                {
                    result.Add(unique[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps the sessions that overlap [start, end], both bounds inclusive: an entry with one
        /// time keeps it when that time is inside; an entry with both times keeps it when the
        /// span touches the range (so a session running across the whole range stays). Entries
        /// with no time at all (registry evidence) are always kept, since they cannot be placed.
        /// </summary>
        public static List<RemoteAccessSession> TrimToRange(List<RemoteAccessSession> sessions, DateTime start, DateTime end)
        {
            List<RemoteAccessSession> result = new List<RemoteAccessSession>();
            if (sessions == null) return result;

            foreach (RemoteAccessSession s in sessions)
            {
                if (s == null) continue;

                if (!s.StartTime.HasValue && !s.EndTime.HasValue)
                {
                    result.Add(s);
                    continue;
                }

                DateTime first = s.StartTime ?? s.EndTime.Value;
                DateTime last = s.EndTime ?? s.StartTime.Value;

                // An end logged before its start is read as the same span the other way round.
                if (last < first)
                {
                    DateTime swap = first;
                    first = last;
                    last = swap;
                }

                if (first <= end && last >= start)
                {
                    result.Add(s);
                }
            }

            return result;
        }

        private static bool IsConnect(RemoteAccessSession s)
        {
            if (!s.StartTime.HasValue || s.EndTime.HasValue || s.IsFailedAttempt) return false;

            // Some parsers keep a disconnect event's time in StartTime with a "Disconnected"
            // status, and store events they cannot classify as a start with status "Unknown";
            // neither is known to open a session, and letting them take a disconnect would leave
            // the real connect open.
            string status = (s.Status ?? string.Empty).Trim();
            return status.IndexOf("disconnect", StringComparison.OrdinalIgnoreCase) < 0
                && !status.Equals("Unknown", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDisconnect(RemoteAccessSession s)
        {
            return s.EndTime.HasValue && !s.StartTime.HasValue;
        }

        private static bool IdentitiesCompatible(RemoteAccessSession connect, RemoteAccessSession disconnect, out bool shared)
        {
            shared = false;
            return CompareField(connect.SessionKey, disconnect.SessionKey, ref shared)
                && CompareField(connect.RemoteId, disconnect.RemoteId, ref shared)
                && CompareField(connect.RemoteIpAddress, disconnect.RemoteIpAddress, ref shared);
        }

        /// <summary>False only when both values are present and differ; sets shared when they are equal.</summary>
        private static bool CompareField(string a, string b, ref bool shared)
        {
            string x = Normalize(a);
            string y = Normalize(b);
            if (x.Length == 0 || y.Length == 0) return true;

            if (!string.Equals(x, y, StringComparison.OrdinalIgnoreCase)) return false;

            shared = true;
            return true;
        }

        private static string Normalize(string value)
        {
            return value == null ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Builds the joined session from a copy of the connect, so the caller's entries are not
        /// modified.
        /// </summary>
        private static RemoteAccessSession Merge(RemoteAccessSession connect, RemoteAccessSession disconnect)
        {
            RemoteAccessSession merged = Copy(connect);

            merged.EndTime = disconnect.EndTime;
            merged.Status = string.IsNullOrWhiteSpace(disconnect.Status) ? "Disconnected" : disconnect.Status;

            merged.UserName = Fill(merged.UserName, disconnect.UserName);
            merged.RemoteId = Fill(merged.RemoteId, disconnect.RemoteId);
            merged.RemoteIpAddress = Fill(merged.RemoteIpAddress, disconnect.RemoteIpAddress);
            merged.RemoteHostName = Fill(merged.RemoteHostName, disconnect.RemoteHostName);
            merged.SessionId = Fill(merged.SessionId, disconnect.SessionId);
            merged.ConnectionType = Fill(merged.ConnectionType, disconnect.ConnectionType);
            merged.LocalUserName = Fill(merged.LocalUserName, disconnect.LocalUserName);
            merged.RemotePort = Fill(merged.RemotePort, disconnect.RemotePort);
            merged.AuthenticationType = Fill(merged.AuthenticationType, disconnect.AuthenticationType);
            merged.RemoteOS = Fill(merged.RemoteOS, disconnect.RemoteOS);
            merged.RemoteVersion = Fill(merged.RemoteVersion, disconnect.RemoteVersion);
            merged.SessionKey = Fill(merged.SessionKey, disconnect.SessionKey);
            merged.BytesTransferred = Fill(merged.BytesTransferred, disconnect.BytesTransferred);
            merged.Direction = Fill(merged.Direction, disconnect.Direction);
            merged.LogSource = Fill(merged.LogSource, disconnect.LogSource);
            merged.MachineName = Fill(merged.MachineName, disconnect.MachineName);
            merged.EvidenceFilePath = Fill(merged.EvidenceFilePath, disconnect.EvidenceFilePath);
            if (!merged.EventId.HasValue) merged.EventId = disconnect.EventId;

            // Both lines are evidence, so the disconnect's text is appended rather than dropped.
            if (!string.IsNullOrWhiteSpace(disconnect.Details)
                && !string.Equals(merged.Details, disconnect.Details, StringComparison.Ordinal))
            {
                merged.Details = string.IsNullOrWhiteSpace(merged.Details)
                    ? disconnect.Details
                    : merged.Details + Environment.NewLine + disconnect.Details;
            }

            return merged;
        }

        private static string Fill(string current, string candidate)
        {
            return string.IsNullOrWhiteSpace(current) ? candidate : current;
        }

        private static RemoteAccessSession Copy(RemoteAccessSession s)
        {
            return new RemoteAccessSession
            {
                Software = s.Software,
                UserName = s.UserName,
                RemoteId = s.RemoteId,
                RemoteIpAddress = s.RemoteIpAddress,
                RemoteHostName = s.RemoteHostName,
                StartTime = s.StartTime,
                EndTime = s.EndTime,
                SessionId = s.SessionId,
                ConnectionType = s.ConnectionType,
                Status = s.Status,
                LocalUserName = s.LocalUserName,
                Details = s.Details,
                RemotePort = s.RemotePort,
                AuthenticationType = s.AuthenticationType,
                RemoteOS = s.RemoteOS,
                RemoteVersion = s.RemoteVersion,
                SessionKey = s.SessionKey,
                IsFailedAttempt = s.IsFailedAttempt,
                BytesTransferred = s.BytesTransferred,
                Direction = s.Direction,
                LogSource = s.LogSource,
                EventId = s.EventId,
                MachineName = s.MachineName,
                EvidenceFilePath = s.EvidenceFilePath
            };
        }

        /// <summary>
        /// Drops null entries and timed entries identical in every field except SessionId (which
        /// parsers generate per entry). Parsers read some log files twice, through a fixed path
        /// and a folder scan, and each read yields the same entries. Untimed entries are kept as
        /// they are.
        /// </summary>
        private static List<RemoteAccessSession> RemoveDuplicates(List<RemoteAccessSession> sessions)
        {
            List<RemoteAccessSession> unique = new List<RemoteAccessSession>(sessions.Count);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (RemoteAccessSession s in sessions)
            {
                if (s == null) continue;

                if (s.StartTime.HasValue || s.EndTime.HasValue)
                {
                    if (!seen.Add(DuplicateKey(s))) continue;
                }

                unique.Add(s);
            }

            return unique;
        }

        private static string DuplicateKey(RemoteAccessSession s)
        {
            // Ticks keep sub-second precision; the evidence path is compared case-insensitively,
            // as Windows paths are.
            string[] parts =
            {
                s.Software, s.UserName, s.RemoteId, s.RemoteIpAddress, s.RemoteHostName,
                s.StartTime?.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
                s.EndTime?.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
                s.ConnectionType, s.Status, s.LocalUserName, s.Details, s.RemotePort, s.AuthenticationType,
                s.RemoteOS, s.RemoteVersion, s.SessionKey, s.IsFailedAttempt ? "1" : "0", s.BytesTransferred,
                s.Direction, s.LogSource, s.EventId?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                s.MachineName, s.EvidenceFilePath?.ToUpperInvariant()
            };

            for (int i = 0; i < parts.Length; i++)
            {
                // Length-prefixing keeps field boundaries unambiguous.
                string p = parts[i] ?? string.Empty;
                parts[i] = p.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + p;
            }

            return string.Join("|", parts);
        }
    }
}
