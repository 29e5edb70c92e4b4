/*
 * Collects MeshCentral remote-access sessions from two sources into one shared list: Application
 * event log records whose provider is MeshAgent or MeshCentral, and agent or server text logs
 * found at fixed paths or as .log and .txt files in known Mesh directories. Each event record
 * becomes one entry with a Connected, Disconnected or Unknown status. Each matching log line
 * becomes either a start entry or an end entry. Each source has its own try block, so a failure
 * reading the event log still lets the files be read. The combined list is then paired and trimmed
 * by SessionCorrelator before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

using System.Diagnostics.Eventing.Reader;
using WinLogAudit.Models;

namespace WinLogAudit.Helpers
{
    internal static class GetMeshCentralSessions
    {
        public static List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning)
        {
            var sessions = new List<RemoteAccessSession>();

            // 1. Windows Event Logs (Application logs for MeshAgent)
            try
            {
                // Only records from the two named providers reach the callback; the window and the
                // warning callback are passed through unchanged.
                EventLogReaderHelper.ForEachEvent(
                    "Application",
                    "Provider[@Name='MeshAgent' or @Name='MeshCentral']",
                    start,
                    end,
                    record =>
                    {
                        var session = new RemoteAccessSession
                        {
                            Software = "MeshCentral",
                            StartTime = record.TimeCreated,
                            EventId = record.Id,
                            LogSource = "Application EventLog",
                            MachineName = record.MachineName ?? Environment.MachineName
                        };

                        // When the description is null or empty, the extraction block is skipped
                        // and Details stays unset; the status checks below use ?., so such a
                        // record gets Unknown.
                        string description = EventLogReaderHelper.GetSafeEventDescription(record);
                        if (!string.IsNullOrEmpty(description))
                        {
                            // Extract Node/Remote ID
                            var nodeMatch = Regex.Match(description, @"node/([a-f0-9]{64})", RegexOptions.IgnoreCase);
                            if (nodeMatch.Success)
                            {
                                // Keeps the first 16 of the 64 hex characters plus "..." as
                                // RemoteId; the file parser stores the same 16-character prefix
                                // without the ellipsis as SessionKey instead.
                                session.RemoteId = nodeMatch.Groups[1].Value.Substring(0, 16) + "...";
                            }

                            // Extract User
                            var userMatch = Regex.Match(description, @"user[/:\s]+([^\s,]+)", RegexOptions.IgnoreCase);
                            if (userMatch.Success)
                            {
                                session.UserName = userMatch.Groups[1].Value;
                            }

                            // Extract IPv4
                            var ipMatch = Regex.Match(description, @"(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})");
                            if (ipMatch.Success)
                            {
                                session.RemoteIpAddress = ipMatch.Groups[1].Value;
                            }

                            session.Details = description;
                        }

                        // The check is case-sensitive, and "disconnected" is tested first because
                        // it contains "connected"; in the other order, every disconnect would be
                        // marked Connected.
                        if (description?.Contains("disconnected") == true || description?.Contains("closed") == true)
                        {
                            session.Status = "Disconnected";
                        }
                        else if (description?.Contains("connected") == true || description?.Contains("established") == true || description?.Contains("tunnel") == true)
                        {
                            session.Status = "Connected";
                        }
                        else
                        {
                            session.Status = "Unknown";
                        }

                        sessions.Add(session);
                    },
                    onWarning);
            }
            catch (Exception ex)
            {
                onWarning?.Invoke($"[MeshCentral] Error reading Application log: {ex.Message}");
            }

            // 2. Mesh Agent/Server Log Files
            try
            {
                // Candidate log files at fixed locations; a path that does not exist is skipped.
                var logFiles = new[]
                {
                    // MeshAgent logs
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Mesh Agent", "MeshAgent.log"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Mesh Agent", "MeshAgent.log"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MeshAgent", "MeshAgent.log"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MeshAgent", "agent.log"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MeshAgent", "MeshAgent-log.txt"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MeshAgent", "mesh.log"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MeshCentral", "MeshCentral.log"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Open Source Agent", "MeshAgent.log"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Open Source Agent", "MeshAgent.log"),
                    @"C:\Windows\Mesh Agent\MeshAgent.log",
                    @"C:\Windows\Mesh Agent\agent.log"
                };

                foreach (var logPath in logFiles)
                {
                    if (File.Exists(logPath))
                    {
                        ParseMeshAgentLogFile(logPath, start, end, sessions);
                    }
                }

                // Each directory that exists has its *.log and *.txt files listed through
                // SafeEnumerateFiles, which also receives onWarning.
                var meshDirs = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Mesh Agent"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Mesh Agent"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Open Source Agent"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Open Source Agent"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MeshAgent"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MeshCentral"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeshCentral"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeshCentral"),
                    @"C:\Windows\Mesh Agent"
                };

                foreach (var dir in meshDirs)
                {
                    if (Directory.Exists(dir))
                    {
                        foreach (var file in FileEncodingHelper.SafeEnumerateFiles(dir, "*.log", onWarning))
                        {
                            ParseMeshAgentLogFile(file, start, end, sessions);
                        }
                        foreach (var file in FileEncodingHelper.SafeEnumerateFiles(dir, "*.txt", onWarning))
                        {
                            ParseMeshAgentLogFile(file, start, end, sessions);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                onWarning?.Invoke($"[MeshCentral] Error reading log files: {ex.Message}");
            }

            // Event-log entries carry only StartTime, and file end entries carry only EndTime;
            // PairDisconnects receives them mixed in one list before the window is applied.
            return SessionCorrelator.TrimToRange(
                SessionCorrelator.PairDisconnects(sessions),
                start, end);
        }

        /// <summary>
        /// Matches a line-leading "yyyy-MM-dd HH:mm:ss" with an optional fraction; the date and
        /// time may be separated by any run of whitespace.
        /// </summary>
        private static readonly Regex RegexMeshTimestampIso = new Regex(@"^(\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2}(?:\.\d+)?)", RegexOptions.Compiled);
        /// <summary>
        /// Matches a bracketed "[yyyy-MM-ddTHH:mm:ss]" anywhere in the line, so text may come
        /// before it.
        /// </summary>
        private static readonly Regex RegexMeshTimestampBracket = new Regex(@"\[(\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d+)?)\]", RegexOptions.Compiled);
        /// <summary>
        /// Matches a line-leading "MM/dd/yyyy HH:mm:ss", month first, with no fraction.
        /// </summary>
        private static readonly Regex RegexMeshTimestampUs = new Regex(@"^(\d{2}/\d{2}/\d{4}\s+\d{2}:\d{2}:\d{2})", RegexOptions.Compiled);
        /// <summary>
        /// Matches exactly ten leading digits with an optional fraction, and it needs whitespace
        /// after them, so a bare number alone on a line does not match.
        /// </summary>
        private static readonly Regex RegexMeshTimestampUnix = new Regex(@"^(\d{10}(?:\.\d+)?)\s", RegexOptions.Compiled);
        private static readonly Regex RegexMeshIp = new Regex(@"(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})", RegexOptions.Compiled);
        private static readonly Regex RegexMeshNode = new Regex(@"node/([a-f0-9]{64})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Captures the token after "from" or "user", stopping at whitespace or '('; for example,
        /// "from alice (admin)" gives "alice".
        /// </summary>
        private static readonly Regex RegexMeshUser = new Regex(@"(?:from|user)[/:\s]+([^\s\(]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Only "user" is accepted here, so a "from" in a disconnect message is never taken as the
        /// user.
        /// </summary>
        private static readonly Regex RegexMeshUserDisconnect = new Regex(@"user[/:\s]+([^\s\(]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Adds one session per start or end line, in the window or not: GetSessions trims after
        /// pairing, so a start inside the window keeps an end logged after it. An unreadable file
        /// is skipped without a warning, and a line that throws is skipped on its own.
        /// </summary>
        private static void ParseMeshAgentLogFile(string filePath, DateTime start, DateTime end, List<RemoteAccessSession> sessions)
        {
            string[] lines;
            try
            {
                lines = FileEncodingHelper.ReadAllLines(filePath);
            }
            catch
            {
                return;
            }

            foreach (var line in lines)
            {
                try
                {
                    // Stripping a BOM, spaces and tabs first lets the ^-anchored patterns match
                    // the first line of a BOM-prefixed file and indented lines.
                    string cleanLine = line.TrimStart('\uFEFF', ' ', '\t');
                    DateTime timestamp;
                    
                    var matchIso = RegexMeshTimestampIso.Match(cleanLine);
                    if (!matchIso.Success)
                    {
                        // The bracket match is stored in matchIso, so both ISO-like forms share
                        // one parse path and the message-split logic below.
                        matchIso = RegexMeshTimestampBracket.Match(cleanLine);
                    }
                    
                    if (matchIso.Success)
                    {
                        // Turning 'T' into a space makes the bracket form fit the same formats.
                        // TryParseExact accepts either no fraction or exactly three fractional
                        // digits with a single separating space, so a line with other fraction
                        // lengths or wider spacing is skipped by the continue.
                        string timeStr = matchIso.Groups[1].Value.Replace('T', ' ').Trim();
                        if (!DateTime.TryParseExact(timeStr, new[] { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp))
                            continue;
                    }
                    else
                    {
                        var matchUs = RegexMeshTimestampUs.Match(cleanLine);
                        if (matchUs.Success)
                        {
                            string timeStr = matchUs.Groups[1].Value;
                            // A day above 12 in the first field fails this month-first format, and
                            // the line is skipped.
                            if (!DateTime.TryParseExact(timeStr, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp))
                                continue;
                        }
                        else
                        {
                            var matchUnix = RegexMeshTimestampUnix.Match(cleanLine);
                            if (matchUnix.Success)
                            {
                                string timeStr = matchUnix.Groups[1].Value;
                                if (!double.TryParse(timeStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double unixSeconds))
                                    continue;

                                // The value is read as seconds after the Unix epoch in UTC and
                                // converted to local time; for example, "1700000000.5 x" adds
                                // 1700000000.5 seconds to the epoch.
                                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                epoch = epoch.AddSeconds(unixSeconds);
                                timestamp = epoch.ToLocalTime();
                            }
                            else
                            {
                                // A line with none of the four timestamp forms is skipped, even
                                // when it contains session keywords.
                                continue;
                            }
                        }
                    }

                    // For the ISO and bracket formats the message starts after the first colon
                    // following the timestamp when that colon ends a single word, such as a level
                    // ("INFO:"), or else after a closing bracket; a colon further into the text
                    // ("for user: alice") belongs to the message. For the US and Unix formats the
                    // whole line, timestamp included, is the message.
                    int messageIndex = -1;
                    if (matchIso.Success)
                    {
                        int afterTimestamp = matchIso.Index + matchIso.Length;
                        int firstColon = cleanLine.IndexOf(':', afterTimestamp);
                        // For "<ts> INFO: desktop session", the text before the colon trims to
                        // "INFO", which has no space, so the message starts after the colon. For
                        // "<ts> desktop session for user: bob", the text is "desktop session for
                        // user", which has spaces, so the bracket fallback is tried instead.
                        if (firstColon >= 0 && cleanLine.Substring(afterTimestamp, firstColon - afterTimestamp).Trim().IndexOf(' ') < 0)
                        {
                            messageIndex = firstColon;
                        }
                        else
                        {
                            // In the bracket form, the match already includes its own ']', so this
                            // search finds a later bracket, such as the one closing "[agent]".
                            int closingBracket = cleanLine.IndexOf(']', matchIso.Index + matchIso.Length);
                            // A bracket that is the last character leaves messageIndex at -1, so
                            // the whole line becomes the message.
                            if (closingBracket >= 0 && closingBracket + 1 < cleanLine.Length)
                            {
                                messageIndex = closingBracket + 1;
                            }
                        }
                    }

                    // Substring(messageIndex + 1) drops the colon itself, or in the bracket case
                    // the character right after ']'.
                    string messageText = messageIndex >= 0 ? cleanLine.Substring(messageIndex + 1).Trim() : cleanLine.Trim();
                    // Lower-casing makes the keyword tests below case-insensitive, but the
                    // ConnectionType tests further down use the original text and are
                    // case-sensitive.
                    string lowerMsg = messageText.ToLowerInvariant();

                    bool isStart = lowerMsg.Contains("desktop session") || 
                                   lowerMsg.Contains("remote desktop") || 
                                   lowerMsg.Contains("tunnel established") || 
                                   lowerMsg.Contains("terminal session") ||
                                   lowerMsg.Contains("new session") ||
                                   lowerMsg.Contains("user connected");

                    bool isEnd = lowerMsg.Contains("session closed") || 
                                 lowerMsg.Contains("disconnected") || 
                                 lowerMsg.Contains("tunnel closed") ||
                                 lowerMsg.Contains("user disconnected");

                    // The start test runs first, so a line matching both lists is recorded as a
                    // start; for example, "desktop session disconnected" becomes Connected.
                    if (isStart)
                    {
                        var session = new RemoteAccessSession
                        {
                            Software = "MeshCentral",
                            StartTime = timestamp,
                            LogSource = "MeshAgent Log File",
                            EvidenceFilePath = filePath,
                            MachineName = Environment.MachineName,
                            Status = "Connected"
                        };

                        var userMatch = RegexMeshUser.Match(messageText);
                        if (userMatch.Success)
                        {
                            session.UserName = userMatch.Groups[1].Value;
                        }

                        var ipMatch = RegexMeshIp.Match(messageText);
                        if (ipMatch.Success)
                        {
                            session.RemoteIpAddress = ipMatch.Groups[1].Value;
                        }

                        var nodeMatch = RegexMeshNode.Match(messageText);
                        if (nodeMatch.Success)
                        {
                            // Only the first 16 hex characters are kept, and start and end entries
                            // use the same rule, so lines naming the same node get equal keys.
                            session.SessionKey = nodeMatch.Groups[1].Value.Substring(0, 16);
                        }

                        // ConnectionType is left unset when none of "Desktop", "Terminal", "Shell"
                        // or "Files" appears with that exact casing.
                        if (messageText.Contains("Desktop"))
                            session.ConnectionType = "Desktop";
                        else if (messageText.Contains("Terminal") || messageText.Contains("Shell"))
                            session.ConnectionType = "Terminal";
                        else if (messageText.Contains("Files"))
                            session.ConnectionType = "File Transfer";

                        session.Details = messageText;
                        sessions.Add(session);
                    }
                    else if (isEnd)
                    {
                        // End entries get EndTime but no StartTime or ConnectionType; they stand
                        // alone until PairDisconnects runs in GetSessions.
                        var session = new RemoteAccessSession
                        {
                            Software = "MeshCentral",
                            EndTime = timestamp,
                            LogSource = "MeshAgent Log File",
                            EvidenceFilePath = filePath,
                            MachineName = Environment.MachineName,
                            Status = "Disconnected"
                        };

                        var userMatch = RegexMeshUserDisconnect.Match(messageText);
                        if (userMatch.Success)
                        {
                            session.UserName = userMatch.Groups[1].Value;
                        }

                        var ipMatch = RegexMeshIp.Match(messageText);
                        if (ipMatch.Success)
                        {
                            session.RemoteIpAddress = ipMatch.Groups[1].Value;
                        }

                        var nodeMatch = RegexMeshNode.Match(messageText);
                        if (nodeMatch.Success)
                        {
                            session.SessionKey = nodeMatch.Groups[1].Value.Substring(0, 16);
                        }

                        session.Details = messageText;
                        sessions.Add(session);
                    }
                }
                catch { }
            }
        }
    }
}
