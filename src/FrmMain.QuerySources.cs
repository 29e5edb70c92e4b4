/*
 * Collects the form's per-source query machinery and the UI plumbing around it. Grid DataTables
 * are reduced to short "Users: …" style banner lines, and the form's Load, FormClosing and
 * FormClosed handlers wire up, cancel and dispose the shared trace handler, debounce timer and
 * cancellation source in that order. Log messages go through DebugLog, which picks an AppLogger
 * level from a leading symbol. RunCachedQueryAsync runs each source loader on the thread pool
 * behind a lock-guarded cache keyed by source and UTC range, capping every result with
 * ApplyResultLimit before storing it. Remote-tool wrappers log their search locations, turn helper
 * exceptions into onError messages, and DeduplicateRemoteSessions collapses repeated records.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinLogAudit.Helpers;
using WinLogAudit.Models;

namespace WinLogAudit
{
    public partial class FrmMain : Form
    {
		// Extracts distinct, non-empty users and source IP / share values from a
		// helper's grid columns so the banner can surface them.
		private static IEnumerable<string> ExtractRdpInfo(DataTable dt)
        {
            // Sets drop repeats, so a user seen on many rows is listed once; each line is added
            // only when its set is non-empty, so an empty table yields an empty sequence.
            var info = new List<string>();
            var users = new HashSet<string>();
            var sourceIps = new HashSet<string>();
            foreach (DataRow row in dt.Rows)
            {
                TryAddValue(users, row, "User");
                TryAddValue(sourceIps, row, "Source IP");
            }
            if (users.Count > 0) info.Add("Users: " + string.Join(", ", users));
            if (sourceIps.Count > 0) info.Add("Source IPs: " + string.Join(", ", sourceIps));
            return info;
        }

        /// <summary>
        /// Reads the same User and Source IP columns as ExtractRdpInfo and returns the same line
        /// shape; a table lacking either column contributes nothing for it, because TryAddValue
        /// skips absent columns.
        /// </summary>
        private static IEnumerable<string> ExtractNetworkInfo(DataTable dt)
        {
            var info = new List<string>();
            var users = new HashSet<string>();
            var sourceIps = new HashSet<string>();
            foreach (DataRow row in dt.Rows)
            {
                TryAddValue(users, row, "User");
                TryAddValue(sourceIps, row, "Source IP");
            }
            if (users.Count > 0) info.Add("Users: " + string.Join(", ", users));
            if (sourceIps.Count > 0) info.Add("Source IPs: " + string.Join(", ", sourceIps));
            return info;
        }

        /// <summary>
        /// Same pattern as the IP extractors, with the Share Name column in place of Source IP and
        /// the line labelled "Shares".
        /// </summary>
        private static IEnumerable<string> ExtractShareInfo(DataTable dt)
        {
            var info = new List<string>();
            var users = new HashSet<string>();
            var shares = new HashSet<string>();
            foreach (DataRow row in dt.Rows)
            {
                TryAddValue(users, row, "User");
                TryAddValue(shares, row, "Share Name");
            }
            if (users.Count > 0) info.Add("Users: " + string.Join(", ", users));
            if (shares.Count > 0) info.Add("Shares: " + string.Join(", ", shares));
            return info;
        }

        // Local sessions carry Domain/Account Type/Logon Category/Workstation on top of
        // the standard user column.
        private static IEnumerable<string> ExtractLocalInfo(DataTable dt)
        {
            // One set per column; the output keeps the fixed order Users, Domains, Account types,
            // Logon categories, Workstations and omits any empty one.
            var info = new List<string>();
            var users = new HashSet<string>();
            var domains = new HashSet<string>();
            var accountTypes = new HashSet<string>();
            var logonCategories = new HashSet<string>();
            var workstations = new HashSet<string>();
            foreach (DataRow row in dt.Rows)
            {
                TryAddValue(users, row, "User");
                TryAddValue(domains, row, "Domain");
                TryAddValue(accountTypes, row, "Account Type");
                TryAddValue(logonCategories, row, "Logon Category");
                TryAddValue(workstations, row, "Workstation");
            }
            if (users.Count > 0) info.Add("Users: " + string.Join(", ", users));
            if (domains.Count > 0) info.Add("Domains: " + string.Join(", ", domains));
            if (accountTypes.Count > 0) info.Add("Account types: " + string.Join(", ", accountTypes));
            if (logonCategories.Count > 0) info.Add("Logon categories: " + string.Join(", ", logonCategories));
            if (workstations.Count > 0) info.Add("Workstations: " + string.Join(", ", workstations));
            return info;
        }

        /// <summary>
        /// Shared by all the extractors; returning on a missing column lets one helper work across
        /// tables with different schemas instead of throwing on row[column].
        /// </summary>
        private static void TryAddValue(HashSet<string> set, DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column)) return;
            // A DBNull cell's ToString gives an empty string, which the next check rejects, so
            // database nulls never reach the set.
            string value = row[column]?.ToString()?.Trim();
            // Rejects empty text, the "-" placeholder and any single-character value: "a" is
            // dropped, "ab" is kept.
            if (!string.IsNullOrEmpty(value) && value != "-" && value.Length > 1)
                set.Add(value);
        }

        /// <summary>
        /// Order matters here: the evidence button must exist before the tooltip and layout steps,
        /// which only touch btnOpenEvidence when it is non-null.
        /// </summary>
        private void FrmMain_Load(object sender, EventArgs e)
        {
            lblStatusVersion.Text = "Version: " + Application.ProductVersion;
            dtpTo.Value = DateTime.Now;
            // The default query window is the last two days, ending at the moment the form loads.
            dtpFrom.Value = DateTime.Now.AddDays(-2);
            EnsureEvidenceButton();
            // Removing before adding keeps exactly one subscription even if Load runs more than
            // once; the Resize pair below does the same.
            EventLogReaderHelper.Trace -= EventLogTraceHandler;
            EventLogReaderHelper.Trace += EventLogTraceHandler;
            ApplyLightTheme();
            ConfigureTooltips();
            ApplyHeaderLayout();
            Resize -= FrmMain_Resize;
            Resize += FrmMain_Resize;
            // Placeholder cue for filter textbox
            try
            {
                // EM_SETCUEBANNER asks the edit control to show grey placeholder text while the
                // box is empty.
                SendMessage(txtFilter.Handle, EM_SETCUEBANNER, IntPtr.Zero, "Type to filter...");
            }
            catch { /* the cue banner is best-effort: user32 is absent outside Windows */ }
            // Initialise empty tables
            InitializeEmptyTables();
            // Runs after the empty tables exist, so tab captions and statistics start from zero
            // rows rather than from missing tables.
            UpdateAllTabInfos();
            RefreshStatistics();
            //Make sure admin rights exist
            if (!IsElevated())
            {
                // Lack of elevation only produces a warning; querying stays enabled and sources
                // that need admin rights report their own errors.
                lblStatus.Text = "⚠ Warning: Not running as Administrator — some data may be incomplete.";
                lblStatus.ForeColor = AccentOrange;
            }
        }

        /// <summary>
        /// The shutdown flag is set first so any trace or log callback queued behind this handler
        /// is dropped by EventLogTraceHandler and DebugLog; the running query is then cancelled.
        /// </summary>
        private void FrmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            _isShuttingDown = true;
            EventLogReaderHelper.Trace -= EventLogTraceHandler;
            AppLogger.LogEmitted -= AppLoggerHandler;
            try
            {
                _queryCancellation?.Cancel();
            }
            catch { /* best-effort cancellation */ }
        }

        /// <summary>
        /// Repeats the unsubscriptions from FormClosing, then releases the debounce timer and the
        /// cancellation source that FormClosing only cancelled.
        /// </summary>
        private void FrmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            EventLogReaderHelper.Trace -= EventLogTraceHandler;
            AppLogger.LogEmitted -= AppLoggerHandler;
            try
            {
                _filterDebounceTimer?.Stop();
                _filterDebounceTimer?.Dispose();
                // Nulling the fields lets the null-conditional calls elsewhere skip them rather
                // than touch disposed objects.
                _filterDebounceTimer = null;
            }
            catch { /* timer cleanup best-effort */ }

            try
            {
                _queryCancellation?.Dispose();
                _queryCancellation = null;
            }
            catch { /* CTS disposal best-effort */ }
        }

        private void EventLogTraceHandler(string message)
        {
        // Same late-callback guard as DebugLog — queued Trace delegates
            // can fire on the UI thread after this form has closed.
            if (_isShuttingDown || IsDisposed || Disposing || string.IsNullOrWhiteSpace(message))
                return;

            // Forward to the application log
            DebugLog(message);
        }

		// ── UI helpers ────────────────────────────────────────────────────
		private void FrmMain_Resize(object sender, EventArgs e) => ApplyHeaderLayout();

        /// <summary>
        /// Lays the toolbar out left to right with a running x, each control placed at the previous
        /// control's Right plus a gap; it runs on load and on every resize, so all positions are
        /// recomputed from scratch.
        /// </summary>
        private void ApplyHeaderLayout()
        {
            int spacing = 15;
            int verticalCenter = 14;

            // Logo / title
            lblAppTitle.Location = new Point(spacing, verticalCenter + 1);
            lblAppTitle.AutoSize = true;
            // Labels sit 4 px below the pickers' top and buttons 1 px above it, so their text
            // lines up along verticalCenter.
            int x = lblAppTitle.Right + 26;

            // Date range: from, to
            lblFrom.Location = new Point(x, verticalCenter + 4);
            x = lblFrom.Right + 6;

            dtpFrom.Location = new Point(x, verticalCenter);
            dtpFrom.Width = 155;
            x = dtpFrom.Right + 12;

            lblTo.Location = new Point(x, verticalCenter + 4);
            x = lblTo.Right + 6;

            dtpTo.Location = new Point(x, verticalCenter);
            dtpTo.Width = 155;
            x = dtpTo.Right + 16;

            // Actions: query, export, evidence
            btnQuery.Location = new Point(x, verticalCenter - 1);
            btnQuery.Size = new Size(100, 32);
            x = btnQuery.Right + 8;

            btnExport.Location = new Point(x, verticalCenter - 1);
            btnExport.Size = new Size(110, 32);
            x = btnExport.Right + 8;

            // The evidence button is created at run time, so its slot is filled only when it
            // exists.
            if (btnOpenEvidence != null)
            {
                btnOpenEvidence.Location = new Point(x, verticalCenter - 1);
                btnOpenEvidence.Size = new Size(120, 32);
            }

            // Filter on the far right; collapse it (and the result limit) on narrow windows
            int filterWidth = Math.Max(220, Math.Min(300, panelHeader.ClientSize.Width / 4));
            txtFilter.Width = filterWidth;
            // Right-aligned with an 18 px margin; the max-results box and its label then chain
            // leftwards from it.
            txtFilter.Location = new Point(panelHeader.ClientSize.Width - 18 - filterWidth, verticalCenter + 2);

            numMaxResults.Width = 90;
            numMaxResults.Location = new Point(txtFilter.Left - 8 - numMaxResults.Width, verticalCenter + 1);
            lblMaxResults.Location = new Point(numMaxResults.Left - 6 - lblMaxResults.Width, verticalCenter + 4);

            // The old “Filter” label caption is no longer needed; the placeholder inside the box is enough.
            lblFilterCaption.Visible = false;
            const int filterGap = 18; // minimum breathing room between the last toolbar control and the filter controls
            int actionRight = btnOpenEvidence != null ? btnOpenEvidence.Right : btnExport.Right;
            // With a 900 px header the filter is 225 wide at left 657; if the action buttons end
            // at 650, 657 is not greater than 668, so the filter, limit box and label are all
            // hidden.
            bool showFilter = txtFilter.Left > actionRight + filterGap;
            txtFilter.Visible = showFilter;
            numMaxResults.Visible = showFilter;
            lblMaxResults.Visible = showFilter;

            // Status line below the toolbar.
            lblStatus.Location = new Point(20, 50);
            // The status line spans the header width less a 20 px margin on each side.
            lblStatus.Size = new Size(panelHeader.ClientSize.Width - 40, 22);
        }

        private void ConfigureTooltips()
        {
            _toolTip.SetToolTip(btnQuery, "Query logon events in the selected time range");
            _toolTip.SetToolTip(btnExport, "Export the active tab to CSV/JSON/Excel XML (rows follow the active filter) or all tabs with data to an HTML report");
            if (btnOpenEvidence != null)
                _toolTip.SetToolTip(btnOpenEvidence, "Open and highlight the evidence file for the selected row");
            _toolTip.SetToolTip(txtFilter, "Filter all tabs by any field (text or date). Prefix with 're:' for a regex, e.g. re:^192\\.168\\.");
            _toolTip.SetToolTip(dtpFrom, "Query start date and time");
            _toolTip.SetToolTip(dtpTo, "Query end date and time");
            // "0 = unlimited" in these tooltips matches ApplyResultLimit, which skips truncation
            // when _maxResultsPerSource is zero or below.
            _toolTip.SetToolTip(lblMaxResults, "Maximum records kept per source. 0 = unlimited. Applied on the next Query.");
            _toolTip.SetToolTip(numMaxResults, "Maximum records kept per source. 0 = unlimited. Applied on the next Query. Overrides WINLOGAUDIT_MAX_RESULTS_PER_SOURCE.");
        }

		/// <summary>
		/// Creates the button only when the field is null, so its Click handler is attached exactly
		/// once; its position and size are set later by ApplyHeaderLayout.
		/// </summary>
		private void EnsureEvidenceButton()
        {
            if (btnOpenEvidence != null) return;

            btnOpenEvidence = new Button
            {
                Name = "btnOpenEvidence",
                Text = "Evidence",
                UseVisualStyleBackColor = false,
                TabStop = false
            };
            btnOpenEvidence.Click += btnOpenEvidence_Click;

            if (panelHeader != null)
            {
                panelHeader.Controls.Add(btnOpenEvidence);
                // BringToFront keeps the new button above header controls that could overlap it;
                // without panelHeader the button exists but sits in no container.
                btnOpenEvidence.BringToFront();
            }
        }

        /// <summary>
        /// Without an active grid the click only sets an orange status message; otherwise the grid
        /// is handed to OpenEvidenceFileFolder.
        /// </summary>
        private void btnOpenEvidence_Click(object sender, EventArgs e)
        {
            DataGridView grid = GetActiveGrid();
            if (grid == null)
            {
                lblStatus.Text = "No active grid available.";
                lblStatus.ForeColor = AccentOrange;
                return;
            }

            OpenEvidenceFileFolder(grid);
        }
		
		// ── Centralized status logging for UI ──────────────────────
        // Single entry point for the whole form, delegating to the AppLogger
        // facade. Messages keep their ✓/⚠/✗ convention, which selects the log level.
        private void DebugLog(string message, bool detailed = false)
        {
            // Late callbacks from the queued Trace bridge can arrive after the form
            // has closed; skip them.
            if (_isShuttingDown || IsDisposed || Disposing || string.IsNullOrWhiteSpace(message))
                return;
            // The detailed flag wins over the prefix, so a verbose message starting with ⚠ still
            // goes to Verbose.
            if (detailed) { AppLogger.Verbose(message); return; }
            if (message.StartsWith("⚠")) { AppLogger.Warning(message); return; }
            // Error-level messages carry no exception object; any text not matching a warning or
            // error prefix, including ✓ and →, is logged as Info.
            if (message.StartsWith("❌") || message.StartsWith("✗")) { AppLogger.Error(message, null); return; }
            AppLogger.Info(message);
        }

        private void DebugLogVerbose(string message)
        {
            DebugLog(message, detailed: true);
        }

        // Global result ceiling: applied at final materialization to every
        // provider's list before it reaches a grid. 0 = unlimited.
        // Returns the truncated list; callers should warn the user when
        // truncation actually occurred.
        private List<T> ApplyResultLimit<T>(List<T> results, string sourceName = null, Action<string> onWarning = null)
        {
            if (results == null)
                return new List<T>();

            // A null input becomes a new empty list; a list within the limit is returned as the
            // same instance, not a copy.
            if (_maxResultsPerSource <= 0 || results.Count <= _maxResultsPerSource)
                return results;

            int original = results.Count;
            // Take keeps the leading items, so which rows survive depends on the loader's
            // ordering: with a limit of 500 and 1200 rows, the first 500 are kept and the message
            // reads "1200 → 500 (limit 500)".
            var truncated = results.Take(_maxResultsPerSource).ToList();
            string msg = string.Format(
                "{0} truncated: {1} → {2} (limit {3}). Refine the date range or raise Max/tab in the header (0 = unlimited).",
                sourceName ?? "Results", original, truncated.Count, _maxResultsPerSource);

            DebugLog("⚠ " + msg);
            // onWarning receives the message without the ⚠ prefix that the debug log line carries.
            onWarning?.Invoke(msg);
            return truncated;
        }

        // The result cache is keyed per data source + exact UTC range.
        private string BuildQueryCacheKey(string sourceName, DateTime begin, DateTime end)
        {
           // Both bounds go through EventLogReaderHelper.ToUtc and the round-trip "O" format, so
           // two ranges that map to different UTC instants never share a key, and the source-name
           // prefix keeps sources apart.
           return string.Format(
                "{0}|{1:O}|{2:O}",
               sourceName,
                EventLogReaderHelper.ToUtc(begin),
                EventLogReaderHelper.ToUtc(end));
        }

        private bool TryGetCachedResult<T>(string sourceName, DateTime begin, DateTime end, out List<T> result)
        {
            result = null;

            string key = BuildQueryCacheKey(sourceName, begin, end);

            lock (_queryCacheLock)
            {
                // An entry stored under the key with a different list type fails the pattern match
                // and counts as a miss; a hit returns the cached list instance itself, shared with
                // earlier callers.
                if (_queryCache.TryGetValue(key, out object cached)
                    && cached is List<T> casted)
                {
                    result = casted;
                    return true;
                }
            }

            return false;
        }

        private void StoreCachedResult<T>(string sourceName, DateTime begin, DateTime end, List<T> result)
        {
            // Only non-null lists are cached; an existing entry for the same key is overwritten.
            if (result == null)
                return;

            string key = BuildQueryCacheKey(sourceName, begin, end);

            lock (_queryCacheLock)
            {
                _queryCache[key] = result;

                if (_queryCache.Count > MaxCacheEntries)
                {
                    // Removes the overflow plus 10 more, so a full cache is not trimmed again on
                    // every store. With MaxCacheEntries = 60 and 61 entries, 11 keys go and 50
                    // remain.
                    int removeCount = _queryCache.Count - MaxCacheEntries + 10;
                    // Keys are copied first because removing entries while enumerating Keys
                    // directly would invalidate the enumerator; removal takes the first keys in
                    // that enumeration order.
                    var oldestKeys = new List<string>(_queryCache.Keys);

                    for (int i = 0; i < removeCount && i < oldestKeys.Count; i++)
                        _queryCache.Remove(oldestKeys[i]);

                    DebugLog($"Query cache trimmed: removed {removeCount} oldest entries (limit {MaxCacheEntries}).", detailed: true);
                }
            }
        }

        /// <summary>
        /// Flow: check cancellation, try the cache, otherwise time the loader, cap the result,
        /// store it and return it; the task faults with the loader's exception and nothing is
        /// cached on failure.
        /// </summary>
        private Task<List<T>> RunCachedQueryAsync<T>(
            string sourceName,
            DateTime begin,
            DateTime end,
            Func<DateTime, DateTime, Action<string>, List<T>> loader,
            Action<string> onError,
            CancellationToken cancellationToken)
        {
            // What a source reports through onError is also kept, under the warning lock, for the
            // summary and the permission dialog shown when the query ends, when it says that
            // something could not be read; the sources' log lines only reach onError.
            Action<string> reportAndKeep = message =>
            {
                onError?.Invoke(message);
                if (!IsReadWarning(message)) return;
                lock (_warningLock)
                {
                    _recentWarnings.Add(message);
                }
            };

            return Task.Run(() =>
            {
                // Cancellation is checked only before work starts; once the loader runs it is not
                // interrupted from here.
                cancellationToken.ThrowIfCancellationRequested();

                // Explicit cache-hit trace (verbose) makes the
                // Query-time reuse visible
                if (TryGetCachedResult(sourceName, begin, end, out List<T> cachedResult))
                {
                    DebugLog($"↺ Cache hit for {sourceName} " +
                        $"({cachedResult.Count} result(s)).", detailed: true);

                    // A hit skips ApplyResultLimit because lists are capped before they are
                    // stored.
                    return cachedResult;
                }

                DebugLog($"→ Querying {sourceName}", detailed: true);

                var sw = Stopwatch.StartNew();

                List<T> result;

                try
                {
                    // The loader gets reportAndKeep rather than onError, so its messages are both
                    // forwarded and, when they are read warnings, collected.
                    result = loader(begin, end, reportAndKeep);
                }
                catch
                {
                    sw.Stop();

                    DebugLog(
                        $"✗ {sourceName} failed after {sw.Elapsed.TotalMilliseconds:F0} ms.",
                        detailed: true);

                    // A bare throw rethrows with the original stack, after the failure time has
                    // been logged.
                    throw;
                }

                sw.Stop();

                // Counted before the cap so the log can show how many rows were cut; a null result
                // counts as 0 and ApplyResultLimit turns it into an empty list.
                int originalCount = result?.Count ?? 0;
                // Enforce the global result ceiling on every source, then cache.
                result = ApplyResultLimit(result, sourceName, reportAndKeep);
                StoreCachedResult(sourceName, begin, end, result);

                string truncatedNote = originalCount > result.Count
                    ? $" (truncated {originalCount}→{result.Count})"
                    : string.Empty;
                DebugLog(
                    $"✓ {sourceName}: {result.Count} result(s) in {sw.Elapsed.TotalMilliseconds:F0} ms{truncatedNote}.",
                    detailed: true);

                return result;
            }, cancellationToken);
        }

        /// <summary>
        /// Turns any helper exception into an "[name] Error: message" sent to onError plus an empty
        /// list, and a null result into an empty list; onError is invoked without a null check, so
        /// callers pass a delegate.
        /// </summary>
        private List<RemoteAccessSession> SafeExecuteHelper(
            Func<List<RemoteAccessSession>> helper,
            string helperName,
            Action<string> onError)
        {
            try
            {
                var results = helper();
                // The ✓ prefix makes this an Info-level line in DebugLog.
                DebugLog($"✓ {helperName}: {results?.Count ?? 0} results");
                return results ?? new List<RemoteAccessSession>();
            }
            catch (Exception ex)
            {
                string message = $"[{helperName}] Error: {ex.Message}";
                DebugLog($"✗ {message}");
                onError(message);
                return new List<RemoteAccessSession>();
            }
        }
        // ── Log search locations in one call ─────────────
        private void DebugLogSearchLocations(string software, params string[] locations)
        {
            // The location strings are only written to the verbose log; the helpers do their own
            // searching.
            DebugLogVerbose($"[{software}] Search locations:");
            foreach (var loc in locations)
                DebugLogVerbose($"   - {loc}");
        }

        // ── Remote access provider wrappers ───────────────────────────────
        // Each wrapper owns the tab-specific diagnostics and delegates error
        // handling to SafeExecuteHelper so UI error contracts stay uniform.
        private List<RemoteAccessSession> QuickAssistWrapper(DateTime begin, DateTime end, Action<string> onError)
        {
            // Every wrapper below has the loader signature RunCachedQueryAsync expects and follows
            // this shape: log its search locations, then run its helper through SafeExecuteHelper
            // with the same range and onError.
            DebugLogSearchLocations("Quick Assist",
                @"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Remote Assistance",
                @"%LocalAppData%\\Packages\\MicrosoftCorporationII.QuickAssist_*",
                @"%ProgramData%\\Microsoft\\Windows\\QuickAssist"
            );

            return SafeExecuteHelper(
                () => GetQuickAssistSessions.GetSessions(begin, end, onError),
                "Quick Assist",
                onError);
        }

        private List<RemoteAccessSession> ChromeRDPWrapper(DateTime begin, DateTime end, Action<string> onError)
        {
            DebugLogSearchLocations("Chrome RDP",
                @"%AppData%\Google\Chrome Remote Desktop",
                @"%LocalAppData%\Google\Chrome Remote Desktop",
                @"%ProgramData%\Google\Chrome Remote Desktop",
                @"HKCU/HKLM\Software\Google\Chrome\NativeMessagingHosts"
            );

            return SafeExecuteHelper(
                () => GetChromeRemoteDesktopSessions.GetSessions(begin, end, onError),
                "Chrome RDP",
                onError);
        }

        private List<RemoteAccessSession> RustDeskWrapper(DateTime begin, DateTime end, Action<string> onError)
        {
            DebugLogSearchLocations("RustDesk",
                @"HKCU\Software\RustDesk",
                @"%AppData%\RustDesk",
                @"%AppData%\RustDesk\log",
                @"%ProgramData%\RustDesk"
            );

            return SafeExecuteHelper(
                () => GetRustDeskSessions.GetSessions(begin, end, onError),
                "RustDesk",
                onError);
        }

        private List<RemoteAccessSession> SplashtopWrapper(DateTime begin, DateTime end, Action<string> onError)
        {
            DebugLogSearchLocations("Splashtop",
                @"HKCU/HKLM\Software\Splashtop",
                @"HKLM\Software\Wow6432Node\Splashtop",
                @"%AppData%\Splashtop",
                @"%ProgramData%\Splashtop",
                @"%ProgramFiles(x86)%\Splashtop\Splashtop Remote\Server\log"
            );

            return SafeExecuteHelper(
                () => GetSplashtopSessions.GetSessions(begin, end, onError),
                "Splashtop",
                onError);
        }

        private List<RemoteAccessSession> ConnectWiseWrapper(DateTime begin, DateTime end, Action<string> onError)
        {
            DebugLogSearchLocations("ScreenConnect",
                @"HKLM\Software\ConnectWise",
                @"HKLM\Software\Wow6432Node\ConnectWise",
                @"HKLM\...\Uninstall\ScreenConnect* (enumerated)",
                @"C:\Program Files (x86)\ScreenConnect",
                @"%ProgramData%\ScreenConnect"
            );

            return SafeExecuteHelper(
                () => GetConnectWiseControlSessions.GetSessions(begin, end, onError),
                "ScreenConnect",
                onError);
        }

        private List<RemoteAccessSession> VNCWrapper(DateTime begin, DateTime end, Action<string> onError)
        {
            DebugLogSearchLocations("VNC",
                @"HKCU/HKLM\Software\RealVNC / TightVNC / UltraVNC",
                @"%ProgramData%\RealVNC / TightVNC / UltraVNC",
                @"%ProgramFiles%\RealVNC\VNC5\logs",
                @"%AppData%\RealVNC / TightVNC / UltraVNC"
            );

            return SafeExecuteHelper(
                () => GetVNCSessions.GetSessions(begin, end, onError),
                "VNC",
                onError);
        }

        private List<RemoteAccessSession> RemoteUtilsWrapper(DateTime begin, DateTime end, Action<string> onError)
        {
            DebugLogSearchLocations("Remote Utilities",
                @"HKCU/HKLM\Software\RemoteUtilities",
                @"%AppData%\Remote Utilities",
                @"%ProgramFiles%\Remote Utilities - Host",
                @"%ProgramData%\Remote Utilities"
            );

            // The name passed to SafeExecuteHelper, not the label logged above, prefixes this
            // wrapper's error messages and success count.
            return SafeExecuteHelper(
                () => GetRemoteUtilitiesSessions.GetSessions(begin, end, onError),
                "Remote Utils",
                onError);
        }

        // ── OpenSSH ─────────────────────────────────────────
        private List<RemoteAccessSession> OpenSSHWrapper(DateTime begin, DateTime end, Action<string> onError)
        {
            DebugLogSearchLocations("OpenSSH",
                "EventLog: OpenSSH/Operational",
                "EventLog: OpenSSH/Admin",
                "%ProgramData%\\\\ssh\\\\logs");
            return SafeExecuteHelper(
                () => GetOpenSSHSessions.Get(begin, end, onError),
                "OpenSSH", onError);
        }

        // ── PsExec ─────────────
        private List<RemoteAccessSession> PsExecWrapper(DateTime begin, DateTime end, Action<string> onError)
        {
            DebugLogSearchLocations("PsExec",
                "EventLog: Security (4688, 5145, etc)",
                "Process traces containing psexec",
                "Admin shares access traces");
            return SafeExecuteHelper(
                () => GetPsExecSessions.GetSessions(begin, end, onError),
                "PsExec", onError);
        }

        // ── N-able Take Control ─────────────────────────────
        private List<RemoteAccessSession> NableTakeControlWrapper(DateTime begin, DateTime end, Action<string> onError)
        {
            DebugLogSearchLocations("N-able Take Control",
                "EventLog: Application provider=N-able Take Control/Take Control Agent/BeAnywhere/GetSupportService",
                @"%ProgramData%\GetSupportService",
                @"%ProgramData%\N-able Technologies",
                @"%ProgramFiles(x86)%\BeAnywhere Support Express",
                @"HKLM\Software\N-able Technologies\Take Control");
            return SafeExecuteHelper(
                () => GetNableTakeControlSessions.GetSessions(begin, end, onError),
                "N-able Take Control", onError);
        }

        // ── SolarWinds Dameware ─────────────────────────────
        private List<RemoteAccessSession> SolarWindsDamewareWrapper(DateTime begin, DateTime end, Action<string> onError)
        {
            DebugLogSearchLocations("SolarWinds Dameware",
                "EventLog: Application provider=SolarWinds Dameware/DameWare Mini Remote Control",
                @"%ProgramFiles%\SolarWinds\Dameware Remote Support",
                @"%ProgramData%\DameWare Development",
                @"HKLM\Software\SolarWinds\DameWare Remote Support");
            return SafeExecuteHelper(
                () => GetSolarWindsDamewareSessions.GetSessions(begin, end, onError),
                "SolarWinds Dameware", onError);
        }
		
		// ── Helper: Deduplicate ──────────────────────────
        private List<RemoteAccessSession> DeduplicateRemoteSessions(
            string helperName,
            List<RemoteAccessSession> sessions)
        {
            // Null or empty input gives a new empty list, never the caller's list.
            if (sessions == null || sessions.Count == 0)
                return new List<RemoteAccessSession>();

            // Keys compare case-insensitively, so records differing only in letter case of user,
            // status or details collapse into one.
            var byIdentity = new Dictionary<string, RemoteAccessSession>(StringComparer.OrdinalIgnoreCase);
            foreach (var session in sessions)
            {
                if (session == null)
                    continue;

                string key = BuildRemoteSessionDedupKey(session);
                // Strict greater-than keeps the first record on a tie; a later one replaces it
                // only with a higher field score.
                if (!byIdentity.TryGetValue(key, out var existing))
                    byIdentity[key] = session;
                else if (GetRemoteSessionScore(session) > GetRemoteSessionScore(existing))
                    byIdentity[key] = session;
            }

            // Newest first by StartTime, falling back to EndTime; records with neither sort last.
            var results = byIdentity.Values
                .OrderByDescending(s => s.StartTime ?? s.EndTime ?? DateTime.MinValue)
                .ToList();
            // Null entries are skipped above but still counted here: five inputs with one null and
            // two sharing a key give three results and "removed 2".
            int removed = sessions.Count - results.Count;
            if (removed > 0)
                DebugLog($"[{helperName}] Dedup removed {removed} duplicate records ({sessions.Count} -> {results.Count}).");

            return results;
        }

        // Identity of a remote-tool record for deduplication: the same tool, times, peer, user,
        // status and text. Records read twice, e.g. from a log file that a folder scan also
        // matches, share one key; registry evidence without times stays apart through its text.
        private static string BuildRemoteSessionDedupKey(RemoteAccessSession session)
        {
            // Times are formatted to whole seconds, so records differing only below a second share
            // a key; null fields become empty segments between the "|" separators.
            return string.Join("|",
                session.Software ?? string.Empty,
                session.StartTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty,
                session.EndTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty,
                session.RemoteId ?? string.Empty,
                session.RemoteIpAddress ?? string.Empty,
                session.UserName ?? string.Empty,
                session.Status ?? string.Empty,
                session.IsFailedAttempt ? "failed" : string.Empty,
                session.Details ?? string.Empty);
        }

        // Of two records with one key, the one that carries more of the fields shown in the grid
        // is kept; a tie keeps the record seen first.
        private static int GetRemoteSessionScore(RemoteAccessSession session)
        {
            // Thirteen text fields plus EventId give a score from 0 to 14; whitespace-only text
            // counts as missing.
            string[] fields =
            {
                session.RemoteHostName, session.RemotePort, session.ConnectionType, session.Direction,
                session.LocalUserName, session.SessionId, session.AuthenticationType, session.RemoteOS,
                session.RemoteVersion, session.BytesTransferred, session.LogSource, session.MachineName,
                session.EvidenceFilePath
            };
            int score = fields.Count(f => !string.IsNullOrWhiteSpace(f));
            if (session.EventId.HasValue) score++;
            return score;
        }

        // Verbose trace of where a tool's records came from: records per log source and the
        // number of distinct evidence files.
        private void DebugLogEvidenceSummary(string software, List<RemoteAccessSession> sessions)
        {
            if (sessions == null || sessions.Count == 0)
                return;

            // Records with a blank LogSource are grouped as "unknown", giving text such as
            // "EventLog=3, unknown=1".
            var bySource = sessions
                .GroupBy(s => string.IsNullOrWhiteSpace(s.LogSource) ? "unknown" : s.LogSource)
                .Select(g => g.Key + "=" + g.Count());
            // Evidence paths are compared case-insensitively, so one file seen with different
            // casing is counted once.
            int files = sessions
                .Where(s => !string.IsNullOrWhiteSpace(s.EvidenceFilePath))
                .Select(s => s.EvidenceFilePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            DebugLogVerbose($"[{software}] Evidence: {string.Join(", ", bySource)}; {files} evidence file(s).");
        }

        // True when the process runs with administrator rights (root under Mono), which the
        // Security channel needs.
        private static bool IsElevated()
        {
            try
            {
                // The using block disposes the identity; any failure while obtaining it lands in
                // the catch and is treated as not elevated, which makes Load show its warning.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
