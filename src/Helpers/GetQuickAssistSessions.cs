using System;
using System.Collections.Generic;
using WinLogAudit.Models;
using WinLogAudit.Parsers;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Collects Quick Assist evidence from the Remote Assistance registry key and from .log
    /// files in the Quick Assist app package folders and the machine-wide QuickAssist folder, then
    /// pairs connect and disconnect lines and keeps those in the requested period.
    /// </summary>
    internal static class GetQuickAssistSessions
    {
        private const string Software = "Quick Assist";

        public static List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning)
        {
            var sessions = new List<RemoteAccessSession>();

            try
            {
                RemoteToolRegistry.ReadKeys(Software, sessions, onWarning,
                    @"HKCU\Software\Microsoft\Windows\CurrentVersion\Remote Assistance");
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[Quick Assist] Error reading Registry: " + ex.Message);
            }

            try
            {
                // The package folder name carries a publisher suffix, so every folder
                // matching the wildcard is read.
                var reader = new TextLogSessionReader(Software, new[]
                {
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.LocalApplicationData, "Packages", "MicrosoftCorporationII.QuickAssist_*"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.CommonApplicationData, "Microsoft", "Windows", "QuickAssist")
                }, new[] { "*.log" });
                sessions.AddRange(reader.GetSessions(start, end, onWarning));
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[Quick Assist] Error reading log files: " + ex.Message);
            }

            // Pairing runs over every source together before trimming, so a disconnect can still
            // find its connect before out-of-range entries are removed.
            var paired = SessionCorrelator.PairDisconnects(sessions);
            return SessionCorrelator.TrimToRange(paired, start, end);
        }
    }
}
