/*
 * Collects Chrome Remote Desktop activity for a time range into RemoteAccessSession records from
 * three sources: Application event log records from a set of provider names, native messaging host
 * subkeys in the registry, and *.log and *.txt files under Google\Chrome Remote Desktop folders.
 * GetSessions runs the three readers in turn, each appending to one shared list, then passes that
 * list through SessionCorrelator.PairDisconnects and TrimToRange. Event log records are merged per
 * session key, so several records can build one session, while each matching log file line becomes
 * its own record holding either a start or an end time. Registry and file errors are caught and
 * passed to the optional onWarning callback.
 */
namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Retrieves Chrome Remote Desktop session data from multiple sources:
    /// Event Logs (provider "chromoting"), local log files under
    /// %LOCALAPPDATA%/%APPDATA%/ProgramData\Google\Chrome Remote Desktop,
    /// and registry presence indicators.
    /// </summary>
    public static class GetChromeRemoteDesktopSessions
    {
        // chromoting provider known names across CRD host versions
        private static readonly string[] ProviderNames =
        {
            "chromoting",
            "Chrome Remote Desktop Host",
            "chrome_remote_desktop",
            "remoting_host"
        };

        /// <summary>
        /// Event log records are read only from this channel, filtered by the provider XPath built
        /// in GetSessionsFromEventLog.
        /// </summary>
        private const string LogChannelName = "Application";
        /// <summary>
        /// Event IDs with fixed meaning in ProcessEventLogRecord: 1 sets the start time and
        /// "Connected", 2 sets the end time and "Disconnected", and 4 is searched for an IP
        /// address, connection type and host name.
        /// </summary>
        private const int EventClientConnected = 1;
        private const int EventClientDisconnected = 2;
        private const int EventChannelInfo = 4;

        /// <summary>
        /// Gets Chrome Remote Desktop sessions from all sources.
        /// </summary>
        public static System.Collections.Generic.List<WinLogAudit.Models.RemoteAccessSession> GetSessions(
            System.DateTime start,
            System.DateTime end,
            System.Action<string> onWarning)
        {
            // Shared output list. The event log, registry and file readers append to it in that
            // order before correlation.
            System.Collections.Generic.List<WinLogAudit.Models.RemoteAccessSession> sessions = new System.Collections.Generic.List<WinLogAudit.Models.RemoteAccessSession>();

            GetSessionsFromEventLog(start, end, sessions, onWarning);
            // The registry step adds a presence marker stamped with the current time, not a real
            // session, and only when that time lies inside the range.
            GetRegistryIndicator(start, end, sessions, onWarning);
            GetSessionsFromLogFiles(start, end, sessions, onWarning);

            // Correlation sees every record from all three sources together, including registry
            // markers that have no end time.
            System.Collections.Generic.List<WinLogAudit.Models.RemoteAccessSession> paired = SessionCorrelator.PairDisconnects(sessions);
            return SessionCorrelator.TrimToRange(paired, start, end);
        }

        private static void GetSessionsFromEventLog(
            System.DateTime start,
            System.DateTime end,
            System.Collections.Generic.List<WinLogAudit.Models.RemoteAccessSession> sessions,
            System.Action<string> onWarning)
        {
            // With the four names this yields "Provider[@Name='chromoting'] or
            // Provider[@Name='Chrome Remote Desktop Host'] or ...", which is wrapped in
            // parentheses as one XPath predicate.
            string filter = string.Join(" or ", System.Array.ConvertAll(ProviderNames, (string p) => "Provider[@Name='" + p + "']"));
            string xPath = "(" + filter + ")";

            // Keyed by the chromoting_ftl id found in a record's text, or by the record id, so
            // records that share an id update one session object.
            System.Collections.Generic.Dictionary<string, WinLogAudit.Models.RemoteAccessSession> sessionMap = new System.Collections.Generic.Dictionary<string, WinLogAudit.Models.RemoteAccessSession>();

            WinLogAudit.Helpers.EventLogReaderHelper.ForEachEvent(LogChannelName, xPath, start, end, delegate (System.Diagnostics.Eventing.Reader.EventRecord record)
            {
                ProcessEventLogRecord(record, sessionMap);
            }, onWarning);

            // Sessions are copied out only after every record has been processed, so each holds
            // all the details merged into it.
            sessions.AddRange(sessionMap.Values);
            // The count covers only records that passed the filters in ProcessEventLogRecord, so
            // provider matches that were filtered out still produce this warning.
            if (sessionMap.Count == 0 && onWarning != null)
            {
                onWarning("[Chrome RDP] No Event Log records matched known CRD provider patterns in this interval.");
            }
        }

        private static void GetRegistryIndicator(
            System.DateTime start,
            System.DateTime end,
            System.Collections.Generic.List<WinLogAudit.Models.RemoteAccessSession> sessions,
            System.Action<string> onWarning)
        {
            System.DateTime now = System.DateTime.Now;
            // The registry holds no history, and the marker's StartTime is "now", so outside a
            // range containing the present moment it would not belong in the results.
            if (now < start || now > end)
                return;

            try
            {
                // Check HKCU\Software\Google\Chrome\NativeMessagingHosts and HKLM counterpart
                // for Chrome Remote Desktop native messaging host registration
                Microsoft.Win32.RegistryKey[] roots = new[]
                {
                    Microsoft.Win32.Registry.CurrentUser,
                    Microsoft.Win32.Registry.LocalMachine
                };

                // Each path is opened under both roots, giving four lookups.
                string[] paths = new[]
                {
                    @"Software\Google\Chrome\NativeMessagingHosts",
                    @"SOFTWARE\Google\Chrome\NativeMessagingHosts"
                };

                foreach (Microsoft.Win32.RegistryKey root in roots)
                {
                    foreach (string path in paths)
                    {
                        try
                        {
                            // OpenSubKey returns null when the key is absent, and continue then
                            // moves on to the next path.
                            using (Microsoft.Win32.RegistryKey key = root.OpenSubKey(path))
                            {
                                if (key == null)
                                    continue;

                                bool isPresent = false;
                                foreach (string subKeyName in key.GetSubKeyNames())
                                {
                                    // A case-insensitive substring test: any subkey whose name
                                    // contains "remote_desktop" counts, and the first hit ends the
                                    // scan of this key.
                                    if (subKeyName.IndexOf("remote_desktop", System.StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        isPresent = true;
                                        break;
                                    }
                                }

                                if (isPresent)
                                {
                                    // One marker is added for each root and path pair that
                                    // matches; its new GUID keeps it from sharing a key with any
                                    // other record.
                                    sessions.Add(new WinLogAudit.Models.RemoteAccessSession
                                    {
                                        Software = "Chrome Remote Desktop",
                                        Details = "Chrome Remote Desktop extension/host registered on this system (presence indicator, not a session)",
                                        LogSource = "Registry",
                                        StartTime = now,
                                        Status = "Presence detected",
                                        SessionId = System.Guid.NewGuid().ToString()
                                    });
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // Caught per key, so a failure on one root or path still lets the
                            // remaining lookups run.
                            if (onWarning != null)
                            {
                                onWarning("[Chrome RDP] Error reading registry key '" + path + "': " + ex.Message);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Catches anything raised outside the per-key loop body and reports it through
                // onWarning.
                if (onWarning != null) onWarning("[Chrome RDP] Error accessing the Registry: " + ex.Message);
            }
        }

        private static void ProcessEventLogRecord(
            System.Diagnostics.Eventing.Reader.EventRecord record,
            System.Collections.Generic.Dictionary<string, WinLogAudit.Models.RemoteAccessSession> sessionMap)
        {
            int eventId = record.Id;
            string provider = record.ProviderName ?? string.Empty;
            // The rendered description is the only text source. Every regex below runs against it,
            // and it becomes the session's Details lines.
            string description = WinLogAudit.Helpers.EventLogReaderHelper.GetSafeEventDescription(record);

            // IDs 3, 5, 6, 7, 12, 13 and 20 are also accepted. 3, 6 and 12 act like connect and 5,
            // 7 and 13 like disconnect in the switch below, while 20 falls to the default branch.
            bool isKnownEventId = (eventId == EventClientConnected ||
                                   eventId == EventClientDisconnected ||
                                   eventId == EventChannelInfo ||
                                   eventId == 3 ||
                                   eventId == 5 ||
                                   eventId == 6 ||
                                   eventId == 7 ||
                                   eventId == 12 ||
                                   eventId == 13 ||
                                   eventId == 20);

            bool looksLikeChrome = LooksLikeChromeRdpEvent(provider, description);

            // A record is kept if either test passes: an unlisted ID still counts when its
            // provider or text looks like Chrome Remote Desktop.
            if (!isKnownEventId && !looksLikeChrome)
                return;

            if (string.IsNullOrWhiteSpace(description))
            {
                // Gives the regexes and Details something to work on when rendering fails, for
                // example "Provider=chromoting; EventId=4".
                description = string.Format("Provider={0}; EventId={1}", provider, eventId);
            }

            System.Text.RegularExpressions.Match sessionIdMatch = System.Text.RegularExpressions.Regex.Match(description, @"chromoting_ftl_([0-9a-fA-F-]+)");
            // Without a chromoting_ftl id the record id is the key, so such a record becomes a
            // session of its own. A new GUID is used when the record has no id, which can never
            // collide.
            string key = sessionIdMatch.Success ? sessionIdMatch.Groups[1].Value : (record.RecordId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? System.Guid.NewGuid().ToString());

            WinLogAudit.Models.RemoteAccessSession session;
            // Only the first record for a key creates the session and fixes its LogSource,
            // MachineName and SessionId; later records just update it.
            if (!sessionMap.TryGetValue(key, out session))
            {
                // LogSource names the provider, or "unknown provider" when the name is blank after
                // trimming.
                session = new WinLogAudit.Models.RemoteAccessSession
                {
                    Software = "Chrome Remote Desktop",
                    LogSource = "Windows Event Log (" + ((provider.Trim().Length == 0) ? "unknown provider" : provider) + ")",
                    MachineName = record.MachineName ?? System.Environment.MachineName,
                    SessionId = key
                };
                sessionMap[key] = session;
            }

            System.Text.RegularExpressions.Match userMatch = System.Text.RegularExpressions.Regex.Match(description, @"([\w.+-]+@[\w.-]+)/chromoting_ftl");
            // Each line is prefixed with the record time; when TimeCreated is null, string.Format
            // renders the brackets empty. The matched account is shown in parentheses.
            string logLine = userMatch.Success
                ? string.Format("[{0:yyyy-MM-dd HH:mm:ss}] ({1}) {2}", record.TimeCreated, userMatch.Groups[1].Value, description.Trim())
                : string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}", record.TimeCreated, description.Trim());

            // Details grows by one line per record, separated by newlines in the order the reader
            // delivers records.
            session.Details = string.IsNullOrEmpty(session.Details) ? logLine : (session.Details + System.Environment.NewLine + logLine);

            // The first account seen for a session is kept, and later matches are ignored.
            if (userMatch.Success && string.IsNullOrEmpty(session.UserName))
            {
                session.UserName = userMatch.Groups[1].Value;
            }

            // Status follows the last connect or disconnect record processed for a session,
            // because each of those branches overwrites it.
            switch (eventId)
            {
                case EventClientConnected:
                case 3:
                case 6:
                case 12:
                    // A record with no time keeps the earlier StartTime instead of clearing it.
                    session.StartTime = record.TimeCreated ?? session.StartTime;
                    session.Status = "Connected";
                    break;
                case EventClientDisconnected:
                case 5:
                case 7:
                case 13:
                    // As with the start, a missing record time leaves the previous EndTime in
                    // place.
                    session.EndTime = record.TimeCreated ?? session.EndTime;
                    session.Status = "Disconnected";
                    break;
                case EventChannelInfo:
                    // The address is replaced by every later ID 4 record that contains one, unlike
                    // the fields below, which keep their first value.
                    System.Text.RegularExpressions.Match ipMatch = RegexIpAddress.Match(description);
                    if (ipMatch.Success)
                    {
                        session.RemoteIpAddress = ipMatch.Groups[1].Value;
                    }

                    // Reads the value after "connection=", with or without quotes, so
                    // "connection='relay'" gives "relay".
                    System.Text.RegularExpressions.Match connTypeMatch = System.Text.RegularExpressions.Regex.Match(description, @"connection\s*=\s*['""]?([A-Za-z0-9_-]+)");
                    if (connTypeMatch.Success && string.IsNullOrEmpty(session.ConnectionType))
                    {
                        session.ConnectionType = connTypeMatch.Groups[1].Value;
                    }

                    // Case-insensitive keys host, hostname, computer or pc followed by "=" and an
                    // optional quote; the value may hold word characters, dots and hyphens.
                    System.Text.RegularExpressions.Match hostNameMatch = System.Text.RegularExpressions.Regex.Match(description, @"(?:host|hostname|computer|pc)\s*=\s*['""]?([\w\.\-]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (hostNameMatch.Success && string.IsNullOrEmpty(session.RemoteHostName))
                    {
                        session.RemoteHostName = hostNameMatch.Groups[1].Value;
                    }
                    break;
                default:
                    // Unlisted IDs such as 20 only set a status when none exists, so they never
                    // overwrite a connect or disconnect result.
                    if (string.IsNullOrWhiteSpace(session.Status))
                    {
                        session.Status = InferStatusFromMessage(description);
                    }
                    break;
            }

            // Corner-case: record may not have an explicit known EventId but still
            // contain enough evidence from the rendered text to infer state.
            if (string.IsNullOrWhiteSpace(session.Status))
            {
                // Covers an ID 4 record that opens a session, since that branch sets no status.
                // After this line Status is never empty, as InferStatusFromMessage always returns
                // a word.
                session.Status = InferStatusFromMessage(description);
            }
        }

        private static void GetSessionsFromLogFiles(
            System.DateTime start,
            System.DateTime end,
            System.Collections.Generic.List<WinLogAudit.Models.RemoteAccessSession> sessions,
            System.Action<string> onWarning)
        {
            try
            {
                string localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                string appDataRoaming = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                string programData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);

                // The Logs subfolder under ProgramData is listed explicitly, alongside the three
                // base folders.
                string[] candidatePaths = new[]
                {
                    System.IO.Path.Combine(appDataRoaming, "Google", "Chrome Remote Desktop"),
                    System.IO.Path.Combine(localAppData, "Google", "Chrome Remote Desktop"),
                    System.IO.Path.Combine(programData, "Google", "Chrome Remote Desktop"),
                    System.IO.Path.Combine(programData, "Google", "Chrome Remote Desktop", "Logs")
                };

                foreach (string dir in candidatePaths)
                {
                    // Folders that do not exist are skipped without a warning.
                    if (System.IO.Directory.Exists(dir))
                    {
                        // The two patterns are enumerated separately, and files from both go
                        // through the same line analysis.
                        foreach (string filePath in WinLogAudit.Helpers.FileEncodingHelper.SafeEnumerateFiles(dir, "*.log", onWarning))
                        {
                            AnalyzeLogFile(filePath, start, end, sessions);
                        }
                        foreach (string filePath in WinLogAudit.Helpers.FileEncodingHelper.SafeEnumerateFiles(dir, "*.txt", onWarning))
                        {
                            AnalyzeLogFile(filePath, start, end, sessions);
                        }
                    }
                }
            }
            catch (System.Exception logEx)
            {
                // One try covers the whole file stage, so an exception while reading any file ends
                // the scan of the files and folders after it.
                if (onWarning != null)
                {
                    onWarning("[Chrome RDP] Error reading local log files: " + logEx.Message);
                }
            }
        }

        private static void AnalyzeLogFile(
            string filePath,
            System.DateTime start,
            System.DateTime end,
            System.Collections.Generic.List<WinLogAudit.Models.RemoteAccessSession> sessions)
        {
            foreach (string rawLine in WinLogAudit.Helpers.FileEncodingHelper.ReadAllLines(filePath))
            {
                // Removes a byte order mark, spaces and tabs at the start so marker and timestamp
                // matching see the text itself.
                string line = rawLine.TrimStart('\uFEFF', ' ', '\t');
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Lowered once so every Contains test below is case-insensitive.
                string lowerLine = line.ToLowerInvariant();

                // CRD host log patterns
                bool isConnectMarker = lowerLine.Contains("client connected")
                                       || lowerLine.Contains("session start")
                                       || lowerLine.Contains("connection accepted")
                                       || lowerLine.Contains("authenticated")
                                       || lowerLine.Contains("host started")
                                       || lowerLine.Contains("onclientauthenticated")
                                       || lowerLine.Contains("remoting session connected");

                // A line can match both lists; the connect branch below then wins.
                bool isDisconnectMarker = lowerLine.Contains("client disconnected")
                                          || lowerLine.Contains("session end")
                                          || lowerLine.Contains("connection closed")
                                          || lowerLine.Contains("host stopped")
                                          || lowerLine.Contains("session terminated")
                                          || lowerLine.Contains("remoting session disconnected");

                // Lines with neither kind of marker are ignored before any timestamp parsing is
                // attempted.
                if (!isConnectMarker && !isDisconnectMarker)
                    continue;

                System.DateTime parsedTime;
                // A marker line without a recognisable timestamp is dropped, since it could not be
                // placed in the range.
                if (!TryExtractDateTime(line, out parsedTime))
                    continue;

                // Inclusive on both ends, compared against the local time returned by
                // TryExtractDateTime.
                if (parsedTime < start || parsedTime > end)
                    continue;

                // Each matching line becomes a separate record with its own GUID; no merging
                // happens here, and pairing is left to SessionCorrelator.
                WinLogAudit.Models.RemoteAccessSession session = new WinLogAudit.Models.RemoteAccessSession
                {
                    Software = "Chrome Remote Desktop",
                    LogSource = "Local log file",
                    EvidenceFilePath = filePath,
                    MachineName = System.Environment.MachineName,
                    Details = line.Trim(),
                    SessionId = System.Guid.NewGuid().ToString()
                };

                // Connect takes priority, so "host started, connection closed" is recorded as a
                // start with status "Connected".
                if (isConnectMarker)
                {
                    session.StartTime = parsedTime;
                    session.Status = "Connected";
                }
                else
                {
                    session.EndTime = parsedTime;
                    session.Status = "Disconnected";
                }

                System.Text.RegularExpressions.Match ipMatch = RegexIpAddress.Match(line);
                if (ipMatch.Success)
                {
                    session.RemoteIpAddress = ipMatch.Groups[1].Value;
                }

                sessions.Add(session);
            }
        }

        /// <summary>
        /// Patterns for Chromium-style timestamps in CRD log lines, such as
        /// "[0813/103024...]" (MMdd/HHmmss).
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex[] ChromiumTimestampRegexes =
        {
            new System.Text.RegularExpressions.Regex(@"\[(\d{2})(\d{2})/(\d{2})(\d{2})(\d{2})", System.Text.RegularExpressions.RegexOptions.Compiled),
            new System.Text.RegularExpressions.Regex(@"\[(\d{2})(\d{2})/(\d{2})(\d{2})(\d{2}):?\d*\]", System.Text.RegularExpressions.RegexOptions.Compiled)
        };

        /// <summary>
        /// Group 1 is the date and group 2 the time; a T or a space may separate them, and the
        /// second pattern accepts a dot. Fractional seconds are matched but not captured, and group
        /// 3 catches a trailing Z.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex[] IsoTimestampRegexes =
        {
            new System.Text.RegularExpressions.Regex(@"(\d{4}-\d{2}-\d{2})[T ](\d{2}:\d{2}:\d{2})(?:\.\d+)?(Z\b)?", System.Text.RegularExpressions.RegexOptions.Compiled),
            new System.Text.RegularExpressions.Regex(@"(\d{4}-\d{2}-\d{2})\.(\d{2}:\d{2}:\d{2})", System.Text.RegularExpressions.RegexOptions.Compiled)
        };

        private static readonly string[] ChromiumTimestampFormats =
        {
            "yyyy-MM-dd HH:mm:ss.fff",
            "yyyy-MM-dd HH:mm:ss"
        };

        private static readonly string[] IsoTimestampFormats =
        {
            "yyyy-MM-dd HH:mm:ss.fff",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            "yyyy-MM-dd'T'HH:mm:ss'Z'"
        };

        private static bool TryExtractDateTime(string line, out System.DateTime resultTime)
        {
            // MinValue is what the caller receives when false is returned.
            resultTime = System.DateTime.MinValue;

            // Try ISO-like timestamps first
            foreach (System.Text.RegularExpressions.Regex iso in IsoTimestampRegexes)
            {
                // ISO patterns are tried before Chromium ones, so a line containing both forms
                // uses the ISO timestamp.
                System.Text.RegularExpressions.Match isoMatch = iso.Match(line);
                if (isoMatch.Success)
                {
                    // Always a single space between date and time, whatever separator the line
                    // used, and without fractional seconds, so it is parsed against the space
                    // formats.
                    string combined = isoMatch.Groups[1].Value + " " + isoMatch.Groups[2].Value;
                    // DateTimeStyles.None leaves the Kind unspecified, which is treated as local
                    // time unless the Z branch converts it.
                    if (System.DateTime.TryParseExact(combined, IsoTimestampFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out resultTime))
                    {
                        // A trailing "Z" marks UTC; the range and the other formats are local.
                        if (isoMatch.Groups[3].Value == "Z")
                        {
                            resultTime = System.DateTime.SpecifyKind(resultTime, System.DateTimeKind.Utc).ToLocalTime();
                        }
                        return true;
                    }
                }
            }

            // Chromium style "MMdd/HHmmss"
            foreach (System.Text.RegularExpressions.Regex chromiumRegex in ChromiumTimestampRegexes)
            {
                // "[0102/030405" gives month 1, day 2 and 03:04:05, in the year chosen below.
                System.Text.RegularExpressions.Match chromiumMatch = chromiumRegex.Match(line);
                if (chromiumMatch.Success)
                {
                    try
                    {
                        int month = int.Parse(chromiumMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                        int day = int.Parse(chromiumMatch.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                        int hour = int.Parse(chromiumMatch.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                        int minute = int.Parse(chromiumMatch.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
                        int second = int.Parse(chromiumMatch.Groups[5].Value, System.Globalization.CultureInfo.InvariantCulture);

                        // The format has no year: the current one is taken, or the previous one
                        // when that would put the entry in the future (December read in January).
                        int year = System.DateTime.Now.Year;
                        // Impossible values such as month 13 make the constructor throw, and so
                        // does 29 February when the chosen year is not a leap year.
                        resultTime = new System.DateTime(year, month, day, hour, minute, second);
                        if (resultTime > System.DateTime.Now)
                        {
                            resultTime = new System.DateTime(year - 1, month, day, hour, minute, second);
                        }
                        return true;
                    }
                    catch
                    {
                        // A failed construction moves on to the next Chromium pattern instead of
                        // ending the search.
                        continue;
                    }
                }
            }

            // Neither form matched or built a valid date, so AnalyzeLogFile skips the line.
            return false;
        }

        private static bool LooksLikeChromeRdpEvent(string provider, string description)
        {
            string pv = (provider ?? string.Empty).ToLowerInvariant();
            // The provider name alone is enough. The description is only checked when the provider
            // does not match.
            if (pv.Contains("chromoting") || pv.Contains("chrome remote desktop") || pv.Contains("remoting_host") || pv.Contains("chrome_remote_desktop"))
                return true;

            string desc = (description ?? string.Empty).ToLowerInvariant();
            // The "remoting" test alone accepts any description containing that word, so most of
            // the later terms only matter for text without it.
            return desc.Contains("chromoting")
                   || desc.Contains("chrome remote desktop")
                   || desc.Contains("remoting")
                   || desc.Contains("client connected")
                   || desc.Contains("client disconnected")
                   || desc.Contains("channel ip for client")
                   || desc.Contains("connection='relay'")
                   || desc.Contains("connection=relay")
                   || desc.Contains("host started")
                   || desc.Contains("host stopped");
        }

        private static string InferStatusFromMessage(string description)
        {
            string text = (description ?? string.Empty).ToLowerInvariant();
            // Disconnect words are checked first because "disconnected" contains "connected";
            // "client disconnected" therefore yields "Disconnected".
            if (text.Contains("disconnected") || text.Contains("closed") || text.Contains("stopped") || text.Contains("terminated"))
                return "Disconnected";
            if (text.Contains("connected") || text.Contains("accepted") || text.Contains("authenticated") || text.Contains("started"))
                return "Connected";
            // Returned when no keyword matches, so callers always get a non-empty status.
            return "Unknown";
        }

        /// <summary>
        /// Four dot-separated groups of one to three digits each; group 1 holds the whole address,
        /// and the first match in the text is used.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RegexIpAddress =
            new System.Text.RegularExpressions.Regex(@"(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})", System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
