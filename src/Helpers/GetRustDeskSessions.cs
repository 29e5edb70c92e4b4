using System;
using System.Collections.Generic;
using WinLogAudit.Models;
using WinLogAudit.Parsers;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Collects RustDesk evidence from its registry key and from .log files in the roaming
    /// RustDesk folder, its log subfolder and the machine-wide RustDesk folder, then pairs connect
    /// and disconnect lines and keeps those in the requested period.
    /// </summary>
    internal static class GetRustDeskSessions
    {
        private const string Software = "RustDesk";

        public static List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning)
        {
            var sessions = new List<RemoteAccessSession>();

            try
            {
                RemoteToolRegistry.ReadKeys(Software, sessions, onWarning,
                    @"HKCU\Software\RustDesk");
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[RustDesk] Error reading Registry: " + ex.Message);
            }

            try
            {
                var reader = new TextLogSessionReader(Software, new[]
                {
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.ApplicationData, "RustDesk"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.ApplicationData, "RustDesk", "log"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.CommonApplicationData, "RustDesk")
                }, new[] { "*.log" });
                sessions.AddRange(reader.GetSessions(start, end, onWarning));
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[RustDesk] Error reading log files: " + ex.Message);
            }

            // Pairing runs over every source together before trimming, so a disconnect can still
            // find its connect before out-of-range entries are removed.
            var paired = SessionCorrelator.PairDisconnects(sessions);
            return SessionCorrelator.TrimToRange(paired, start, end);
        }
    }
}
