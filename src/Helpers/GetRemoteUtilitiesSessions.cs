using System;
using System.Collections.Generic;
using WinLogAudit.Models;
using WinLogAudit.Parsers;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Collects Remote Utilities evidence from its registry keys in both hives and from .log
    /// files in its roaming, host program and data folders, then pairs connect and disconnect
    /// lines and keeps those in the requested period.
    /// </summary>
    internal static class GetRemoteUtilitiesSessions
    {
        private const string Software = "Remote Utilities";

        public static List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning)
        {
            var sessions = new List<RemoteAccessSession>();

            try
            {
                RemoteToolRegistry.ReadKeys(Software, sessions, onWarning,
                    @"HKCU\Software\RemoteUtilities",
                    @"HKLM\Software\RemoteUtilities");
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[Remote Utilities] Error reading Registry: " + ex.Message);
            }

            try
            {
                var reader = new TextLogSessionReader(Software, new[]
                {
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.ApplicationData, "Remote Utilities"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.ProgramFiles, "Remote Utilities - Host"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.CommonApplicationData, "Remote Utilities")
                }, new[] { "*.log" });
                sessions.AddRange(reader.GetSessions(start, end, onWarning));
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[Remote Utilities] Error reading log files: " + ex.Message);
            }

            // Pairing runs over every source together before trimming, so a disconnect can still
            // find its connect before out-of-range entries are removed.
            var paired = SessionCorrelator.PairDisconnects(sessions);
            return SessionCorrelator.TrimToRange(paired, start, end);
        }
    }
}
