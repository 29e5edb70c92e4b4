using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WinLogAudit.Models;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Reads the Application-log events written by a remote-access tool's providers and turns
    /// each one into a session entry, classified as connect, disconnect or failed attempt from
    /// the words of its description. Shared by the tool helpers that log through the Application
    /// channel; pairing and trimming to the period are left to the caller.
    /// </summary>
    internal static class RemoteToolEventLog
    {
        /// <summary>
        /// Only a run of nine or more digits following "ID", "Client" or "Remote" counts as the
        /// remote identity, so ports and counts in the text are not taken as one.
        /// </summary>
        private static readonly Regex RegexRemoteId = new Regex(@"(?:ID|Client|Remote)[:\s]+(\d{9,})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex RegexIpAddress = new Regex(@"(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})", RegexOptions.Compiled);
        /// <summary>
        /// "session user", "user name", "username" and "account" may be followed by a colon or
        /// spaces; a bare "user" needs a colon or equals sign, so "user connected" gives no name.
        /// </summary>
        private static readonly Regex RegexUser = new Regex(@"(?:(?:session user|user name|username|account)[:\s]+|\buser\s*[:=]\s*)['""]?([^\s,'""]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Keywords are matched as substrings of the lower-cased description. Bare "ended" and
        /// "started" are left out because they would also hit "unattended" or "service started".
        /// </summary>
        private static readonly string[] FailedKeywords = { "fail", "denied", "rejected", "refused", "invalid password", "wrong password" };
        private static readonly string[] DisconnectKeywords = { "disconnect", "session end", "session stop", "connection end", "closed", "logged off", "logout" };
        private static readonly string[] ConnectKeywords = { "connect", "session start", "established", "accepted", "logged in", "login" };

        public static void ReadApplicationEvents(string software, string[] providers, DateTime start, DateTime end, List<RemoteAccessSession> sessions, Action<string> onWarning)
        {
            if (providers == null || providers.Length == 0 || sessions == null)
            {
                return;
            }

            try
            {
                // {"A", "B"} becomes "Provider[@Name='A' or @Name='B']"; ForEachEvent wraps it
                // with the System element and the time range itself.
                string filter = "Provider[" + string.Join(" or ", Array.ConvertAll(providers, p => "@Name='" + p + "'")) + "]";

                EventLogReaderHelper.ForEachEvent("Application", filter, start, end, record =>
                {
                    var session = new RemoteAccessSession
                    {
                        Software = software,
                        EventId = record.Id,
                        LogSource = "Application EventLog",
                        MachineName = record.MachineName ?? Environment.MachineName
                    };

                    string desc = EventLogReaderHelper.GetSafeEventDescription(record);
                    if (!string.IsNullOrEmpty(desc))
                    {
                        var idMatch = RegexRemoteId.Match(desc);
                        if (idMatch.Success)
                        {
                            session.RemoteId = idMatch.Groups[1].Value;
                        }

                        // The first dotted-quad in the text is taken as the remote address.
                        var ipMatch = RegexIpAddress.Match(desc);
                        if (ipMatch.Success)
                        {
                            session.RemoteIpAddress = ipMatch.Groups[1].Value;
                        }

                        var userMatch = RegexUser.Match(desc);
                        if (userMatch.Success)
                        {
                            session.UserName = userMatch.Groups[1].Value;
                        }

                        session.Details = desc;
                    }

                    // Keywords are matched in any case. Failure words are tested first because
                    // "connection failed" also holds "connect", and disconnect words before
                    // connect words because "disconnected" holds "connected". An event with none
                    // of them keeps its time as a start with status "Unknown", as AnyDesk does
                    // for event IDs it does not know.
                    string lower = (desc ?? string.Empty).ToLowerInvariant();
                    if (ContainsAny(lower, FailedKeywords))
                    {
                        session.IsFailedAttempt = true;
                        session.Status = "Failed";
                        session.StartTime = record.TimeCreated;
                    }
                    else if (ContainsAny(lower, DisconnectKeywords))
                    {
                        // A disconnect carries only an end time and is left for the caller's
                        // correlator to join with its connect.
                        session.Status = "Disconnected";
                        session.EndTime = record.TimeCreated;
                    }
                    else if (ContainsAny(lower, ConnectKeywords))
                    {
                        session.Status = "Connected";
                        session.StartTime = record.TimeCreated;
                    }
                    else
                    {
                        session.Status = "Unknown";
                        session.StartTime = record.TimeCreated;
                    }

                    sessions.Add(session);
                }, onWarning);
            }
            catch (Exception ex)
            {
                onWarning?.Invoke($"[{software}] Error reading Application log: {ex.Message}");
            }
        }

        private static bool ContainsAny(string text, string[] keywords)
        {
            foreach (var keyword in keywords)
            {
                if (text.IndexOf(keyword, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
