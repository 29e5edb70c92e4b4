using System;
using System.Collections.Generic;
using WinLogAudit.Models;
using WinLogAudit.Parsers;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Collects SolarWinds Dameware evidence from Application-log events, from .log files in
    /// the Dameware Remote Support program folder and the DameWare Development data folder and
    /// from its registry key, then pairs connect and disconnect lines and keeps those in the
    /// requested period.
    /// </summary>
    internal static class GetSolarWindsDamewareSessions
    {
        private const string Software = "SolarWinds Dameware";

        public static List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning)
        {
            var sessions = new List<RemoteAccessSession>();

            try
            {
                RemoteToolEventLog.ReadApplicationEvents(Software, new[] { "SolarWinds Dameware", "DameWare Mini Remote Control" }, start, end, sessions, onWarning);
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[SolarWinds Dameware] Error reading Application log: " + ex.Message);
            }

            try
            {
                var reader = new TextLogSessionReader(Software, new[]
                {
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.ProgramFiles, "SolarWinds", "Dameware Remote Support"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.CommonApplicationData, "DameWare Development")
                }, new[] { "*.log" });
                sessions.AddRange(reader.GetSessions(start, end, onWarning));
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[SolarWinds Dameware] Error reading log files: " + ex.Message);
            }

            try
            {
                RemoteToolRegistry.ReadKeys(Software, sessions, onWarning,
                    @"HKLM\Software\SolarWinds\DameWare Remote Support");
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[SolarWinds Dameware] Error reading Registry: " + ex.Message);
            }

            // Pairing runs over every source together before trimming, so a disconnect can still
            // find its connect before out-of-range entries are removed.
            var paired = SessionCorrelator.PairDisconnects(sessions);
            return SessionCorrelator.TrimToRange(paired, start, end);
        }
    }
}
