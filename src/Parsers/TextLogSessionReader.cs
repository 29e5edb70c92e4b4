using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WinLogAudit.Helpers;
using WinLogAudit.Models;

namespace WinLogAudit.Parsers
{
    /// <summary>
    /// Reads one remote-access tool's text logs from its folders and turns every timestamped
    /// connect or disconnect line into a raw session entry. Pairing connects with disconnects,
    /// and then trimming to the requested period, is left to the calling helper, so a connect
    /// inside the period keeps a disconnect logged after it.
    /// </summary>
    internal sealed class TextLogSessionReader : IFileEvidenceProvider
    {
        // The first date-time in the line is used wherever it stands, so a leading process ID
        // ("1234 2026-12-10 09:15:02.123 ...") or bracket ("[2026-12-10 09:15:02]") is passed
        // over. A "T" separator and a comma before the fraction are accepted as well.
        private static readonly Regex RegexTimestamp = new Regex(@"(\d{4}[-/.]\d{2}[-/.]\d{2}|\d{2}[-/.]\d{2}[-/.]\d{2,4})[T\s]+(\d{2}:\d{2}:\d{2}(?:[.,]\d+)?)", RegexOptions.Compiled);
        private static readonly Regex RegexIp = new Regex(@"\b(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})\b", RegexOptions.Compiled);
        private static readonly Regex RegexUser = new Regex(@"\b(?:user|account)[:\s]+([^\s,\]]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Tried in order, so an ambiguous "04/05/2026" is read month first (April 5), while dots
        // are always read day first. Only the invariant culture is used, so the same line gives
        // the same time on every machine.
        private static readonly string[] DateFormats =
        {
            "yyyy-MM-dd", "yyyy/MM/dd", "yyyy.MM.dd",
            "MM/dd/yyyy", "dd/MM/yyyy", "dd.MM.yyyy", "dd-MM-yyyy",
            "MM/dd/yy", "dd/MM/yy", "dd.MM.yy"
        };

        private static readonly string[] DateTimeFormats = DateFormats
            .SelectMany(d => new[] { d + " HH:mm:ss", d + " HH:mm:ss.FFFFFFF" })
            .ToArray();

        private readonly string[] _folders;
        private readonly string[] _filePatterns;
        private readonly Func<string, RemoteAccessSession> _lineInterpreter;

        /// <summary>
        /// Folders may be null (an unavailable special folder) and are then skipped. A wildcard in
        /// a folder's last segment stands for every matching subfolder. Without an interpreter a
        /// line is classified by keywords; with one, the interpreter receives the whole line and
        /// returns an entry with Status set, or null to skip the line.
        /// </summary>
        public TextLogSessionReader(string software, IEnumerable<string> folders, string[] filePatterns, Func<string, RemoteAccessSession> lineInterpreter = null)
        {
            SourceName = software;
            _folders = (folders ?? Enumerable.Empty<string>()).ToArray();
            _filePatterns = filePatterns ?? new[] { "*.log" };
            _lineInterpreter = lineInterpreter;
        }

        public string SourceName { get; }

        /// <summary>
        /// Builds a path under a special folder, or returns null when the special folder is not
        /// available on this machine, so no relative path is ever scanned.
        /// </summary>
        public static string FolderUnder(Environment.SpecialFolder folder, params string[] parts)
        {
            string root = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(root)) return null;
            return Path.Combine(new[] { root }.Concat(parts).ToArray());
        }

        public List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning)
        {
            var entries = new List<RemoteAccessSession>();
            // A file matched by two patterns or listed under two folders is read once.
            var readFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var dir in ExpandFolders(onWarning))
            {
                foreach (var pattern in _filePatterns)
                {
                    foreach (var file in FileEncodingHelper.SafeEnumerateFiles(dir, pattern, onWarning))
                    {
                        if (readFiles.Add(Path.GetFullPath(file)))
                        {
                            ParseFile(file, entries, onWarning);
                        }
                    }
                }
            }

