/*
 * Reads Windows Event Log channels by building XPath queries that combine an event-ID list or a
 * caller-supplied filter with a UTC time window. Matching records are streamed newest first to a
 * callback. The multi-log overloads loop over names and call the single-log forms, and all of
 * those go through ExecuteEventLogQuery, which reports query and per-record failures through
 * onError instead of throwing. ForEachCachedEvent instead reads a channel window once into
 * CachedEventRecord objects, keeps them until ClearSnapshots, and filters them by ID in memory.
 * Event data is parsed from each record's XML into case-insensitive name/value dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Xml;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Centralizes how the app reads from the Windows Event Log through
    /// System.Diagnostics.Eventing.Reader and gives the UI a single,
    /// well-behaved entry point for querying records by log name + event-id
    /// list or XPath filter within a time window.
    /// </summary>
    internal static class EventLogReaderHelper
    {
        /// <summary>
        /// Optional debug hook that receives low-level query diagnostics.
        /// Safe to leave unassigned.
        /// </summary>
        public static event Action<string> Trace;

        public static void ForEachEvent(
            string logName,
            string xpathFilter,
            DateTime filterBegin,
            DateTime filterEnd,
            Action<EventRecord> process,
            Action<string> onError = null)
        {
            if (string.IsNullOrEmpty(xpathFilter) || process == null)
            {
                return;
            }

            // Both bounds are converted to UTC and written in round-trip "o" format, so the window
            // compares against the UTC SystemTime attribute whatever kind the caller's DateTime
            // has.
            string begin = ToUtc(filterBegin).ToString("o", CultureInfo.InvariantCulture);
            string end = ToUtc(filterEnd).ToString("o", CultureInfo.InvariantCulture);
            string xpath =
                "*[System[(" + xpathFilter + ") " +
                "and TimeCreated[@SystemTime>='" + begin + "' and @SystemTime<='" + end + "']]]";

            ExecuteEventLogQuery(logName, xpath, process, onError);
        }

        /// <summary>
        /// Each non-blank name is queried in array order through the single-log overload. Records
        /// therefore arrive grouped by log, newest first within each log, and are not merged by
        /// time. The same onError receives failures from every log. Because ExecuteEventLogQuery
        /// catches its own exceptions, one failing log does not stop the rest.
        /// </summary>
        public static void ForEachEvent(
            string[] logNames,
            string xpathFilter,
            DateTime filterBegin,
            DateTime filterEnd,
            Action<EventRecord> process,
            Action<string> onError = null)
        {
            if (logNames == null || logNames.Length == 0 ||
                string.IsNullOrEmpty(xpathFilter) || process == null)
            {
                return;
            }

            for (int i = 0; i < logNames.Length; i++)
            {
                string logName = logNames[i];
                if (string.IsNullOrWhiteSpace(logName))
                {
                    continue;
                }

                ForEachEvent(logName, xpathFilter, filterBegin, filterEnd, process, onError);
            }
        }

        /// <summary>
        /// ID-list form. For example, IDs {4624, 4625} produce "EventID=4624 or EventID=4625",
        /// which is parenthesized so the "or" does not bind with the time condition. A null or
        /// empty ID array returns without querying rather than selecting every event.
        /// </summary>
        public static void ForEachEvent(
            string logName,
            int[] eventIds,
            DateTime filterBegin,
            DateTime filterEnd,
            Action<EventRecord> process,
            Action<string> onError = null)
        {
            if (eventIds == null || eventIds.Length == 0 || process == null)
            {
                return;
            }

            string idClause = string.Join(" or ", Array.ConvertAll(
                eventIds, id => string.Format("EventID={0}", id)));

            string begin = ToUtc(filterBegin).ToString("o", CultureInfo.InvariantCulture);
            string end = ToUtc(filterEnd).ToString("o", CultureInfo.InvariantCulture);
            string xpath =
                "*[System[(" + idClause + ") " +
                "and TimeCreated[@SystemTime>='" + begin + "' and @SystemTime<='" + end + "']]]";

            ExecuteEventLogQuery(logName, xpath, process, onError);
        }

        /// <summary>
        /// Mirrors the multi-log XPath overload; the ID clause is rebuilt for each log by the
        /// single-log ID overload.
        /// </summary>
        public static void ForEachEvent(
            string[] logNames,
            int[] eventIds,
            DateTime filterBegin,
            DateTime filterEnd,
            Action<EventRecord> process,
            Action<string> onError = null)
        {
            if (logNames == null || logNames.Length == 0 || eventIds == null ||
                eventIds.Length == 0 || process == null)
            {
                return;
            }

            for (int i = 0; i < logNames.Length; i++)
            {
                string logName = logNames[i];
                if (string.IsNullOrWhiteSpace(logName))
                {
                    continue;
                }

                ForEachEvent(logName, eventIds, filterBegin, filterEnd, process, onError);
            }
        }

        /// <summary>
        /// Snapshot-based iteration. Reads the channel once per time window,
        /// detaches each record into an in-memory cache, and then enumerates
        /// over the subset whose EventID is in the requested set.
        /// </summary>
        public static void ForEachCachedEvent(
            string logName,
            int[] eventIds,
            DateTime filterBegin,
            DateTime filterEnd,
            Action<CachedEventRecord> process,
            Action<string> onError = null)
        {
            if (string.IsNullOrEmpty(logName) || eventIds == null ||
                eventIds.Length == 0 || process == null)
            {
                return;
            }

            // The snapshot is shared by every call with the same log name and UTC window, whatever
            // IDs are requested, so the ID filter has to be applied here in memory. For the
            // Security channel the snapshot holds only SecuritySnapshotEventIds, so asking for any
            // other ID there returns nothing. This call's onError reaches the channel read only if
            // this call is the one that creates the snapshot; later calls reuse it without
            // reporting read errors.
            List<CachedEventRecord> snapshot = GetSnapshot(logName, filterBegin, filterEnd, onError);
            if (snapshot == null || snapshot.Count == 0)
            {
                return;
            }

            // The HashSet makes the per-record membership test constant time, and duplicate IDs in
            // eventIds collapse into one entry.
            HashSet<int> allowed = new HashSet<int>(eventIds);
            foreach (CachedEventRecord record in snapshot)
            {
                if (!allowed.Contains(record.Id))
                {
                    continue;
                }

                // A callback failure is reported with the record's RecordId and the loop
                // continues. The records are the shared cached instances, so any change made by
                // process stays visible to later callers of the same snapshot.
                try
                {
                    process(record);
                }
                catch (Exception ex)
                {
                    if (onError != null)
                    {
                        onError(string.Format(
                            "Error processing cached record {0} in channel '{1}': {2}",
                            record.RecordId, logName, ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// An Unspecified kind is treated as local time before conversion, and Utc values come back
        /// unchanged. Example: an Unspecified 10:00 on a machine at UTC+2 becomes 08:00 UTC.
        /// </summary>
        public static DateTime ToUtc(DateTime localOrUnspecified)
        {
            if (localOrUnspecified.Kind == DateTimeKind.Unspecified)
            {
                localOrUnspecified = DateTime.SpecifyKind(localOrUnspecified, DateTimeKind.Local);
            }
            return localOrUnspecified.ToUniversalTime();
        }

        #region Snapshot cache for Security-class channels

        /// <summary>
        /// Guards only the Snapshots dictionary; the Lazy values are evaluated outside this lock.
        /// </summary>
        private static readonly object SnapshotLock = new object();
        /// <summary>
        /// Keyed by "logName|beginTicks|endTicks" with ordinal comparison, so "Security" and
        /// "security" get separate entries even though ReadSnapshot treats them alike. Entries stay
        /// for the life of the process until ClearSnapshots.
        /// </summary>
        private static readonly Dictionary<string, Lazy<List<CachedEventRecord>>> Snapshots =
            new Dictionary<string, Lazy<List<CachedEventRecord>>>(StringComparer.Ordinal);

        /// <summary>
        /// Event IDs pre-loaded into a Security snapshot. IDs outside this
        /// list are skipped at the XPath level.
        /// </summary>
        private static readonly int[] SecuritySnapshotEventIds = new int[]
        {
            4624, // Logon
            4625, // Failed logon
            4634, // Logoff
            4647, // User-initiated logoff
            4688, // Process creation
            4778, // Session reconnect
            4779, // Session disconnect
            5140, // Network share accessed
            5145, // Network file share access check
        };

        /// <summary>
        /// Event IDs for which rendered descriptions are kept. Every other
        /// cached record stores an empty Description.
        /// </summary>
        private static readonly HashSet<int> DescriptionNeededEventIds = new HashSet<int>
        {
            4688, 5140, 5145
        };

        /// <summary>
        /// Returns the snapshot for the given channel and time window, reading
        /// it on first use and reusing it until <see cref="ClearSnapshots"/>
        /// is called.
        /// </summary>
        private static List<CachedEventRecord> GetSnapshot(
            string logName,
            DateTime filterBegin,
            DateTime filterEnd,
            Action<string> onError)
        {
            // Using the ticks of the UTC-converted bounds makes the key independent of DateTime
            // kind: a local value and a UTC value naming the same instant map to the same entry.
            string key = logName + "|" +
                ToUtc(filterBegin).Ticks.ToString(CultureInfo.InvariantCulture) + "|" +
                ToUtc(filterEnd).Ticks.ToString(CultureInfo.InvariantCulture);

            Lazy<List<CachedEventRecord>> lazy;
            // The Lazy is created under the lock so concurrent callers for one key share one
            // instance. Its Value is read after the lock is released, so a slow channel read does
            // not block lookups for other keys. Callers for the same key wait on the Lazy, which
            // uses the default thread-safe mode, and all receive the same list.
            lock (SnapshotLock)
            {
                if (!Snapshots.TryGetValue(key, out lazy))
                {
                    lazy = new Lazy<List<CachedEventRecord>>(
                        delegate { return ReadSnapshot(logName, filterBegin, filterEnd, onError); });
                    Snapshots[key] = lazy;
                }
            }
            return lazy.Value;
        }

        /// <summary>
        /// After this, the next ForEachCachedEvent for any key rereads its channel.
        /// </summary>
        public static void ClearSnapshots()
        {
            lock (SnapshotLock)
            {
                Snapshots.Clear();
            }
        }

        /// <summary>
        /// BuildCachedRecord calls this to decide whether to run FormatDescription at all; other
        /// records get an empty Description.
        /// </summary>
        internal static bool IsDescriptionNeeded(int eventId)
        {
            return DescriptionNeededEventIds.Contains(eventId);
        }

        private static List<CachedEventRecord> ReadSnapshot(
            string logName,
            DateTime filterBegin,
            DateTime filterEnd,
            Action<string> onError)
        {
            // This list is returned even when the query or the read fails. A missing channel or
            // denied access therefore yields an empty snapshot, which GetSnapshot caches under its
            // key until ClearSnapshots.
            List<CachedEventRecord> list = new List<CachedEventRecord>();

            string begin = ToUtc(filterBegin).ToString("o", CultureInfo.InvariantCulture);
            string end = ToUtc(filterEnd).ToString("o", CultureInfo.InvariantCulture);

            // For the Security channel the XPath pre-filter limits the snapshot
            // to the event IDs listed above. Other channels are filtered by
            // date only.
            string xpath;
            if (string.Equals(logName, "Security", StringComparison.OrdinalIgnoreCase))
            {
                string idClause = string.Join(" or ", Array.ConvertAll(
                    SecuritySnapshotEventIds, id => string.Format("EventID={0}", id)));

                xpath =
                    "*[System[(" + idClause + ") " +
                    "and TimeCreated[@SystemTime>='" + begin + "' and @SystemTime<='" + end + "']]]";
            }
            else
            {
                xpath =
                    "*[System[TimeCreated[@SystemTime>='" + begin + "' and @SystemTime<='" + end + "']]]";
            }

            EventLogQuery query;
            try
            {
                // ReverseDirection yields newest records first, so the snapshot list runs from
                // newest to oldest.
                query = new EventLogQuery(logName, PathType.LogName, xpath)
                {
                    ReverseDirection = true,
                };
            }
            catch (EventLogNotFoundException)
            {
                // Channel missing: return an empty snapshot so callers degrade gracefully.
                if (onError != null)
                {
                    onError("Log channel '" + logName + "' does not exist on this system.");
                }
                return list;
            }
            catch (Exception ex)
            {
                if (onError != null)
                {
                    onError("Failed to build snapshot query for channel '" + logName + "': " + ex.Message);
                }
                return list;
            }

            // A failure while creating the reader or calling ReadEvent ends the loop. Records
            // gathered before the failure stay in the list that is returned and cached.
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                using (EventLogReader reader = new EventLogReader(query))
                {
                    // Detach each record into a lightweight plain-data object
                    // before it is disposed.
                    EventRecord record;
                    while ((record = reader.ReadEvent()) != null)
                    {
                        using (record)
                        {
                            try
                            {
                                // A record that fails to materialize is reported and left out, and
                                // reading continues with the next record.
                                list.Add(BuildCachedRecord(record));
                            }
                            catch (Exception ex)
                            {
                                if (onError != null)
                                {
                                    onError(string.Format(
                                        "Error materializing record {0} in channel '{1}': {2}",
                                        record.RecordId, logName, ex.Message));
                                }
                            }
                        }
                    }
                }
                sw.Stop();
                // The count is of records kept, so records that failed to materialize are not
                // included.
                EmitTrace(string.Format(
                    "[EventLogQuery] Snapshot '{0}': {1} records materialized in {2:F0} ms.",
                    logName, list.Count, sw.Elapsed.TotalMilliseconds));
            }
            catch (EventLogNotFoundException)
            {
                if (onError != null)
                {
                    onError("Log channel '" + logName + "' not found while reading events.");
                }
            }
            catch (UnauthorizedAccessException)
            {
                if (onError != null)
                {
                    onError("Access denied to channel '" + logName + "'. Run as administrator.");
                }
            }
            catch (Exception ex)
            {
                if (onError != null)
                {
                    onError("Unexpected error reading channel '" + logName + "': " + ex.Message);
                }
            }

            return list;
        }

        // Public wrapper for callers that already have an EventRecord.
        // Building a CachedEventRecord eagerly avoids retaining EventRecord
        // objects beyond their reader.
        public static CachedEventRecord Materialize(EventRecord record)
        {
            // This also parses the record's event data through the per-thread cache. A later
            // GetEventDataValue on the same EventRecord on this thread therefore reuses that
            // dictionary.
            return BuildCachedRecord(record);
        }

        private static CachedEventRecord BuildCachedRecord(EventRecord record)
        {
            // Description uses the EventRecord overload of GetSafeEventDescription, so formatting
            // failures become an empty string. Data is the same dictionary instance held by the
            // per-thread cache, not a copy.
            return new CachedEventRecord
            {
                RecordId = record.RecordId,
                Id = record.Id,
                TimeCreated = record.TimeCreated,
                LogName = record.LogName,
                MachineName = record.MachineName,
                ProviderName = record.ProviderName,
                Description = IsDescriptionNeeded(record.Id)
                    ? GetSafeEventDescription(record)
                    : string.Empty,
                Data = GetRecordData(record),
            };
        }

        // Case-insensitive lookup on the cached event-data dictionary.
        public static string GetEventDataValue(CachedEventRecord record, string name)
        {
            // The lookup is case-insensitive only when Data uses a case-insensitive comparer, as
            // the dictionaries from ParseRecordDataXml do. Null or empty inputs and missing names
            // all return an empty string, so callers cannot tell an absent field from an empty
            // one.
            if (record == null || record.Data == null || string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            string value;
            return record.Data.TryGetValue(name, out value) ? value : string.Empty;
        }

        // Returns the first non-empty, non-placeholder value across multiple
        // candidate event-data field names. This lets callers try several names
        // when different Windows versions use different schemas.
        public static string GetEventDataValueFallback(CachedEventRecord record, params string[] candidateNames)
        {
            // Example: with names ("A", "B"), where A is stored as "-" and B as " 5", the "-"
            // placeholder is skipped and " 5" is returned untrimmed. Blank candidate names are
            // ignored.
            if (record == null || record.Data == null || candidateNames == null || candidateNames.Length == 0)
            {
                return string.Empty;
            }

            for (int i = 0; i < candidateNames.Length; i++)
            {
                string name = candidateNames[i];
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                string value = GetEventDataValue(record, name);
                if (!string.IsNullOrWhiteSpace(value) && value.Trim() != "-")
                {
                    return value;
                }
            }

            return string.Empty;
        }

        public static string GetSafeEventDescription(CachedEventRecord record)
        {
            // A null Description is returned as empty, matching the EventRecord overload.
            return record == null ? string.Empty : (record.Description ?? string.Empty);
        }

        #endregion

        #region Event Log Query Helper

        /// <summary>
        /// Builds the EventLogQuery and the reader under their own guard so
        /// that (a) a single bad channel does not throw an unhandled exception
        /// into the caller, and (b) a failing record is reported without
        /// stopping the scan.
        /// </summary>
        private static void ExecuteEventLogQuery(
            string logName,
            string xpath,
            Action<EventRecord> process,
            Action<string> onError)
        {
            EmitTrace("[EventLogQuery] Building query for '" + logName + "'.");

            EventLogQuery query;
            try
            {
                // Building the query is kept apart from reading, so a missing channel or a
                // malformed XPath is reported with its own message and nothing is read.
                query = new EventLogQuery(logName, PathType.LogName, xpath)
                {
                    ReverseDirection = true
                };
                // The filter is cut to 220 characters for this trace line, which keeps long ID
                // clauses from producing oversized messages.
                EmitTrace("[EventLogQuery] Start reading '" + logName + "' with filter: " + TrimForTrace(xpath, 220));
            }
            catch (EventLogNotFoundException)
            {
                if (onError != null)
                {
                    onError("Log channel '" + logName + "' does not exist on this system.");
                }
                return;
            }
            catch (Exception ex)
            {
                if (onError != null)
                {
                    onError("Failed to build query for channel '" + logName + "': " + ex.Message);
                }
                return;
            }

            // A failure while creating the reader or calling ReadEvent ends this log's scan.
            // Records already passed to process are not revisited.
            try
            {
                // Counts only callbacks that returned normally, so failed records do not inflate
                // the throughput figure.
                int processedCount = 0;
                Stopwatch sw = Stopwatch.StartNew();
                using (EventLogReader reader = new EventLogReader(query))
                {
                    EventRecord record;
                    while ((record = reader.ReadEvent()) != null)
                    {
                        // Each record is disposed once process returns or throws. process must
                        // therefore copy what it needs, for example with Materialize, rather than
                        // keep the EventRecord.
                        using (record)
                        {
                            try
                            {
                                process(record);
                                processedCount++;
                            }
                            catch (Exception ex)
                            {
                                // A failing callback is reported with the record's RecordId and
                                // the loop moves on to the next record.
                                if (onError != null)
                                {
                                    onError(string.Format(
                                        "Error processing record {0} in channel '{1}': {2}",
                                        record.RecordId, logName, ex.Message));
                                }
                            }
                        }
                    }
                }

                sw.Stop();
                double elapsedMs = sw.Elapsed.TotalMilliseconds;
                // Example: 500 records processed in 250 ms gives 500 / 0.25 = 2000 rec/s. When
                // nothing was processed the suffix is omitted.
                string throughput = processedCount > 0
                    ? string.Format(" ({0:F0} rec/s)", processedCount / (elapsedMs / 1000.0))
                    : string.Empty;

                EmitTrace(string.Format(
                    "[EventLogQuery] Finished '{0}'. Processed records: {1} in {2:F0} ms{3}.",
                    logName,
                    processedCount,
                    elapsedMs,
                    throughput));
            }
            catch (EventLogNotFoundException)
            {
                if (onError != null)
                {
                    onError("Log channel '" + logName + "' not found while reading events.");
                }
            }
            catch (UnauthorizedAccessException)
            {
                if (onError != null)
                {
                    onError("Access denied to channel '" + logName + "'. Run as administrator.");
                }
            }
            catch (Exception ex)
            {
                if (onError != null)
                {
                    onError("Unexpected error reading channel '" + logName + "': " + ex.Message);
                }
            }
            finally
            {
                // Clears the calling thread's last-parsed record cache, so the dictionary from the
                // scan's final record is not held by the thread-static fields after the scan.
                _lastRecordId = null;
                _lastRecordLogName = null;
                _lastRecordData = null;
            }
        }

        /// <summary>
        /// Both sinks sit inside empty catches so that diagnostics can never throw into a scan. The
        /// handler is copied to a local so an unsubscribe between the null check and the call
        /// cannot lead to invoking null.
        /// </summary>
        private static void EmitTrace(string message)
        {
            try
            {
                AppLogger.Verbose(message);
            }
            catch
            {
            }
            var handler = Trace;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Example: a 300-character filter with maxLength 220 returns its first 220 characters plus
        /// "...", 223 characters in all. Null returns an empty string.
        /// </summary>
        private static string TrimForTrace(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            {
                return text ?? string.Empty;
            }
            return text.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Reads a specific named value from the record's EventData/UserData
        /// (case-insensitive); empty string if missing.
        /// </summary>
        public static string GetEventDataValue(EventRecord record, string name)
        {
            if (record == null || string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            // Goes through GetRecordData, so consecutive lookups for the same record on this
            // thread share one parsed dictionary.
            string value;
            return GetRecordData(record).TryGetValue(name, out value) ? value : string.Empty;
        }

        /// <summary>
        /// Tries several candidate event-data field names and returns the first
        /// non-empty, non-placeholder value found. Useful when different Windows
        /// versions or locales use different schema names.
        /// </summary>
        public static string GetEventDataValueFallback(EventRecord record, params string[] candidateNames)
        {
            // Follows the same rules as the CachedEventRecord overload. When the record has a
            // RecordId, every candidate after the first hits the per-thread cache, so the XML is
            // parsed once per call.
            if (record == null || candidateNames == null || candidateNames.Length == 0)
            {
                return string.Empty;
            }

            for (int i = 0; i < candidateNames.Length; i++)
            {
                string name = candidateNames[i];
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                string value = GetEventDataValue(record, name);
                if (!string.IsNullOrWhiteSpace(value) && value.Trim() != "-")
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// <see cref="EventRecord.FormatDescription()"/> can throw for events whose
        /// message formatters are not registered on the current machine; this
        /// helper swallows those failures so a single bad record never kills a
        /// scan.
        /// </summary>
        public static string GetSafeEventDescription(EventRecord record)
        {
            if (record == null)
            {
                return string.Empty;
            }
            try
            {
                // A null result from FormatDescription is returned as an empty string.
                return record.FormatDescription() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // Per-thread cache of the last parsed record, so repeated lookups on
        // the same record share one EventData dictionary instead of parsing
        // its XML again.
        [ThreadStatic]
        private static long? _lastRecordId;

        /// <summary>
        /// The log name is part of the match because RecordId values are numbered per channel, so
        /// the same number in two logs must not share data.
        /// </summary>
        [ThreadStatic]
        private static string _lastRecordLogName;

        [ThreadStatic]
        private static Dictionary<string, string> _lastRecordData;

        // Small string allocation amortizer: XmlReader settings pre-allocated.
        private static readonly XmlReaderSettings XmlSettings = new XmlReaderSettings
        {
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            IgnoreWhitespace = true,
            DtdProcessing = DtdProcessing.Ignore,
            CloseInput = false,
        };

        private static Dictionary<string, string> GetRecordData(EventRecord record)
        {
            // A cache hit needs a matching non-null RecordId, the same log name ignoring case, and
            // a stored dictionary. A record without a RecordId stores null here, so it never hits
            // and is reparsed on every lookup.
            if (_lastRecordId.HasValue &&
                _lastRecordId.Value == record.RecordId &&
                string.Equals(_lastRecordLogName, record.LogName, StringComparison.OrdinalIgnoreCase) &&
                _lastRecordData != null)
            {
                return _lastRecordData;
            }

            string xml;
            try
            {
                // If ToXml fails, xml stays null and parses to an empty dictionary, which is then
                // cached like any other result.
                xml = record.ToXml();
            }
            catch (Exception)
            {
                xml = null;
            }

            Dictionary<string, string> parsed = ParseRecordDataXml(xml);

            _lastRecordId = record.RecordId;
            _lastRecordLogName = record.LogName;
            _lastRecordData = parsed;
            return parsed;
        }

        internal static Dictionary<string, string> ParseRecordDataXml(string xml)
        {
            // Keys compare case-insensitively; this is what makes the GetEventDataValue lookups
            // case-insensitive.
            Dictionary<string, string> data =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrEmpty(xml))
            {
                return data;
            }

            try
            {
                using (StringReader sr = new StringReader(xml))
                using (XmlReader reader = XmlReader.Create(sr, XmlSettings))
                {
                    // Only EventData and UserData elements are examined, so System fields such as
                    // EventID are not copied. Each helper consumes its element through the end
                    // tag, and the outer Read continues after it.
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }

                        if (string.Equals(reader.LocalName, "EventData", StringComparison.OrdinalIgnoreCase))
                        {
                            ParseEventDataChildren(reader, data);
                        }
                        else if (string.Equals(reader.LocalName, "UserData", StringComparison.OrdinalIgnoreCase))
                        {
                            ParseUserDataChildren(reader, data);
                        }
                    }
                }
            }
            catch (XmlException)
            {
                // Malformed records keep whatever was parsed before the error.
            }

            return data;
        }

        /// <summary>
        /// Within EventData only Data elements with a non-empty Name attribute are kept, and a
        /// later Data with the same name overwrites an earlier one. Example: &lt;Data
        /// Name="LogonType"&gt; 3 &lt;/Data&gt; stores "LogonType" → "3".
        /// </summary>
        private static void ParseEventDataChildren(XmlReader reader, Dictionary<string, string> data)
        {
            if (reader.IsEmptyElement)
            {
                return;
            }

            // rootDepth marks the EventData element itself. Only its own end tag at that depth
            // ends the loop; the end tags of nested Data elements do not.
            int rootDepth = reader.Depth;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == rootDepth)
                {
                    break;
                }
                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                if (!string.Equals(reader.LocalName, "Data", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string name = reader.GetAttribute("Name");
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                // ReadElementText leaves the reader on this Data element's end tag, which is
                // deeper than rootDepth, so the loop goes on to the next sibling.
                data[name] = ReadElementText(reader).Trim();
            }
        }

        private static void ParseUserDataChildren(XmlReader reader, Dictionary<string, string> data)
        {
            if (reader.IsEmptyElement)
            {
                return;
            }

            int rootDepth = reader.Depth;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == rootDepth)
                {
                    break;
                }
                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                // Each direct child of UserData goes to the recursive element parser, which
                // consumes that child completely before returning.
                ParseUserDataElement(reader, data);
            }
        }

        /// <summary>
        /// Flattens an arbitrary UserData tree into pairs of leaf name and text. Example:
        /// &lt;Op&gt;&lt;Name&gt;x&lt;/Name&gt;&lt;Flag/&gt;&lt;/Op&gt; stores Name="x" and Flag=""
        /// but nothing for Op, because Op has child elements. Names are local names without
        /// namespace. Through StoreIfAbsent the first occurrence of a name wins, unlike EventData,
        /// where the last one wins.
        /// </summary>
        private static void ParseUserDataElement(XmlReader reader, Dictionary<string, string> data)
        {
            string localName = reader.LocalName;

            if (reader.IsEmptyElement)
            {
                StoreIfAbsent(data, localName, string.Empty);
                return;
            }

            int elementDepth = reader.Depth;
            bool hasChildElement = false;
            string textValue = null;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == elementDepth)
                {
                    break;
                }

                if (reader.NodeType == XmlNodeType.Element)
                {
                    hasChildElement = true;
                    ParseUserDataElement(reader, data);
                }
                else if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA)
                {
                    // Text and CDATA pieces are joined. If the element also has child elements,
                    // this text is dropped, because only leaf elements are stored.
                    textValue += reader.Value;
                }
            }

            if (!hasChildElement)
            {
                StoreIfAbsent(data, localName, (textValue ?? string.Empty).Trim());
            }
        }

        /// <summary>
        /// Reads text content for the current element, consuming it up to the
        /// matching end element. Avoids reader.ReadString() which would throw
        /// on mixed content.
        /// </summary>
        private static string ReadElementText(XmlReader reader)
        {
            // Text inside nested child elements is joined in as well, because only the end tag at
            // this element's own depth stops the loop.
            if (reader.IsEmptyElement)
            {
                return string.Empty;
            }

            int depth = reader.Depth;
            string text = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
                {
                    break;
                }
                if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA)
                {
                    text += reader.Value;
                }
            }

            return text ?? string.Empty;
        }

        /// <summary>
        /// Empty names are skipped, and keys that already exist are left untouched.
        /// </summary>
        private static void StoreIfAbsent(Dictionary<string, string> data, string name, string value)
        {
            if (!string.IsNullOrEmpty(name) && !data.ContainsKey(name))
            {
                data[name] = value;
            }
        }

        /// <summary>
        /// Parses a decimal value, tolerating hex (0x...) with Substring.
        /// </summary>
        public static int? ParseInt(string value)
        {
            // NumberStyles.Integer allows surrounding whitespace and a leading sign. The hex
            // fallback needs a "0x" or "0X" prefix. Example: "0x1A" fails as decimal, then "1A"
            // parses as hex to 26, and "0xFFFFFFFF" gives -1 because HexNumber reads the bits as a
            // signed int. Null and anything else return null.
            int parsed;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }
            if (value != null && value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }
            return null;
        }

        public static long? ParseLong(string value)
        {
            // The same two-step parse for 64-bit values: "0x1A" gives 26, and a 16-digit hex
            // string with its top bit set comes back negative.
            long parsed;
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }
            if (value != null && value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                long.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Cheap structured snapshot of an event record.
    /// </summary>
    internal sealed class CachedEventRecord
    {
        public long? RecordId { get; set; }
        public int Id { get; set; }
        public DateTime? TimeCreated { get; set; }
        public string LogName { get; set; }
        public string MachineName { get; set; }
        public string ProviderName { get; set; }
        /// <summary>
        /// When built by BuildCachedRecord, this is empty unless IsDescriptionNeeded(Id) is true.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// When built by BuildCachedRecord, this is the same case-insensitive dictionary instance
        /// that GetRecordData produced, not a copy.
        /// </summary>
        public Dictionary<string, string> Data { get; set; }
    }
}
