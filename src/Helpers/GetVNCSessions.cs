using System;
using System.Collections.Generic;
using WinLogAudit.Models;
using WinLogAudit.Parsers;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Collects RealVNC, TightVNC and UltraVNC evidence from their registry keys in both hives
    /// and from .log files in their data, roaming and RealVNC program log folders, then pairs
    /// connect and disconnect lines and keeps those in the requested period.
    /// </summary>
    internal static class GetVNCSessions
    {
        private const string Software = "VNC";

        public static List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning)
        {
            var sessions = new List<RemoteAccessSession>();

            try
            {
                RemoteToolRegistry.ReadKeys(Software, sessions, onWarning,
                    @"HKCU\Software\RealVNC",
                    @"HKLM\Software\RealVNC",
                    @"HKCU\Software\TightVNC",
                    @"HKLM\Software\TightVNC",
                    @"HKCU\Software\UltraVNC",
                    @"HKLM\Software\UltraVNC");
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[VNC] Error reading Registry: " + ex.Message);
            }

            try
            {
                var reader = new TextLogSessionReader(Software, new[]
                {
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.CommonApplicationData, "RealVNC"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.CommonApplicationData, "TightVNC"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.CommonApplicationData, "UltraVNC"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.ProgramFiles, "RealVNC", "VNC5", "logs"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.ApplicationData, "RealVNC"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.ApplicationData, "TightVNC"),
                    TextLogSessionReader.FolderUnder(Environment.SpecialFolder.ApplicationData, "UltraVNC")
                }, new[] { "*.log" });
                sessions.AddRange(reader.GetSessions(start, end, onWarning));
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("[VNC] Error reading log files: " + ex.Message);
            }

            // Pairing runs over every source together before trimming, so a disconnect can still
            // find its connect before out-of-range entries are removed.
            var paired = SessionCorrelator.PairDisconnects(sessions);
            return SessionCorrelator.TrimToRange(paired, start, end);
        }
    }
}
