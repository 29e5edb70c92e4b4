using System;
using System.Collections.Generic;
using WinLogAudit.Models;
using WinLogAudit.Parsers;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Collects N-able Take Control evidence from Application-log events, from .log files in
    /// the GetSupportService, N-able Technologies and BeAnywhere Support Express folders and from
    /// its registry key, then pairs connect and disconnect lines and keeps those in the requested
    /// period.
    /// </summary>
    internal static class GetNableTakeControlSessions
    {
        private const string Software = "N-able Take Control";

        public static List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning)
        {
            var sessions = new List<RemoteAccessSession>();

            try
            {
                RemoteToolEventLog.ReadApplicationEvents(Software, new[] { "N-able Take Control", "Take Control Agent", "BeAnywhere", "GetSupportService" }, start, end, sessions, onWarning);
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[N-able Take Control] Error reading Application log: " + ex.Message);
            }

            try
            {
                var reader = new TextLogSessionReader(Software, new[]
                {
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.CommonApplicationData, "GetSupportService"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.CommonApplicationData, "N-able Technologies"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.ProgramFilesX86, "BeAnywhere Support Express")
                }, new[] { "*.log" });
                sessions.AddRange(reader.GetSessions(start, end, onWarning));
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[N-able Take Control] Error reading log files: " + ex.Message);
            }

            try
            {
                RemoteToolRegistry.ReadKeys(Software, sessions, onWarning,
                    @"HKLM\Software\N-able Technologies\Take Control");
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[N-able Take Control] Error reading Registry: " + ex.Message);
            }

            // Pairing runs over every source together before trimming, so a disconnect can still
            // find its connect before out-of-range entries are removed.
            var paired = SessionCorrelator.PairDisconnects(sessions);
            return SessionCorrelator.TrimToRange(paired, start, end);
        }
    }
}
