using System;
using System.Collections.Generic;
using WinLogAudit.Models;
using WinLogAudit.Parsers;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Collects Supremo evidence from Application-log events and from Supremo.log in the
    /// roaming and machine-wide SupremoRemoteDesktop folders, then pairs connect and disconnect
    /// lines and keeps those in the requested period.
    /// </summary>
    internal static class GetSupremoSessions
    {
        private const string Software = "Supremo";

        public static List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning)
        {
            var sessions = new List<RemoteAccessSession>();

            try
            {
                RemoteToolEventLog.ReadApplicationEvents(Software, new[] { "Supremo", "SupremoService" }, start, end, sessions, onWarning);
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[Supremo] Error reading Application log: " + ex.Message);
            }

            try
            {
                var reader = new TextLogSessionReader(Software, new[]
                {
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.ApplicationData, "SupremoRemoteDesktop"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.CommonApplicationData, "SupremoRemoteDesktop")
                }, new[] { "Supremo.log" });
                sessions.AddRange(reader.GetSessions(start, end, onWarning));
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[Supremo] Error reading log files: " + ex.Message);
            }

            // Pairing runs over every source together before trimming, so a disconnect can still
            // find its connect before out-of-range entries are removed.
            var paired = SessionCorrelator.PairDisconnects(sessions);
            return SessionCorrelator.TrimToRange(paired, start, end);
        }
    }
}
