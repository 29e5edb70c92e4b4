using System;
using System.Collections.Generic;
using WinLogAudit.Models;
using WinLogAudit.Parsers;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Collects ConnectWise Control (ScreenConnect) evidence from the ConnectWise and
    /// ScreenConnect uninstall registry keys and from .log files in the ScreenConnect program and
    /// data folders, then pairs connect and disconnect lines and keeps those in the requested
    /// period.
    /// </summary>
    internal static class GetConnectWiseControlSessions
    {
        private const string Software = "ScreenConnect";

        public static List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning)
        {
            var sessions = new List<RemoteAccessSession>();

            try
            {
                RemoteToolRegistry.ReadKeys(Software, sessions, onWarning,
                    @"HKLM\Software\ConnectWise",
                    @"HKLM\Software\Wow6432Node\ConnectWise",
                    @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\ScreenConnect*");
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[ScreenConnect] Error reading Registry: " + ex.Message);
            }

            try
            {
                var reader = new TextLogSessionReader(Software, new[]
                {
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.ProgramFilesX86, "ScreenConnect"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.CommonApplicationData, "ScreenConnect")
                }, new[] { "*.log" });
                sessions.AddRange(reader.GetSessions(start, end, onWarning));
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[ScreenConnect] Error reading log files: " + ex.Message);
            }

            // Pairing runs over every source together before trimming, so a disconnect can still
            // find its connect before out-of-range entries are removed.
            var paired = SessionCorrelator.PairDisconnects(sessions);
            return SessionCorrelator.TrimToRange(paired, start, end);
        }
    }
}
