/*
 * Collects AnyDesk remote-access sessions inside a start–end window from two sources: AnyDesk
 * entries in the Windows Application event log, and AnyDesk trace, log and connection_trace.txt
 * files under the machine-wide, roaming and local application data folders. Each event-log record
 * and each connection_trace.txt line becomes its own RemoteAccessSession. Trace files are instead
 * walked line by line as a small state machine: request lines open a current session, later lines
 * fill in its fields, and stop lines close it. All three parsers append to one shared list, which
 * is then run through SessionCorrelator.PairDisconnects and then SessionCorrelator.TrimToRange
 * before being returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Text.RegularExpressions;
using WinLogAudit.Models;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Holds no mutable state; the only shared members are the static readonly compiled regexes
    /// below, which every parse call reuses.
    /// </summary>
    internal static class GetAnyDeskSessions
    {
        /// <summary>
        /// Retrieves structured AnyDesk session data from both the Windows Event Logs and AnyDesk file traces.
        /// </summary>
        public static List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning, System.Threading.CancellationToken cancellationToken = default)
        {
            // Single accumulator shared by the event-log callback and both file parsers. Event-log
            // sessions go in first and file sessions after them, in scan order.
            var sessions = new List<RemoteAccessSession>();

            // 1. Read Event Log
            try
            {
                // The XPath filter keeps only records whose provider is AnyDesk. The start and end
                // bounds are handed to the helper, so the callback itself does no time check.
                // Per-record problems go to onWarning through the last argument.
                EventLogReaderHelper.ForEachEvent("Application", "Provider[@Name='AnyDesk']", start, end, record =>
                {
                    var session = new RemoteAccessSession
                    {
                        Software = "AnyDesk",
                        EventId = record.Id,
                        LogSource = "Application EventLog",
                        MachineName = record.MachineName ?? Environment.MachineName
                    };

                    string desc = EventLogReaderHelper.GetSafeEventDescription(record);
                    if (!string.IsNullOrEmpty(desc))
                    {
                        // Needs a label (ID, Client or Remote), then a colon or whitespace, then
                        // at least nine digits. For example "Remote: 123456789" gives RemoteId
                        // "123456789", while "ID: 1234" gives nothing.
                        var idMatch = RegexEventLogId.Match(desc);
                        if (idMatch.Success)
                        {
                            session.RemoteId = idMatch.Groups[1].Value;
                        }

                        // Takes the first dotted quad in the description. Each part is one to
                        // three digits and is not range-checked.
                        var ipMatch = RegexIpAddress.Match(desc);
                        if (ipMatch.Success)
                        {
                            session.RemoteIpAddress = ipMatch.Groups[1].Value;
                        }

                        session.Details = desc;
                    }

                    // Events 100 and 1 count as connects and events 101 and 2 as disconnects. A
                    // disconnect gets only EndTime and no StartTime. Connects and disconnects are
                    // not matched to each other here; each record stays a separate session until
                    // PairDisconnects runs.
                    if (record.Id == 100 || record.Id == 1)
                    {
                        session.Status = "Connected";
                        session.StartTime = record.TimeCreated;
                    }
                    else if (record.Id == 101 || record.Id == 2)
                    {
                        session.Status = "Disconnected";
                        session.EndTime = record.TimeCreated;
                    }
                    else
                    {
                        // Any other event ID is still kept and stamped with its time as a start,
                        // so it still carries a time.
                        session.Status = "Unknown";
                        session.StartTime = record.TimeCreated;
                    }

                    sessions.Add(session);
                }, onWarning);
            }
            catch (Exception ex)
            {
                // An event-log failure is reported, and the file scan below still runs.
                onWarning?.Invoke($"[AnyDesk] Error reading Application log: {ex.Message}");
            }

            // 2. Read AnyDesk file traces
            try
            {
                // Fixed paths checked first: trace files in the machine-wide and per-user AnyDesk
                // folders, plus connection_trace.txt in roaming app data. Missing files are
                // skipped.
                var candidateFiles = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AnyDesk", "ad_svc.trace"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AnyDesk", "ad.trace"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnyDesk", "ad.trace"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AnyDesk", "service.trace"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AnyDesk", "connection_trace.txt")
                };

                foreach (var filePath in candidateFiles)
                {
                    if (File.Exists(filePath))
                    {
                        // The file name alone picks the parser. connection_trace.txt uses the
                        // whitespace-separated format; every other file uses the trace state
                        // machine.
                        if (Path.GetFileName(filePath).Equals("connection_trace.txt", StringComparison.OrdinalIgnoreCase))
                        {
                            ParseAnyDeskConnectionTraceFile(filePath, start, end, sessions);
                        }
                        else
                        {
                            ParseAnyDeskTraceFile(filePath, start, end, sessions);
                        }
                    }
                }

                // Second pass: every file in the three AnyDesk folders whose name matches
                // *.trace*, *.log* or connection_trace.txt, found through SafeEnumerateFiles,
                // which also receives the warning callback and the token.
                var directories = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AnyDesk"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AnyDesk"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnyDesk")
                };

                foreach (var dir in directories)
                {
                    if (Directory.Exists(dir))
                    {
                        foreach (var file in FileEncodingHelper.SafeEnumerateFiles(dir, "*.trace*", onWarning, cancellationToken))
                        {
                            // Checked once per file, so a cancellation takes effect between files,
                            // not partway through one. The OperationCanceledException is excluded
                            // by the catch filter and reaches the caller.
                            cancellationToken.ThrowIfCancellationRequested();
                            ParseAnyDeskTraceFile(file, start, end, sessions);
                        }
                        foreach (var file in FileEncodingHelper.SafeEnumerateFiles(dir, "*.log*", onWarning, cancellationToken))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            ParseAnyDeskTraceFile(file, start, end, sessions);
                        }
                        foreach (var file in FileEncodingHelper.SafeEnumerateFiles(dir, "connection_trace.txt", onWarning, cancellationToken))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            ParseAnyDeskConnectionTraceFile(file, start, end, sessions);
                        }
                    }
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // An error in any file stops the rest of the file scan, but sessions already
                // collected are still correlated and returned. A cancellation is not an error and
                // reaches the caller.
                onWarning?.Invoke($"[AnyDesk] Error reading log files: {ex.Message}");
            }

            // Correlation runs over everything collected, including sessions gathered before a
            // file error stopped the scan. Trimming to the window is the last step.
            var finalSessions = SessionCorrelator.PairDisconnects(sessions);
            return SessionCorrelator.TrimToRange(finalSessions, start, end);
        }

        /// <summary>
        /// Parses lines whose whitespace-separated tokens are: a direction word, a yyyy-MM-dd date
        /// (optionally ending in a comma), an HH:mm time, and the remote identifier as the last
        /// token. Times have minute precision, so seconds are always zero. A failure inside one
        /// line only skips that line, but a failure in ReadAllLines escapes to GetSessions and ends
        /// the rest of the file scan.
        /// </summary>
        private static void ParseAnyDeskConnectionTraceFile(string filePath, DateTime start, DateTime end, List<RemoteAccessSession> sessions)
        {
            var lines = FileEncodingHelper.ReadAllLines(filePath);
            foreach (var line in lines)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    var parts = RegexWhitespace.Split(line.Trim());
                    // Fewer than four tokens cannot hold direction, date, time and remote, so the
                    // line is skipped. With exactly four tokens the remote is the fourth token.
                    if (parts.Length < 4) continue;

                    var direction = parts[0];
                    var dateStr = parts[1].TrimEnd(',');
                    var timeStr = parts[2];

                    if (!DateTime.TryParseExact(dateStr + " " + timeStr, "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var eventTime))
                        continue;

                    // Both bounds are inclusive: a line stamped exactly at start or end is kept.
                    if (eventTime < start || eventTime > end) continue;

                    var remote = parts[parts.Length - 1];

                    // Any direction token containing "incoming" (case-insensitive) counts as
                    // incoming. Every other token, including an unrecognised one, is treated as
                    // outgoing.
                    bool isIncoming = direction.IndexOf("incoming", StringComparison.OrdinalIgnoreCase) >= 0;

                    var session = new RemoteAccessSession
                    {
                        Software = "AnyDesk",
                        StartTime = eventTime,
                        LogSource = "AnyDesk connection_trace.txt",
                        MachineName = Environment.MachineName,
                        RemoteId = remote,
                        Status = isIncoming ? "Connected (Incoming)" : "Connected (Outgoing)",
                        Direction = isIncoming ? "Incoming" : "Outgoing",
                        Details = line.Trim(),
                        EvidenceFilePath = filePath
                    };

                    sessions.Add(session);
                }
                catch
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Tracks at most one open session per file in currentSession. An outgoing request or a
        /// backend incoming request opens a new one and first stores the previous one unclosed.
        /// Later lines fill in ID, address, OS, version, user, host and byte counts. A stop or
        /// disconnect line sets EndTime, stores the session and clears it. Sessions never carry
        /// over between files, because each call starts with no open session.
        /// </summary>
        private static void ParseAnyDeskTraceFile(string filePath, DateTime start, DateTime end, List<RemoteAccessSession> sessions)
        {
            var lines = FileEncodingHelper.ReadAllLines(filePath);

            // Pre-normalize whitespace in all lines once
            for (int k = 0; k < lines.Length; k++)
                lines[k] = RegexMultiWhitespace.Replace(lines[k], " ");

            RemoteAccessSession currentSession = null;
            // Set by every line with a full date. Only bare-time lines read it, so it always holds
            // the date of the most recent dated line.
            DateTime? currentDatePart = null; // fallback date carried forward when a line contains only a bare time

            foreach (var line in lines)
            {
                try
                {
                    // Timestamp formats are tried in a fixed order, and the first pattern that
                    // matches anywhere in the line wins. If that match fails TryParseExact (for
                    // example month 13), the whole line is skipped and the later formats are not
                    // tried.
                    DateTime eventTime = default;
                    bool timeFound = false;

                    var dateTimeMatch = RegexDataHora.Match(line);
                    if (dateTimeMatch.Success)
                    {
                        if (!DateTime.TryParseExact(dateTimeMatch.Groups[1].Value + " " + dateTimeMatch.Groups[2].Value, "yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out eventTime))
                            continue;
                        timeFound = true;
                        currentDatePart = eventTime.Date;
                    }
                    else
                    {
                        // Same as the first format but with a comma between date and time, for
                        // example "yyyy-MM-dd, HH:mm:ss.fff".
                        var commaDateMatch = RegexDataHoraVirgula.Match(line);
                        if (commaDateMatch.Success)
                        {
                            if (!DateTime.TryParseExact(commaDateMatch.Groups[1].Value + " " + commaDateMatch.Groups[2].Value, "yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out eventTime))
                                continue;
                            timeFound = true;
                            currentDatePart = eventTime.Date;
                        }
                        else
                        {
                            var europeanMatch = RegexDataHoraEuropeia.Match(line);
                            if (europeanMatch.Success)
                            {
                                // Treats the day-first "dd.MM.yyyy HH:mm:ss" form by reordering
                                // groups 3, 2 and 1 into "yyyy-MM-dd". This format has no
                                // milliseconds.
                                if (!DateTime.TryParseExact(europeanMatch.Groups[3].Value + "-" + europeanMatch.Groups[2].Value + "-" + europeanMatch.Groups[1].Value + " " + europeanMatch.Groups[4].Value, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out eventTime))
                                    continue;
                                timeFound = true;
                                currentDatePart = eventTime.Date;
                            }
                            else if (currentDatePart != null)
                            {
                                var timeOnlyMatch = RegexApenaHora.Match(line);
                                if (timeOnlyMatch.Success &&
                                    DateTime.TryParseExact(currentDatePart.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " " + timeOnlyMatch.Groups[1].Value, "yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out eventTime))
                                {
                                    timeFound = true;
                                }
                            }
                        }
                    }

                    // A line without a usable timestamp is dropped before classification, so it
                    // can neither open, enrich nor close a session.
                    if (!timeFound)
                        continue;

                    // Out-of-window lines are dropped before classification. If a session's stop
                    // line falls outside the window, the session stays open until another opener
                    // replaces it or the file ends.
                    if (eventTime < start || eventTime > end)
                        continue;

                    // 1. Attempting OUTGOING connection
                    var outgoingReqMatch = RegexPedidoSaida.Match(line);
                    if (outgoingReqMatch.Success)
                    {
                        // A new outgoing request replaces any open session, which is stored as it
                        // stands with no EndTime.
                        if (currentSession != null) sessions.Add(currentSession);
                        currentSession = new RemoteAccessSession
                        {
                            Software = "AnyDesk",
                            StartTime = eventTime,
                            LogSource = "AnyDesk Trace File",
                            MachineName = Environment.MachineName,
                            RemoteId = outgoingReqMatch.Groups[1].Value,
                            Status = "Connecting (Outgoing)",
                            Direction = "Outgoing",
                            Details = line.Trim(),
                            EvidenceFilePath = filePath
                        };
                        continue;
                    }

                    // 2. Incoming connection indication
                    var incomingMatch = RegexLigacaoEntrada.Match(line);
                    if (incomingMatch.Success)
                    {
                        // Unlike the two request rules, an incoming-connection line opens a
                        // session only when none is open. Otherwise it turns the open session into
                        // an incoming one and fills the address and port only if they are still
                        // empty.
                        if (currentSession == null)
                        {
                            currentSession = new RemoteAccessSession
                            {
                                Software = "AnyDesk",
                                StartTime = eventTime,
                                LogSource = "AnyDesk Trace File",
                                MachineName = Environment.MachineName,
                                RemoteIpAddress = incomingMatch.Groups[1].Value,
                                RemotePort = incomingMatch.Groups[2].Value,
                                Status = "Incoming",
                                Direction = "Incoming",
                                Details = line.Trim(),
                                EvidenceFilePath = filePath
                            };
                        }
                        else
                        {
                            currentSession.Status = "Incoming";
                            currentSession.Direction = "Incoming";
                            if (string.IsNullOrEmpty(currentSession.RemoteIpAddress))
                                currentSession.RemoteIpAddress = incomingMatch.Groups[1].Value;
                            if (string.IsNullOrEmpty(currentSession.RemotePort))
                                currentSession.RemotePort = incomingMatch.Groups[2].Value;
                        }
                        continue;
                    }

                    // 3. Backend incoming session request
                    var incomingRequestMatch = RegexPedidoEntradaBackend.Match(line);
                    if (incomingRequestMatch.Success)
                    {
                        // Opens a session the same way as an outgoing request. The captured ID is
                        // the last digits in parentheses after "Incoming session request:".
                        if (currentSession != null) sessions.Add(currentSession);
                        currentSession = new RemoteAccessSession
                        {
                            Software = "AnyDesk",
                            StartTime = eventTime,
                            LogSource = "AnyDesk Trace File",
                            MachineName = Environment.MachineName,
                            RemoteId = incomingRequestMatch.Groups[1].Value,
                            Status = "Connecting (Incoming)",
                            Direction = "Incoming",
                            Details = line.Trim(),
                            EvidenceFilePath = filePath
                        };
                        continue;
                    }

                    // 4. Confirm outgoing request receipt
                    var outgoingConfirmedMatch = RegexPedidoSaidaConfirmado.Match(line);
                    if (outgoingConfirmedMatch.Success)
                    {
                        // The confirmation only fills RemoteId when it is still empty, so the ID
                        // from the request line wins.
                        if (currentSession != null && string.IsNullOrEmpty(currentSession.RemoteId))
                            currentSession.RemoteId = outgoingConfirmedMatch.Groups[1].Value;
                        continue;
                    }

                    // 5. Client-ID assignment
                    var clientIdMatch = RegexClientId.Match(line);
                    if (clientIdMatch.Success)
                    {
                        // The Client-ID number is used only as a fallback RemoteId. The
                        // fingerprint group is captured but not read.
                        if (currentSession != null && string.IsNullOrEmpty(currentSession.RemoteId))
                            currentSession.RemoteId = clientIdMatch.Groups[1].Value;
                        continue;
                    }

                    // 6. Incoming login from relay
                    var loginMatch = RegexLoginRelay.Match(line);
                    if (loginMatch.Success)
                    {
                        if (currentSession != null)
                        {
                            // A relay login overwrites address and port unconditionally, unlike
                            // the incoming-connection rule.
                            currentSession.RemoteIpAddress = loginMatch.Groups[1].Value;
                            currentSession.RemotePort = loginMatch.Groups[2].Value;
                        }
                        continue;
                    }

                    // 7. Remote OS details
                    var osMatch = RegexSoRemoto.Match(line);
                    if (osMatch.Success)
                    {
                        if (currentSession != null) currentSession.RemoteOS = osMatch.Groups[1].Value;
                        continue;
                    }

                    // 8. Remote Version
                    var versionMatch = RegexVersaoRemota.Match(line);
                    if (versionMatch.Success)
                    {
                        if (currentSession != null) currentSession.RemoteVersion = versionMatch.Groups[1].Value;
                        continue;
                    }

                    // 9. Authentication/Unattended mode
                    if (RegexSessaoNaoVigiada.Match(line).Success)
                    {
                        if (currentSession != null) currentSession.AuthenticationType = "Unattended";
                        continue;
                    }

                    // 10. Session User / Account
                    var userMatch = RegexUtilizadorSessao.Match(line);
                    if (userMatch.Success)
                    {
                        var userCandidate = userMatch.Groups[1].Value;
                        // The first accepted user name wins. Candidates containing "anydesk" in
                        // any case are rejected, and later lines can still supply a name.
                        if (currentSession != null && string.IsNullOrEmpty(currentSession.LocalUserName)
                            && userCandidate.IndexOf("anydesk", StringComparison.OrdinalIgnoreCase) < 0)
                            currentSession.LocalUserName = userCandidate;
                        continue;
                    }

                    // 11. Remote Host / Device Name
                    var remoteNameMatch = RegexNomeRemoto.Match(line);
                    if (remoteNameMatch.Success)
                    {
                        if (currentSession != null && string.IsNullOrEmpty(currentSession.RemoteHostName))
                            currentSession.RemoteHostName = remoteNameMatch.Groups[1].Value;
                        continue;
                    }

                    // 12. Bytes transmitted / received
                    var bytesMatches = RegexBytes.Matches(line);
                    // Joins every amount found on the line. For example "sent: 1,024 bytes
                    // received: 2 KB" gives "1,024 bytes, 2 KB". A later matching line replaces
                    // the value instead of adding to it.
                    if (bytesMatches.Count > 0)
                    {
                        var bytesList = new List<string>();
                        foreach (Match m in bytesMatches) bytesList.Add(m.Groups[1].Value);
                        if (currentSession != null)
                            currentSession.BytesTransferred = string.Join(", ", bytesList);
                        continue;
                    }

                    // 13. Session successfully established
                    if (line.Contains("app.frontend_session - Session started.") || line.Contains("app.backend_session - Session started"))
                    {
                        if (currentSession != null)
                        {
                            currentSession.StartTime = eventTime;
                            // A session counts as incoming if either Status or Direction says so;
                            // anything else becomes outgoing.
                            currentSession.Status = (currentSession.Status == "Incoming" || currentSession.Direction == "Incoming") ? "Connected (Incoming)" : "Connected (Outgoing)";
                        }
                        continue;
                    }

                    // 14. Session Ended / Stopped
                    if (line.Contains("app.frontend_session - Session stopped.") || line.Contains("app.backend_session - Session stopped"))
                    {
                        // Closing stores the session in the list and clears currentSession, so a
                        // later enrichment line with no new opener changes nothing.
                        if (currentSession != null)
                        {
                            currentSession.EndTime = eventTime;
                            currentSession.Status = "Ended";
                            sessions.Add(currentSession);
                            currentSession = null;
                        }
                        continue;
                    }

                    // 15. Legacy status markers
                    if (line.Contains("Incoming session") || line.Contains("Connection established") || line.Contains("Session started"))
                    {
                        // Legacy start markers mark the open session as incoming. An ID written as
                        // digits followed by "@ad" fills RemoteId if it is still empty.
                        if (currentSession != null)
                        {
                            currentSession.Status = "Incoming";

                            var anyDeskIdMatch = RegexLegacyAnyDeskId.Match(line);
                            if (anyDeskIdMatch.Success && string.IsNullOrEmpty(currentSession.RemoteId))
                            {
                                currentSession.RemoteId = anyDeskIdMatch.Groups[1].Value;
                            }
                        }
                        continue;
                    }

                    if (line.Contains("Outgoing session"))
                    {
                        if (currentSession != null)
                        {
                            currentSession.Status = "Connecting (Outgoing)";
                        }
                        continue;
                    }

                    // Plain substring checks, case-sensitive, so any line containing
                    // "Disconnected" closes the open session.
                    if (line.Contains("Session ended") || line.Contains("Connection closed") || line.Contains("Disconnected"))
                    {
                        if (currentSession != null)
                        {
                            currentSession.EndTime = eventTime;
                            currentSession.Status = "Disconnected";
                            sessions.Add(currentSession);
                            currentSession = null;
                        }
                        continue;
                    }

                    // Matches "request accepted", or " accepted" together with "connection"
                    // anywhere in the line, in any case. The first run of nine or more digits on
                    // the line becomes RemoteId if none is set yet.
                    if (line.IndexOf("request accepted", StringComparison.OrdinalIgnoreCase) >= 0
                        || (line.IndexOf(" accepted", StringComparison.OrdinalIgnoreCase) >= 0 && line.IndexOf("connection", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        if (currentSession != null)
                        {
                            currentSession.StartTime = eventTime;
                            currentSession.Status = "Connected (Incoming)";
                            var anyDeskIdMatch = RegexAnyDeskIdSimple.Match(line);
                            if (anyDeskIdMatch.Success && string.IsNullOrEmpty(currentSession.RemoteId))
                            {
                                currentSession.RemoteId = anyDeskIdMatch.Groups[1].Value;
                            }
                        }
                        continue;
                    }

                    if (line.IndexOf("new session", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (currentSession != null)
                        {
                            currentSession.StartTime = eventTime;
                            currentSession.Status = "Connected";
                        }
                        continue;
                    }

                    // Generic login lines mark the session connected and take the first dotted
                    // quad as the address, but only if none was recorded yet.
                    if (line.IndexOf("logged in", StringComparison.OrdinalIgnoreCase) >= 0 && !RegexLoginRelay.IsMatch(line))
                    {
                        if (currentSession != null)
                        {
                            currentSession.Status = "Connected";
                            var ipMatch = RegexIpAddress.Match(line);
                            if (ipMatch.Success && string.IsNullOrEmpty(currentSession.RemoteIpAddress))
                            {
                                currentSession.RemoteIpAddress = ipMatch.Groups[1].Value;
                            }
                        }
                        continue;
                    }
                }
                catch
                {
                    // Any exception on a single line skips only that line; the open session and
                    // the carried date are kept.
                    continue;
                }
            }

            // A session still open at end of file is stored without EndTime.
            if (currentSession != null)
            {
                sessions.Add(currentSession);
            }
        }

        /// <summary>
        /// The four timestamp shapes, in the order they are tried: ISO date with milliseconds, the
        /// same with a comma, day-first dotted date, and a bare time with milliseconds at the start
        /// of the line.
        /// </summary>
        private static readonly Regex RegexDataHora = new Regex(@"(\d{4}-\d{2}-\d{2})\s+(\d{2}:\d{2}:\d{2}\.\d{3})", RegexOptions.Compiled);
        private static readonly Regex RegexDataHoraVirgula = new Regex(@"(\d{4}-\d{2}-\d{2}),\s*(\d{2}:\d{2}:\d{2}\.\d{3})", RegexOptions.Compiled);
        private static readonly Regex RegexDataHoraEuropeia = new Regex(@"(\d{2})\.(\d{2})\.(\d{4})\s+(\d{2}:\d{2}:\d{2})", RegexOptions.Compiled);
        private static readonly Regex RegexApenaHora = new Regex(@"^\s*(\d{2}:\d{2}:\d{2}\.\d{3})", RegexOptions.Compiled);

        /// <summary>
        /// Captures the numeric address and a word in parentheses; only the address group is read.
        /// </summary>
        private static readonly Regex RegexPedidoSaida = new Regex(@"Sending a connection request for address (\d+)\s*\((\w+)\)", RegexOptions.Compiled);
        private static readonly Regex RegexPedidoSaidaConfirmado = new Regex(@"Received outgoing connection request for address (\d+)\s*\((\w+)\)", RegexOptions.Compiled);
        private static readonly Regex RegexClientId = new Regex(@"Client-ID:\s*(\d+)\s*\(FPR:\s*([0-9a-fA-F]+)\)", RegexOptions.Compiled);
        private static readonly Regex RegexLoginRelay = new Regex(@"Logged in from ([\d\.]+):(\d+) on relay (\w+)", RegexOptions.Compiled);
        /// <summary>
        /// Captures the bracketed address and port that come before "Incoming connection.".
        /// </summary>
        private static readonly Regex RegexLigacaoEntrada = new Regex(@"\[([\d\.]+):(\d+)\]\s*Incoming connection\.", RegexOptions.Compiled);
        private static readonly Regex RegexPedidoEntradaBackend = new Regex(@"Incoming session request:\s*.*?\((\d+)\)", RegexOptions.Compiled);

        private static readonly Regex RegexSoRemoto = new Regex(@"Remote OS:\s*(\w+)", RegexOptions.Compiled);
        private static readonly Regex RegexVersaoRemota = new Regex(@"Remote version:\s*([\d\.]+)", RegexOptions.Compiled);
        private static readonly Regex RegexSessaoNaoVigiada = new Regex(@"Unattended support", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The value after the label runs until whitespace, a comma or a quote, and an optional
        /// opening quote is skipped.
        /// </summary>
        private static readonly Regex RegexUtilizadorSessao = new Regex(@"(?:session user|user name|username|account)[:\s]+['""]?([^\s,'""]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex RegexWhitespace = new Regex(@"\s+", RegexOptions.Compiled);
        private static readonly Regex RegexMultiWhitespace = new Regex(@"\s{2,}", RegexOptions.Compiled);

        /// <summary>
        /// Host names may contain word characters, dots, hyphens and backslashes.
        /// </summary>
        private static readonly Regex RegexNomeRemoto = new Regex(@"(?:remote computer|remote host|host name|hostname|PC name)[:\s]+['""]?([\w\.\-\\]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex RegexBytes = new Regex(@"(?:sent|received|transferred)[:\s]+(\d[\d\.,]*\s*(?:bytes|KB|MB|GB))", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The nine-digit minimum keeps short numbers such as event IDs or ports from being taken
        /// as an ID.
        /// </summary>
        private static readonly Regex RegexEventLogId = new Regex(@"(?:ID|Client|Remote)[:\s]+(\d{9,})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Four one-to-three-digit parts; values above 255 still match.
        /// </summary>
        private static readonly Regex RegexIpAddress = new Regex(@"(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})", RegexOptions.Compiled);
        private static readonly Regex RegexLegacyAnyDeskId = new Regex(@"(\d{9,})@ad", RegexOptions.Compiled);
        /// <summary>
        /// Any run of nine or more digits, with no label required.
        /// </summary>
        private static readonly Regex RegexAnyDeskIdSimple = new Regex(@"(\d{9,})", RegexOptions.Compiled);
    }
}
