using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using WinLogAudit.Models;
using WinLogAudit.Parsers;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Collects TeamViewer evidence from Application-log events, the connection lists
    /// Connections.txt and Connections_incoming.txt, the TeamViewer13-15 log files and the
    /// recently-used-machines registry keys, then pairs connect and disconnect lines and keeps
    /// those in the requested period.
    /// </summary>
    internal static class GetTeamViewerSessions
    {
        private const string Software = "TeamViewer";

        public static List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning)
        {
            var sessions = new List<RemoteAccessSession>();

            try
            {
                RemoteToolEventLog.ReadApplicationEvents(Software, new[] { "TeamViewer" }, start, end, sessions, onWarning);
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[TeamViewer] Error reading Application log: " + ex.Message);
            }

            // Connection lists: each line is one whole session.
            try
            {
                ParseConnectionsFile(TextLogSessionReader.FolderUnder(Environment.SpecialFolder.ApplicationData, "TeamViewer", "Connections.txt"), "Outgoing", start, end, sessions, onWarning);
                ParseConnectionsFile(TextLogSessionReader.FolderUnder(Environment.SpecialFolder.ApplicationData, "TeamViewer", "Connections_incoming.txt"), "Incoming", start, end, sessions, onWarning);
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[TeamViewer] Error reading connection lists: " + ex.Message);
            }

            try
            {
                var reader = new TextLogSessionReader(Software,
                    new[] { TextLogSessionReader.FolderUnder(Environment.SpecialFolder.CommonApplicationData, "TeamViewer") },
                    new[] { "TeamViewer15_Logfile.log", "TeamViewer14_Logfile.log", "TeamViewer13_Logfile.log" });
                sessions.AddRange(reader.GetSessions(start, end, onWarning));
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[TeamViewer] Error reading log files: " + ex.Message);
            }

            try
            {
                RemoteToolRegistry.ReadKeys(Software, sessions, onWarning,
                    @"HKCU\Software\TeamViewer\RecentlyUsedMachines",
                    @"HKCU\Software\TeamViewer\RecentlyUsedMachines_Incoming");
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[TeamViewer] Error reading Registry: " + ex.Message);
            }

            // Pairing runs over every source together before trimming, so a disconnect can still
            // find its connect before out-of-range entries are removed.
            var paired = SessionCorrelator.PairDisconnects(sessions);
            return SessionCorrelator.TrimToRange(paired, start, end);
        }

        /// <summary>
        /// Reads a tab-separated connection list: partner ID, partner name, start, end
        /// (dd-MM-yyyy HH:mm:ss), local user, connection type and session GUID. Lines without a
        /// valid start, or whose span lies wholly outside the period, are skipped.
        /// </summary>
        private static void ParseConnectionsFile(string filePath, string direction, DateTime start, DateTime end, List<RemoteAccessSession> sessions, Action<string> onWarning)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;

            string[] lines;
            try
            {
                lines = FileEncodingHelper.ReadAllLines(filePath);
            }
            catch
            {
                onWarning?.Invoke("[TeamViewer] Failed to read connection list: " + filePath);
                return;
            }

            foreach (var rawLine in lines)
            {
                try
                {
                    var line = (rawLine ?? string.Empty).TrimStart('\uFEFF').Trim();
                    if (line.Length == 0) continue;

                    var parts = line.Split('\t');
                    for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();

                    // Some lists omit the partner name; when the second field is already a date,
                    // the remaining fields move up by one.
                    int offset = parts.Length > 1 && TryParseListTime(parts[1], out _) ? 0 : 1;
                    if (parts.Length < 3 + offset) continue;

                    if (!TryParseListTime(parts[1 + offset], out DateTime sessionStart)) continue;
                    DateTime? sessionEnd = null;
                    if (TryParseListTime(parts[2 + offset], out DateTime parsedEnd)) sessionEnd = parsedEnd;

                    if (sessionStart > end || (sessionEnd ?? sessionStart) < start) continue;

                    sessions.Add(new RemoteAccessSession
                    {
                        Software = Software,
                        RemoteId = parts[0],
                        RemoteHostName = offset == 1 ? NullIfEmpty(parts[1]) : null,
                        StartTime = sessionStart,
                        EndTime = sessionEnd,
                        LocalUserName = parts.Length > 3 + offset ? NullIfEmpty(parts[3 + offset]) : null,
                        ConnectionType = parts.Length > 4 + offset ? NullIfEmpty(parts[4 + offset]) : null,
                        SessionId = parts.Length > 5 + offset && parts[5 + offset].Length > 0 ? parts[5 + offset] : Guid.NewGuid().ToString(),
                        Direction = direction,
                        // A line without an end time is a session that was still open when the
                        // list was written.
                        Status = sessionEnd.HasValue ? "Disconnected" : "Connected",
                        LogSource = "TeamViewer " + Path.GetFileName(filePath),
                        EvidenceFilePath = filePath,
                        MachineName = Environment.MachineName,
                        Details = line
                    });
                }
                catch (Exception ex)
                {
                    onWarning?.Invoke("[TeamViewer] Parse error in " + filePath + ": " + ex.Message);
                }
            }
        }

        private static bool TryParseListTime(string text, out DateTime value)
        {
            return DateTime.TryParseExact(text, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
        }

        private static string NullIfEmpty(string text)
        {
            return string.IsNullOrEmpty(text) ? null : text;
        }
    }
}
