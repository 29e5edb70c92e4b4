/*
 * Collects evidence of Splashtop remote access and returns it as RemoteAccessSession records. It
 * first walks the Splashtop keys under the current-user and local-machine hives and turns their
 * values into evidence-only records that have no times. It then scans .log files in the known
 * Splashtop data and log folders. ParseSplashtopLogFile turns each timestamped connect or
 * disconnect line into a one-sided record in the same shared list. SessionCorrelator then pairs
 * disconnects with connects and trims the result to the start–end window, and read errors are
 * swallowed or passed to onWarning when it is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using WinLogAudit.Models;

namespace WinLogAudit.Helpers
{
    public static class GetSplashtopSessions
    {
        /// <summary>
        /// Group 1 is the date, either dash-separated with a four-digit year first or
        /// slash-separated with a two- to four-digit year last; group 2 is the time with optional
        /// fractional seconds. An optional square or round bracket may wrap the pair.
        /// </summary>
        private static readonly Regex RegexTimestamp = new Regex(@"[\[\(]?(\d{4}-\d{2}-\d{2}|\d{2}/\d{2}/\d{2,4})\s+(\d{2}:\d{2}:\d{2}(?:\.\d+)?)[\]\)]?", RegexOptions.Compiled);
        /// <summary>
        /// Takes the first dotted group of four numbers in the line, with one to three digits per
        /// part and no range check on each part.
        /// </summary>
        private static readonly Regex RegexIp = new Regex(@"(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})", RegexOptions.Compiled);
        /// <summary>
        /// Case-insensitive; captures the token after "user" or "account" and a colon or
        /// whitespace, stopping at whitespace, a comma or ']'. For example, "User: admin, id"
        /// yields "admin".
        /// </summary>
        private static readonly Regex RegexUser = new Regex(@"(?:user|account)[:\s]+([^\s,\]]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// TryParseExact tries these in order, so "MM/dd/yyyy" wins for an ambiguous slash date
        /// such as 03/04 and the day-first form is reached only when the first number exceeds 12.
        /// The ".fff" form needs exactly three fraction digits; other lengths fall through to
        /// TryParse.
        /// </summary>
        private static readonly string[] DateFormats =
        {
            "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss",
            "MM/dd/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm:ss",
            "dd.MM.yyyy HH:mm:ss", "yyyy/MM/dd HH:mm:ss"
        };

        /// <summary>
        /// Registry records and log records go into one list, so the pairing step sees both. The
        /// registry pass ignores start and end, and all filtering happens in TrimToRange.
        /// </summary>
        public static List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning)
        {
            var sessions = new List<RemoteAccessSession>();

            // Registry extraction
            try
            {
                // Both the native and the Wow6432Node paths are read, so 32-bit and 64-bit
                // installs are each found under either hive.
                string[] rootKeys = {
                    @"Software\Splashtop",
                    @"Software\Wow6432Node\Splashtop"
                };

                RegistryKey[] hives = { Registry.CurrentUser, Registry.LocalMachine };

                foreach (var hive in hives)
                {
                    foreach (var root in rootKeys)
                    {
                        try
                        {
                            using (var key = hive.OpenSubKey(root))
                            {
                                // A hive or path without Splashtop is simply skipped. A failure
                                // opening the key is swallowed by the catch around this block.
                                if (key == null) continue;

                                foreach (var valName in key.GetValueNames())
                                {
                                    try
                                    {
                                        var val = key.GetValue(valName);
                                        if (val != null)
                                        {
                                            // Registry values carry no timestamp, so these records
                                            // hold only the "name: value" text in Details and are
                                            // marked EvidenceOnly.
                                            sessions.Add(new RemoteAccessSession
                                            {
                                                Software = "Splashtop",
                                                Details = $"{valName}: {val}",
                                                LogSource = "Registry",
                                                Status = "EvidenceOnly"
                                            });
                                        }
                                    }
                                    catch { }
                                }

                                // Process sub-keys that might contain history/session info
                                try
                                {
                                    foreach (var subKeyName in key.GetSubKeyNames())
                                    {
                                        // Case-insensitive substring test, so a subkey named
                                        // "RecentSessions" or "ConnHistory" qualifies, while any
                                        // other subkey is not read.
                                        if (subKeyName.IndexOf("history", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            subKeyName.IndexOf("session", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            using (var subKey = key.OpenSubKey(subKeyName))
                                            {
                                                if (subKey == null) continue;
                                                foreach (var valName in subKey.GetValueNames())
                                                {
                                                    try
                                                    {
                                                        var val = subKey.GetValue(valName);
                                                        // Unlike the top-level loop, there is no null check
                                                        // here, so a null value still produces a record
                                                        // whose Details ends in "name: ".
                                                        sessions.Add(new RemoteAccessSession
                                                        {
                                                            Software = "Splashtop",
                                                            Details = $"{valName}: {val}",
                                                            LogSource = "Registry",
                                                            Status = "EvidenceOnly"
                                                        });
                                                    }
                                                    catch { }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                if (onWarning != null) onWarning("[Splashtop] Erro ao ler Registry: " + ex.Message);
            }

            // File log extraction
            try
            {
                // Roaming, common and local app data, plus the Server and Client log folders under
                // both Program Files roots. A folder that is absent is skipped by the
                // Directory.Exists test.
                string[] logPaths =
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Splashtop"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Splashtop"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Splashtop"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Splashtop", "Splashtop Remote", "Server", "log"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Splashtop", "Splashtop Remote", "Client", "log"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Splashtop", "Splashtop Remote", "Server", "log"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Splashtop", "Splashtop Remote", "Client", "log")
                };

                foreach (var dir in logPaths)
                {
                    if (Directory.Exists(dir))
                    {
                        foreach (var file in FileEncodingHelper.SafeEnumerateFiles(dir, "*.log", onWarning))
                        {
                            ParseSplashtopLogFile(file, start, end, sessions, onWarning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (onWarning != null) onWarning("[Splashtop] Erro ao ler ficheiros de log: " + ex.Message);
            }

            // Pairing must run before trimming so that a session which began inside the window can
            // still get its end time from a later disconnect line.
            var paired = SessionCorrelator.PairDisconnects(sessions);
            return SessionCorrelator.TrimToRange(paired, start, end);
        }

        /// <summary>
        /// Reads the file once and adds at most one record per line to the caller's list. An
        /// unreadable file produces one warning and no records.
        /// </summary>
        private static void ParseSplashtopLogFile(string filePath, DateTime start, DateTime end, List<RemoteAccessSession> sessions, Action<string> onWarning = null)
        {
            string[] lines;
            try
            {
                lines = FileEncodingHelper.ReadAllLines(filePath);
            }
            catch
            {
                if (onWarning != null) onWarning("[Splashtop] Failed to read log file: " + filePath);
                return;
            }

            foreach (var rawLine in lines)
            {
                try
                {
                    // Strips a leading byte-order mark, spaces and tabs. Lines that are empty or
                    // all whitespace are skipped.
                    var line = rawLine.TrimStart('\uFEFF', ' ', '\t');
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // Keywords are matched as substrings, so "reconnecting" counts as a connect
                    // and "disconnection" counts as a disconnect.
                    var lower = line.ToLowerInvariant();
                    // Disconnect is tested first because every disconnect keyword that contains
                    // "connect" would also match the connect test; its !isDisconnect then excludes it, so
                    // a line like "client disconnected" is never counted as a connect.
                    bool isDisconnect = lower.Contains("disconnect") || lower.Contains("session end") || lower.Contains("logout") || lower.Contains("remote access stop");
                    bool isConnect = !isDisconnect && (lower.Contains("connect") || lower.Contains("session start") || lower.Contains("login") || lower.Contains("remote access start"));

                    if (!isConnect && !isDisconnect) continue;

                    var tm = RegexTimestamp.Match(line);
                    DateTime timestamp;
                    if (tm.Success)
                    {
                        // The date and time are joined with one space so the string has the same
                        // shape as the entries in DateFormats.
                        var dtStr = tm.Groups[1].Value + " " + tm.Groups[2].Value;
                        if (!DateTime.TryParseExact(dtStr, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp))
                        {
                            // The fallback parses with the current culture, so two-digit years or
                            // other fraction lengths depend on machine settings. A line that
                            // neither parse accepts is dropped.
                            if (!DateTime.TryParse(dtStr, out timestamp)) continue;
                        }
                        // Lines outside the range are kept: GetSessions trims after pairing, so
                        // a connect inside the range still takes a disconnect logged after "end".
                    }
                    else
                    {
                        continue; // Need timestamp for log file sessions
                    }

                    // Each line gets a fresh GUID, so SessionId cannot link a connect to its
                    // disconnect; the pairing must rely on the other fields.
                    var sess = new RemoteAccessSession
                    {
                        Software = "Splashtop",
                        LogSource = "Splashtop Log File",
                        EvidenceFilePath = filePath,
                        MachineName = Environment.MachineName,
                        Details = line.Trim(),
                        SessionId = Guid.NewGuid().ToString()
                    };

                    // Only one side is filled: a connect gets StartTime and a disconnect gets
                    // EndTime, and PairDisconnects joins them later.
                    if (isConnect)
                    {
                        sess.StartTime = timestamp;
                        sess.Status = "Connected";
                    }
                    else if (isDisconnect)
                    {
                        sess.EndTime = timestamp;
                        sess.Status = "Disconnected";
                    }

                    var ipm = RegexIp.Match(line);
                    if (ipm.Success) sess.RemoteIpAddress = ipm.Groups[1].Value;

                    var um = RegexUser.Match(line);
                    if (um.Success) sess.UserName = um.Groups[1].Value;

                    sessions.Add(sess);
                }
                catch (Exception ex)
                {
                    // A failure on one line is reported and the loop moves to the next line, so
                    // one bad entry does not lose the rest of the file.
                    if (onWarning != null) onWarning("[Splashtop] Parse error in " + filePath + ": " + ex.Message);
                }
            }
        }
    }
}