            return entries;
        }

        private IEnumerable<string> ExpandFolders(Action<string> onWarning)
        {
            var result = new List<string>();
            foreach (var folder in _folders)
            {
                if (string.IsNullOrWhiteSpace(folder)) continue;

                string last = Path.GetFileName(folder);
                if (last.IndexOf('*') < 0 && last.IndexOf('?') < 0)
                {
                    // Absent folders are normal when the product is not installed, so they are
                    // skipped silently.
                    if (Directory.Exists(folder)) result.Add(folder);
                    continue;
                }

                string parent = Path.GetDirectoryName(folder);
                if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent)) continue;
                try
                {
                    result.AddRange(Directory.GetDirectories(parent, last));
                }
                catch (Exception ex)
                {
                    if (onWarning != null) onWarning("[" + SourceName + "] Failed to list folders " + folder + ": " + ex.Message);
                }
            }
            return result;
        }

        private void ParseFile(string filePath, List<RemoteAccessSession> entries, Action<string> onWarning)
        {
            string[] lines;
            try
            {
                lines = FileEncodingHelper.ReadAllLines(filePath);
            }
            catch
            {
                // An unreadable file is reported and skipped so the remaining files are still
                // scanned.
                if (onWarning != null) onWarning("[" + SourceName + "] Failed to read log file: " + filePath);
                return;
            }

            foreach (var rawLine in lines)
            {
                try
                {
                    var line = (rawLine ?? string.Empty).TrimStart('\uFEFF', ' ', '\t').TrimEnd();
                    if (line.Length == 0) continue;

                    // Lines without a usable time cannot be placed in the period or paired, so
                    // they are skipped.
                    var tm = RegexTimestamp.Match(line);
                    if (!tm.Success || !TryParseTimestamp(tm, out DateTime timestamp)) continue;

                    var entry = _lineInterpreter != null
                        ? _lineInterpreter(line)
                        : InterpretByKeywords(line.Substring(tm.Index + tm.Length));
                    if (entry == null) continue;

                    // A disconnect carries only the end time; every other entry (connect, failed
                    // attempt) starts at the line's time.
                    if (entry.Status == "Disconnected")
                        entry.EndTime = timestamp;
                    else
                        entry.StartTime = timestamp;

                    entry.Software = entry.Software ?? SourceName;
                    entry.LogSource = entry.LogSource ?? SourceName + " Log File";
                    entry.EvidenceFilePath = filePath;
                    entry.MachineName = entry.MachineName ?? Environment.MachineName;
                    entry.Details = entry.Details ?? line;
                    entry.SessionId = entry.SessionId ?? Guid.NewGuid().ToString();
                    entries.Add(entry);
                }
                catch (Exception ex)
                {
                    // One malformed line is reported and does not stop parsing of the rest of
                    // the file.
                    if (onWarning != null) onWarning("[" + SourceName + "] Parse error in " + filePath + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Classifies the text after the timestamp by keywords and picks up the first IPv4
        /// address and a "user"/"account" token; returns null for lines that are neither a
        /// connect nor a disconnect.
        /// </summary>
        private static RemoteAccessSession InterpretByKeywords(string message)
        {
            var lower = message.ToLowerInvariant();
            // Disconnect is tested first because "disconnect" also contains "connect"; plain
            // "connect" is a substring match, so "connection" marks a connect too.
            bool isDisconnect = lower.Contains("disconnect") || lower.Contains("session end") || lower.Contains("logout") || lower.Contains("logoff");
            bool isConnect = !isDisconnect && (lower.Contains("connect") || lower.Contains("session start") || lower.Contains("login") || lower.Contains("logon"));
            if (!isConnect && !isDisconnect) return null;

            var entry = new RemoteAccessSession { Status = isConnect ? "Connected" : "Disconnected" };

            var ipm = RegexIp.Match(message);
            if (ipm.Success) entry.RemoteIpAddress = ipm.Groups[1].Value;

            // Takes the token after "user" or "account" up to whitespace, comma or closing
            // bracket.
            var um = RegexUser.Match(message);
            if (um.Success) entry.UserName = um.Groups[1].Value;

            return entry;
        }

        private static bool TryParseTimestamp(Match tm, out DateTime timestamp)
        {
            string time = tm.Groups[2].Value.Replace(',', '.');
            // At most seven fractional digits can be parsed, so longer fractions are cut.
            int dot = time.IndexOf('.');
            if (dot >= 0 && time.Length - dot - 1 > 7) time = time.Substring(0, dot + 8);

            return DateTime.TryParseExact(tm.Groups[1].Value + " " + time, DateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp);
        }
    }
}
