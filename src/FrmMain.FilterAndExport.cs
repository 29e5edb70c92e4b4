/*
 * Manages the sidebar of tab buttons and the data behind their grids. It counts rows per tab, lays
 * the buttons out with Timeline first and the rest by count, and applies the filter box text to
 * every tab. The filter is applied either as a LIKE row filter on the BindingSource or as a regex
 * pass that rebinds a filtered copy of the table. _originalTables holds each grid's full table
 * while a regex copy is bound, and RestoreOriginalTable puts it back before another filter mode
 * runs. Export snapshots metadata on the UI thread, then writes CSV, JSON, Excel XML or an
 * all-tabs HTML report on a Task.Run thread, each followed by a SHA256 sidecar, while _isExporting
 * holds filter changes back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;
using System.Threading.Tasks;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WinLogAudit.Helpers;

namespace WinLogAudit {

    public partial class FrmMain : Form {

        /// <summary>
        /// Sets each tab's LogCount from the row count of the DataTable behind its BindingSource.
        /// Under a Contains filter that is the full table count, because the LIKE filter lives on
        /// the BindingSource. Under a regex filter the bound table is the filtered copy, so the
        /// count is the number of matches. Tabs without a grid are skipped, and tabs bound to
        /// anything else only get a log line.
        /// </summary>
        private void UpdateTabLogCounts() {
            foreach (var tab in tabButtons) {
                if (tab.GridView != null) {
                    if (tab.GridView.DataSource is BindingSource bs && bs.DataSource is DataTable dt) {
                        tab.LogCount = dt.Rows.Count;
                        tab.Invalidate();

                        // Guard: a tab's table can hold rows while its (invisible,
                        // cached) grid is not bound — e.g. the RDP Sessions tab
                        // right after the combined Remote Access query. Re-bind so
                        // the tab renders what its counter claims.
                        if (dt.Rows.Count > 0 && tab.GridView.Rows.Count == 0) {
                            DebugLog($"⚠ '{tab.Text}' grid was empty while its table had {dt.Rows.Count} row(s); re-binding.");
                            // Clearing first makes the second assignment a real change of
                            // DataSource, so the grid rebuilds its rows from bs.
                            tab.GridView.DataSource = null;
                            tab.GridView.DataSource = bs;
                            tab.Invalidate();
                        }

                        DebugLog($"[TabState] {tab.Text}: table={dt.Rows.Count} grid={tab.GridView.Rows.Count} filter='{bs.Filter ?? string.Empty}'");
                    } else {
                        DebugLog($"[TabState] {tab.Text}: no DataTable bound (dataSource={(tab.GridView.DataSource?.GetType().Name ?? "null")})");
                    }
                }
            }
        }

        // Requisitos: 
        // 1) Timeline fica sempre na primeira linha (força ordem manual no reorder).
        // 2) Ordena as outras abas por número de logs (decrescente).
        // 3) A aba ativa continua ativa e visivelmente distinta após a reordenação.
        private void ReorderTabsByLogCount() {
            // Guarda referência do tab atualmente selecionado:
            var selectedTabButton = GetCurrentTabButton();

            // Timeline is matched by text, ignoring case; every other button goes into the list
            // that is sorted by count below.
            TabButton timelineTab = null;
            var others = new List<TabButton>();
            foreach (var tabButton in tabButtons) {
                if (string.Equals(tabButton?.Text, "Timeline", StringComparison.OrdinalIgnoreCase)) {
                    timelineTab = tabButton;
                } else {
                    others.Add(tabButton);
                }
            }

            // Ordena as restantes por LogCount decrescente
            others.Sort((a, b) => b.LogCount.CompareTo(a.LogCount));

            // Locations are relative to the visible area, so a scrolled sidebar's offset is added
            // to keep Timeline at the top of the scrolled content.
            int y = 5 + pnlSidebar.AutoScrollPosition.Y;
            // Buttons are stacked from the top with a fixed step. With the sidebar scrolled down
            // 40 px, AutoScrollPosition.Y is -40, so Timeline lands at y = -35 and the n-th later
            // button at -35 + n × TabButtonSpacing. List.Sort is not stable, so tabs with equal
            // counts may swap places between calls.
            int rowHeight = TabButtonSpacing;

            // Index is rewritten to follow the new visual order, which is why the selected
            // button's Index has to be read again afterwards.
            int newIndex = 0;

            if (timelineTab != null) {
                timelineTab.Location = new Point(5, y);
                y += rowHeight;
                timelineTab.Index = newIndex++;
            }
            foreach (var tabButton in others) {
                tabButton.Location = new Point(5, y);
                y += rowHeight;
                tabButton.Index = newIndex++;
            }

            // Mantém ativo o tab que estava selecionado, com o seu novo Index:
            if (selectedTabButton != null) {
                // The selected button was captured before the loop, so its new Index becomes
                // currentTabIndex. Otherwise currentTabIndex would point at whichever tab now sits
                // at the old position.
                currentTabIndex = selectedTabButton.Index;
            }

            pnlSidebar.Invalidate();
            // When no button matched currentTabIndex, the index is passed on unchanged.
            SelectTab(currentTabIndex); // Garante visual consistente do tab corretamente ativo
        }

        private void txtFilter_TextChanged(object sender, EventArgs e) {
            string filter = txtFilter.Text.Trim();
            // Empty or whitespace-only text clears every tab at once, without waiting.
            if (string.IsNullOrEmpty(filter)) {
                // Stopping here cancels a pending pass for text that has just been deleted.
                _filterDebounceTimer?.Stop();
                ApplyFilterToAllTabs(string.Empty);
                return;
            }

            // Stop followed by Start resets the countdown, so quick typing leads to one filter
            // pass after the pause rather than one per key.
            _filterDebounceTimer?.Stop();
            _filterDebounceTimer?.Start();
        }

        private void ApplyFilterToAllTabs(string rawText) {
            // An export reads the grids off the UI thread, so a filter set meanwhile waits on the
            // debounce timer, which applies the box's text once the export has finished.
            if (_isExporting) {
                _filterDebounceTimer?.Start();
                return;
            }

            // The text is parsed once and the same filter object is applied to every tab. A parse
            // error is reported, but the loop below still runs with whatever Mode the parse
            // returned.
            GridFilter parsedFilter = GridFilter.Parse(rawText);
            if (parsedFilter.Error != null) {
                // The regex would otherwise suppress all results silently.
                lblStatus.Text = "❌ Invalid regex filter: " + parsedFilter.Error;
                lblStatus.ForeColor = AccentRed;
                DebugLog($"⚠ Invalid regex filter '{rawText}': {parsedFilter.Error}");
            }

            // Shared deadline so a pathological pattern cannot stall the UI thread
            // beyond the budget, no matter how many tabs are open.
            Stopwatch regexDeadline = Stopwatch.StartNew();
            // Once any tab exceeds the budget, the |= below keeps timedOut true. Each later regex
            // tab is then cleared and restored instead of filtered, while Contains and None modes
            // keep running because they evaluate no regex.
            bool timedOut = false;

            foreach (var tab in tabButtons) {
                if (tab?.GridView?.DataSource is BindingSource bs) {
                    if (!(bs.DataSource is DataTable dt)) continue;

                    if (timedOut && parsedFilter.Mode == GridFilterMode.Regex) {
                        // Deadline already exceeded: leave the tab unfiltered rather
                        // than showing a panel that silently contradicts the tab count.
                        try { bs.RemoveFilter(); } catch { }
                        RestoreOriginalTable(tab.GridView, bs);
                        continue;
                    }

                    // Only the regex path can return true. The tab that hits the deadline returns
                    // before its copy is bound, so it keeps the binding it had.
                    timedOut |= ApplyFilter(tab.GridView, bs, dt, parsedFilter, regexDeadline);
                }
            }

            if (timedOut) {
                // RegexFilterDeadlineMs is in milliseconds and is shown as whole seconds rounded
                // by F0; a budget of 1500 would read "2s".
                lblStatus.Text = $"⚠ Regex filter aborted after {RegexFilterDeadlineMs / 1000.0:F0}s — results are only partially filtered. Narrow the pattern or use plain text.";
                lblStatus.ForeColor = AccentOrange;
                DebugLog("⚠ Regex filter exceeded the evaluation deadline; remaining tabs left unfiltered.");
            }

            // Runs after every pass, including a timed-out one, so the panel follows what the tabs
            // now show.
            RefreshStatistics();
        }

        /// <summary>
        /// Putting the key in the filter box raises TextChanged, so the key goes through the same
        /// debounce and parsing as typed text. A blank key returns early so it cannot clear an
        /// active filter.
        /// </summary>
        private void ApplyStatsFilter(string key) {
            if (string.IsNullOrWhiteSpace(key))
                return;

            txtFilter.Text = key;
        }

        /// <summary>
        /// Collects one StatsSource per tab whose grid is bound through a BindingSource to a
        /// DataTable, skipping Timeline. The sources and the trimmed filter text go to
        /// StatsAggregator. Rows is the lazy iterator from GetExportRows, so it is read when the
        /// aggregator enumerates it, not here. Any exception is logged, and the panel keeps its
        /// previous summary.
        /// </summary>
        private void RefreshStatistics() {
            if (statsPanel == null)
                return;

            try {
                var sources = new List<StatsSource>();
                foreach (var tab in tabButtons) {
                    if (tab?.GridView == null || string.Equals(tab.Text, "Timeline", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!(tab.GridView.DataSource is BindingSource bs))
                        continue;

                    if (!(bs.DataSource is DataTable sourceTable))
                        continue;

                    // GetExportRows honours the per-grid filter, so the panel counts
                    // exactly what the tab shows.
                    sources.Add(new StatsSource {
                        Name = tab.Text,
                        Table = sourceTable,
                        Rows = GetExportRows(tab.GridView)
                    });
                }
                string globalFilter = txtFilter?.Text?.Trim() ?? string.Empty;
                StatsSummary summary = StatsAggregator.Aggregate(sources, globalFilter);
                statsPanel.SetSummary(summary);
            }
            catch (Exception ex) {
                DebugLog($"⚠ Failed to refresh statistics: {ex.Message}");
            }
        }

        /// <summary>
        /// Apply a parsed GridFilter to a BindingSource-backed DataGridView.
        /// 'Contains' terms use a quote/bracket-safe LIKE row filter.
        /// Regex terms are evaluated row by row via System.Text.RegularExpressions
        /// so .NET syntax is the real syntax.
        /// </summary>
        /// <returns>true when the regex deadline was exceeded (remaining tabs unfiltered).</returns>
        private bool ApplyFilter(DataGridView grid, BindingSource bs, DataTable dt, GridFilter filter, Stopwatch deadline) {
            // A null table means nothing to filter; false leaves the caller's deadline flag
            // unchanged.
            if (dt == null) {
                return false;
            }

            switch (filter.Mode) {
                case GridFilterMode.None:
                    try { bs.RemoveFilter(); } catch { }
                    // Removing the row filter alone would leave a regex copy bound, so the full
                    // table is put back too.
                    RestoreOriginalTable(grid, bs);
                    return false;

                case GridFilterMode.Contains: {
                    // Quote-safe escaping via GridFilter.
                    RestoreOriginalTable(grid, bs);
                    string containsFilter = GridFilter.BuildLikeRowFilter(dt, filter.LikeTerm);
                    // An empty expression from the builder clears any filter instead of being
                    // assigned.
                    if (containsFilter.Length == 0) {
                        try { bs.RemoveFilter(); } catch { }
                        return false;
                    }
                    try {
                        // Setting Filter throws when the DataView cannot evaluate the expression;
                        // the catch logs the error and leaves the tab unfiltered.
                        bs.Filter = containsFilter;
                    }
                    catch (Exception ex) {
                        DebugLog("Filter error for '" + filter.Term + "': " + ex.Message);
                        // On error, drop the filter.
                        try { bs.RemoveFilter(); } catch { }
                    }
                    return false;
                }

                default:
                    // A text filter left on the binding source would also apply to the regex copy.
                    try { bs.RemoveFilter(); } catch { }
                    return ApplyRegexFilter(grid, bs, dt, filter, deadline);
            }
        }

        /// <summary>
        /// Scans the full table row by row and binds a new table holding only the matches.
        /// GetOriginalTable keeps the first table seen for this grid, so repeated regex filters
        /// start from the full data rather than narrowing the last result. It returns true when the
        /// shared deadline or a regex match timeout stops the scan. In that case the partial copy
        /// is dropped and bs is left as it was; for example, with 10,000 rows and the deadline
        /// passed at row 6,000, nothing is rebound.
        /// </summary>
        private bool ApplyRegexFilter(DataGridView grid, BindingSource bs, DataTable dt, GridFilter filter, Stopwatch deadline) {
            try {
                DataTable sourceTable = GetOriginalTable(grid, dt);
                // Clone copies the columns but no rows. ImportRow then copies each matching row's
                // values, leaving the original rows untouched.
                DataTable filtered = dt.Clone();
                foreach (DataRow row in sourceTable.Rows) {
                    // The deadline is checked before each row, so one slow row can run past the
                    // budget before the check sees it. If the regex carries its own match timeout,
                    // exceeding it surfaces as the RegexMatchTimeoutException caught below.
                    if (deadline.ElapsedMilliseconds > RegexFilterDeadlineMs) {
                        return true;
                    }

                    if (GridFilter.MatchesRow(row, filter)) {
                        filtered.ImportRow(row);
                    }
                }

                // The grid now shows the copy while _originalTables keeps the full table for
                // restore.
                bs.DataSource = filtered;
            }
            catch (RegexMatchTimeoutException) {
                return true;
            }
            catch (Exception ex) {
                // Any other failure is logged and the full table restored. Returning false lets
                // the remaining tabs keep filtering.
                DebugLog("Regex filter error for '" + filter.Term + "': " + ex.Message);
                RestoreOriginalTable(grid, bs);
            }

            return false;
        }

        /// <summary>
        /// The first call for a grid stores the table it is given. Later calls ignore current and
        /// return the stored one until RestoreOriginalTable removes the entry.
        /// </summary>
        private DataTable GetOriginalTable(DataGridView grid, DataTable current) {
            if (!_originalTables.TryGetValue(grid, out DataTable original)) {
                original = current;
                _originalTables[grid] = original;
            }
            return original;
        }

        /// <summary>
        /// Does nothing when no regex copy is recorded for the grid. Removing the entry means the
        /// next regex pass captures whatever table is bound then as the new original.
        /// </summary>
        private void RestoreOriginalTable(DataGridView grid, BindingSource bs) {
            if (_originalTables.TryGetValue(grid, out DataTable original)) {
                bs.DataSource = original;
                _originalTables.Remove(grid);
            }
        }

        /// <summary>Export writes the CURRENT filtered view with a SHA256 sidecar
        /// and a metadata header, running off the UI thread behind a busy state.</summary>
        private async void btnExport_Click(object sender, EventArgs e) {
            // The CSV, JSON and Excel paths export this grid. The HTML branch ignores it and
            // writes every tab.
            DataGridView grid = GetActiveGrid();
            if (grid == null || grid.Rows.Count == 0) {
                MessageBox.Show("No data to export.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            TabButton tab = GetCurrentTabButton();
            if (tab == null) {
                MessageBox.Show("Unable to determine active tab.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Spaces become underscores in the suggested name, which then gets the local date and
            // time to the minute.
            string tabName = tab.Text.Replace(" ", "_");
            string dlgFileName;
            using (SaveFileDialog dlg = new SaveFileDialog()) {
                // The suggested name ends in .csv, matching the first filter entry.
                dlg.Filter = "CSV Files (*.csv)|*.csv|HTML Report (*.html)|*.html|JSON Files (*.json)|*.json|Excel 2003 XML (*.xls)|*.xls";
                dlg.FileName = $"WinLogAudit_{tabName}_{DateTime.Now:yyyyMMdd_HHmm}.csv";
                if (dlg.ShowDialog() != DialogResult.OK) {
                    return;
                }

                dlgFileName = dlg.FileName;
            }

            // Snapshot the inputs the background export needs, on the UI thread.
            TableExportMetadata metadata = BuildExportMetadata(tab.Text);
            // A missing or blank link text falls back to a fixed name for the HTML footer.
            string footerName = linkStatusWebsite != null && !string.IsNullOrWhiteSpace(linkStatusWebsite.Text)
                ? linkStatusWebsite.Text
                : "Alex Sample";

            // The buttons' prior states are saved so the finally block restores them as they were,
            // rather than simply enabling them.
            bool prevQueryEnabled = btnQuery.Enabled;
            bool prevExportEnabled = btnExport.Enabled;
            btnQuery.Enabled = false;
            btnExport.Enabled = false;
            // While this is true, ApplyFilterToAllTabs re-arms the debounce timer instead of
            // rebinding grids that the worker is reading.
            _isExporting = true;
            lblStatus.Text = "⏳ Exporting...";
            lblStatus.ForeColor = AccentBlue;
            toolStripStatusMessage.Text = "Exporting...";
            toolStripStatusMessage.ForeColor = AccentBlue;

            try {
                // The extension picks the format and is lower-cased, so ".CSV" and ".Html" match.
                // .htm and .xml are also accepted, and any other extension, or none, produces CSV.
                string ext = System.IO.Path.GetExtension(dlgFileName)?.ToLowerInvariant();

                // Async export — heavy formatting/IO stays off the UI thread.
                await Task.Run(() => {
                    if (ext == ".html" || ext == ".htm") {
                        ExportTabsToHtml(dlgFileName, metadata, footerName);
                    }
                    else if (ext == ".json") {
                        ExportActiveTabToJson(grid, dlgFileName, metadata);
                    }
                    else if (ext == ".xls" || ext == ".xml") {
                        ExportActiveTabToExcelXml(grid, dlgFileName, metadata);
                    }
                    else {
                        ExportGridToCsv(grid, dlgFileName, metadata);
                    }
                });

                // The await resumes on the UI thread's context, so the status controls can be set
                // directly.
                lblStatus.Text = "✓ Exported to " + System.IO.Path.GetFileName(dlgFileName);
                lblStatus.ForeColor = AccentGreen;
                toolStripStatusMessage.Text = string.Empty;
            }
            catch (Exception ex) {
                // An exception thrown inside Task.Run is rethrown by the await and caught here, so
                // a write failure is shown instead of escaping the async void handler.
                MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "❌ Export failed";
                lblStatus.ForeColor = AccentRed;
                toolStripStatusMessage.Text = string.Empty;
            }
            finally {
                // Runs on success and failure, so filtering and querying are never left blocked
                // after an export.
                _isExporting = false;
                btnQuery.Enabled = prevQueryEnabled;
                btnExport.Enabled = prevExportEnabled;
            }
        }

        /// <summary>Returns the DataGridView of the currently active tab button.</summary>
        private DataGridView GetActiveGrid() {
            return GetCurrentTabButton()?.GridView;
        }

        /// <summary>
        /// Matches on Index rather than list position, because ReorderTabsByLogCount rewrites
        /// Index. Returns the first match, or null when no button has currentTabIndex.
        /// </summary>
        private TabButton GetCurrentTabButton() {
            foreach (var tab in tabButtons) {
                if (tab.Index == currentTabIndex)
                    return tab;
            }
            return null;
        }

        /// <summary>
        /// Ignores case and returns the first match, or null.
        /// </summary>
        private TabButton GetTabByText(string text) {
            foreach (var tab in tabButtons) {
                if (string.Equals(tab.Text, text, StringComparison.OrdinalIgnoreCase))
                    return tab;
            }
            return null;
        }

        private void BindRemoteTab(string tabText, BindingSource source) {
            // A missing tab or grid is logged and the source is not bound.
            TabButton tab = GetTabByText(tabText);
            if (tab?.GridView == null) {
                DebugLog($"⚠ Could not bind data source: tab '{tabText}' was not found.");
                return;
            }

            tab.GridView.DataSource = source;
            StyleRemoteAccessGrid(tab.GridView);
            // Caller is responsible for calling UpdateTabLogCounts() and ReorderTabsByLogCount() after binding.
        }

        /// <summary>
        /// Writes lines starting with '#' carrying the metadata, a blank line, then the data. When
        /// a DataTable with columns is bound, the shared export schema and the grid's filtered rows
        /// are used. Otherwise the grid's displayed cell text is written.
        /// </summary>
        private void ExportGridToCsv(DataGridView grid, string filePath, TableExportMetadata metadata) {
            DataTable dt = GetTableFromGrid(grid);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"# {metadata.Tool} audit export");
            sb.AppendLine($"# Tool version: {metadata.Version}");
            sb.AppendLine($"# Host: {metadata.Host} | User: {metadata.User}");
            sb.AppendLine($"# Generated (local): {metadata.GeneratedLocal:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"# Generated (UTC): {metadata.GeneratedUtc:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"# Local timezone: {metadata.TimeZoneId} (UTC{metadata.UtcOffsetText})");
            sb.AppendLine($"# Queried range (local): {metadata.RangeFrom:yyyy-MM-dd HH:mm:ss} -> {metadata.RangeTo:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"# Tab: {metadata.TabName}");
            sb.AppendLine($"# Active filter: {(string.IsNullOrWhiteSpace(metadata.ActiveFilter) ? "(none)" : metadata.ActiveFilter)}");
            // Only the file name is recorded, because WriteSha256Sidecar receives the same path
            // and the sidecar sits beside the export with ".sha256" appended.
            sb.AppendLine($"# SHA256 sidecar: {System.IO.Path.GetFileName(filePath)}.sha256");
            sb.AppendLine();

            if (dt != null && dt.Columns.Count > 0) {
                WriteTableToCsv(dt, GetExportRows(grid), sb);
            }
            else {
                WriteGridColumnsToCsv(grid, sb);
            }

            // Write UTF-8 with BOM (preamble) so Excel recognises Unicode
            // event text correctly.
            System.IO.File.WriteAllText(filePath, sb.ToString(), new System.Text.UTF8Encoding(true));
            // Hashing after the write completes means the digest covers the header lines as well
            // as the rows.
            WriteSha256Sidecar(filePath);
        }

        /// <summary>JSON export — rows + typed values + metadata, in the
        /// exact view the user filtered.</summary>
        private void ExportActiveTabToJson(DataGridView grid, string filePath, TableExportMetadata metadata) {
            StringBuilder sb = new StringBuilder();
            // Gets the bound table and the rows the grid currently shows, as the CSV path does,
            // and writes the same UTF-8 with BOM.
            TableExportHelper.WriteJson(sb, GetTableFromGrid(grid), GetExportRows(grid), metadata);
            System.IO.File.WriteAllText(filePath, sb.ToString(), new System.Text.UTF8Encoding(true));
            WriteSha256Sidecar(filePath);
        }

        /// <summary>F15: .xls deliverable, produced as Excel 2003 XML markup.</summary>
        private void ExportActiveTabToExcelXml(DataGridView grid, string filePath, TableExportMetadata metadata) {
            StringBuilder sb = new StringBuilder();
            TableExportHelper.WriteExcelXml(sb, GetTableFromGrid(grid), GetExportRows(grid), metadata);
            System.IO.File.WriteAllText(filePath, sb.ToString(), new System.Text.UTF8Encoding(true));
            WriteSha256Sidecar(filePath);
        }

        /// <summary>Build the provenance metadata once, on the UI thread.</summary>
        private TableExportMetadata BuildExportMetadata(string tabName) {
            // Runs on the UI thread because it reads dtpFrom, dtpTo and txtFilter. The offset is
            // taken for the current moment, so it reflects today's daylight-saving rule even when
            // the queried range lies under another. A blank tab name is recorded as "unknown".
            return new TableExportMetadata {
                Tool = "WinLogAudit",
                Version = Application.ProductVersion,
                Host = Environment.MachineName,
                User = Environment.UserName,
                GeneratedLocal = DateTime.Now,
                GeneratedUtc = DateTime.UtcNow,
                TimeZoneId = TimeZoneInfo.Local.Id,
                UtcOffsetText = FormatUtcOffset(TimeZoneInfo.Local.GetUtcOffset(DateTime.Now)),
                RangeFrom = dtpFrom.Value,
                RangeTo = dtpTo.Value,
                TabName = string.IsNullOrWhiteSpace(tabName) ? "unknown" : tabName,
                ActiveFilter = txtFilter?.Text?.Trim() ?? string.Empty
            };
        }

        /// <summary>
        /// Accepts a grid bound either through a BindingSource or directly to a DataTable. Any
        /// other source, or a null grid, gives null.
        /// </summary>
        private static DataTable GetTableFromGrid(DataGridView grid) {
            if (grid?.DataSource is BindingSource bindingSource) {
                return bindingSource.DataSource as DataTable;
            }
            return grid?.DataSource as DataTable;
        }

        /// <summary>
        /// This is an iterator, so nothing runs until the caller enumerates. When the BindingSource
        /// exposes a DataView, rows come in the view's filtered and sorted order, which is what the
        /// tab shows. Otherwise every row of the bound table is returned in storage order, and a
        /// grid without a table yields nothing.
        /// </summary>
        private static IEnumerable<DataRow> GetExportRows(DataGridView grid) {
            if (grid?.DataSource is BindingSource bindingSource) {
                if (bindingSource.List is DataView dataView) {
                    foreach (DataRowView rowView in dataView) {
                        yield return rowView.Row;
                    }
                    // Stops here so the fallback below does not add the unfiltered rows a second
                    // time.
                    yield break;
                }
            }

            DataTable dt = GetTableFromGrid(grid);
            if (dt != null) {
                foreach (DataRow row in dt.Rows) {
                    yield return row;
                }
            }
        }

        private static void WriteTableToCsv(DataTable dt, IEnumerable<DataRow> rows, StringBuilder sb) {
            // Shared schema — columns and UTC twins come from TableExportHelper
            // (same source of truth as the JSON/Excel XML deliverables).
            var columns = TableExportHelper.BuildExportColumns(dt);
            // The header and every row use the same column list, so cells stay aligned with
            // headers, including the extra UTC columns.
            sb.AppendLine(string.Join(",", columns.ConvertAll(c => EscapeCsv(c.Header))));

            foreach (DataRow row in rows) {
                var cells = new List<string>(columns.Count);
                foreach (TableExportHelper.ExportColumn column in columns) {
                    // DBNull becomes null before formatting, so the helper never receives
                    // DBNull.Value.
                    object raw = row[column.Column] == DBNull.Value ? null : row[column.Column];
                    cells.Add(EscapeCsv(TableExportHelper.FormatExportValue(column.Column, raw, column.IsUtc)));
                }
                sb.AppendLine(string.Join(",", cells));
            }
        }

        /// <summary>
        /// Used when no DataTable with columns is bound. Cells are taken as FormattedValue, the
        /// text the grid displays, and the placeholder new row is skipped.
        /// </summary>
        private static void WriteGridColumnsToCsv(DataGridView grid, StringBuilder sb) {
            if (grid == null || grid.Columns.Count == 0) {
                return;
            }

            var columns = new List<DataGridViewColumn>();
            foreach (DataGridViewColumn column in grid.Columns) {
                // Every column is added, including hidden ones.
                columns.Add(column);
            }

            sb.AppendLine(string.Join(",", columns.ConvertAll(c => EscapeCsv(c.HeaderText))));

            foreach (DataGridViewRow row in grid.Rows) {
                if (row.IsNewRow) {
                    continue;
                }

                var cells = new List<string>(columns.Count);
                foreach (DataGridViewColumn column in columns) {
                    string value = row.Cells[column.Index].FormattedValue?.ToString() ?? string.Empty;
                    cells.Add(EscapeCsv(value));
                }

                sb.AppendLine(string.Join(",", cells));
            }
        }

        /// <summary>
        /// Formats the offset as ±hh:mm with invariant digits. For +5:30, TotalHours 5.5 is cast to
        /// 5 and Minutes is 30, giving "+05:30". For -3:30 the parts are -3 and -30, made positive
        /// once the sign is chosen, giving "-03:30". A zero offset gives "Z", which the headers
        /// print as "UTCZ".
        /// </summary>
        private static string FormatUtcOffset(TimeSpan offset) {
            if (offset == TimeSpan.Zero) {
                return "Z";
            }

            return string.Format(CultureInfo.InvariantCulture, "{0}{1:00}:{2:00}", offset < TimeSpan.Zero ? "-" : "+", Math.Abs((int)offset.TotalHours), Math.Abs(offset.Minutes));
        }

        /// <summary>HTML export states which tool/version produced the
        /// report and from which machine, with an attribution link in the footer.
        /// Evidence paths are rendered as inert text.</summary>
        private void ExportTabsToHtml(string filePath, TableExportMetadata metadata, string footerName) {
            // Builds one self-contained page: a metadata header, one card per tab that has rows,
            // an optional evidence list and a footer. Text from tabs, rows and most metadata
            // fields passes through HtmlEncode. Unlike the statistics panel, Timeline is included
            // here.
            StringBuilder sb = new StringBuilder();
            const string authorWebsiteUrl = "https://reports.example/authentication-audit/";

            // Repeats the click handler's fallback so a blank footer name is never written.
            if (string.IsNullOrWhiteSpace(footerName)) {
                footerName = "Alex Sample";
            }

            sb.AppendLine("<!doctype html>");
            sb.AppendLine("<html lang='en'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'>");
            sb.AppendLine("<title>WinLogAudit Report</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:'Segoe UI',Arial,sans-serif;background:#f5f6f8;color:#202124;margin:0}");
            sb.AppendLine(".header{background:#fff;border-bottom:1px solid #e1e2e4;padding:14px 20px}");
            sb.AppendLine(".title{font-size:28px;font-weight:700;color:#0078d7;margin:0}");
            sb.AppendLine(".sub{margin-top:6px;color:#5f6368;font-size:12px}");
            sb.AppendLine(".container{padding:18px}");
            sb.AppendLine(".card{background:#fff;border:1px solid #e1e2e4;border-radius:8px;margin-bottom:16px;overflow:hidden}");
            sb.AppendLine(".card-head{padding:12px 16px;border-bottom:1px solid #eceff1;font-weight:700;font-size:16px}");
            sb.AppendLine(".info{padding:8px 16px;background:#f2f6fc;border-bottom:1px solid #e1e2e4;color:#5f6368;font-size:13px}");
            sb.AppendLine("table{width:100%;border-collapse:collapse;font-size:12px}");
            sb.AppendLine("th,td{padding:8px 10px;border-bottom:1px solid #eef0f2;text-align:left;white-space:nowrap}");
            sb.AppendLine("th{background:#f0f2f5;font-weight:700}");
            sb.AppendLine("tr:nth-child(even){background:#fafbfc}");
            sb.AppendLine(".evidence{padding:10px 16px;background:#fff8e7;border-top:1px solid #f2e2b3;color:#5f4b17;font-size:12px}");
            sb.AppendLine(".evidence h4{margin:0 0 8px 0;font-size:13px;color:#664d03}");
            sb.AppendLine(".evidence ul{margin:0;padding-left:18px;max-height:220px;overflow:auto}");
            sb.AppendLine(".evidence li{margin:2px 0}");
            sb.AppendLine(".footer{border-top:1px solid #e1e2e4;background:#fff;padding:12px 20px;color:#5f6368;font-size:12px}");
            sb.AppendLine(".footer a{color:#0078d7;text-decoration:none}");
            sb.AppendLine("</style></head><body>");

            sb.AppendLine("<div class='header'>");
            sb.AppendLine("<h1 class='title'>WinLogAudit</h1>");
            sb.AppendLine("<div class='sub'>");
            sb.AppendLine($"Version {WebUtility.HtmlEncode(metadata.Version)} &nbsp;|&nbsp; Generated (local): {metadata.GeneratedLocal:yyyy-MM-dd HH:mm:ss} &nbsp;|&nbsp; Generated (UTC): {metadata.GeneratedUtc:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("&nbsp;|&nbsp; Timezone: " + WebUtility.HtmlEncode(metadata.TimeZoneId) + " (UTC" + metadata.UtcOffsetText + ")");
            sb.AppendLine($"&nbsp;|&nbsp; Queried range (local): {metadata.RangeFrom:yyyy-MM-dd HH:mm:ss} -&gt; {metadata.RangeTo:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("&nbsp;|&nbsp; Active filter: " + WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(metadata.ActiveFilter) ? "(none)" : metadata.ActiveFilter));
            sb.AppendLine("</div>");
            sb.AppendLine("</div><div class='container'>");

            int tabCount = 0;
            foreach (var tab in tabButtons) {
                var grid = tab.GridView;
                if (grid == null) continue;
                if (!(grid.DataSource is BindingSource bs)) continue;
                if (!(bs.DataSource is DataTable dt)) continue;

                // The rows are materialised once because they are counted, written and then
                // scanned again for evidence paths.
                List<DataRow> rows = new List<DataRow>(GetExportRows(grid));
                if (rows.Count == 0) continue;

                tabCount++;
                string tabInfo = BuildTabInfo(tab.Text, dt);

                sb.AppendLine("<section class='card'>");
                sb.AppendLine($"<div class='card-head'>{WebUtility.HtmlEncode(tab.Text)} ({rows.Count})</div>");
                if (!string.IsNullOrWhiteSpace(tabInfo)) {
                    sb.AppendLine("<div class='info'>" + WebUtility.HtmlEncode(tabInfo) + "</div>");
                }

                sb.AppendLine("<div style='overflow:auto'><table><thead><tr>");
                // Each DateTime column gets a second header with " (UTC)" appended. The row loop
                // below emits a matching second cell, so headers and cells stay aligned.
                foreach (DataColumn col in dt.Columns) {
                    sb.AppendLine("<th>" + WebUtility.HtmlEncode(col.ColumnName) + "</th>");
                    if (col.DataType == typeof(DateTime)) {
                        sb.AppendLine("<th>" + WebUtility.HtmlEncode(col.ColumnName + " (UTC)") + "</th>");
                    }
                }
                sb.AppendLine("</tr></thead><tbody>");

                foreach (DataRow row in rows) {
                    sb.AppendLine("<tr>");
                    foreach (DataColumn col in dt.Columns) {
                        // Invariant culture keeps the output independent of the machine's locale.
                        // A local DateTime prints in the invariant default month/day/year form,
                        // while its UTC twin uses yyyy-MM-dd.
                        string value = row[col] == DBNull.Value ? "" : Convert.ToString(row[col], CultureInfo.InvariantCulture);
                        sb.AppendLine("<td>" + WebUtility.HtmlEncode(value) + "</td>");

                        if (col.DataType == typeof(DateTime)) {
                            string utcValue = string.Empty;
                            // A null date still writes an empty UTC cell so the column count
                            // holds.
                            if (row[col] != DBNull.Value && row[col] is DateTime dtv) {
                                utcValue = EventLogReaderHelper.ToUtc(dtv).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                            }
                            sb.AppendLine("<td>" + WebUtility.HtmlEncode(utcValue) + "</td>");
                        }
                    }
                    sb.AppendLine("</tr>");
                }
                sb.AppendLine("</tbody></table></div>");

                // Evidence Files block: paths agrupados por quantidade
                if (dt.Columns.Contains("Evidence File")) {
                    // Paths that differ only in letter case are counted as one, shown with the
                    // first spelling met. Convert.ToString turns DBNull into an empty string,
                    // which is then skipped.
                    Dictionary<string, int> evidenceCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (var row in rows) {
                        string evidencePath = Convert.ToString(row["Evidence File"]).Trim();
                        if (!string.IsNullOrEmpty(evidencePath)) {
                            if (!evidenceCounts.ContainsKey(evidencePath))
                                evidenceCounts[evidencePath] = 0;
                            evidenceCounts[evidencePath]++;
                        }
                    }

                    if (evidenceCounts.Count > 0) {
                        sb.AppendLine("<div class='evidence'>");
                        sb.AppendLine($"<h4>Evidence Files ({evidenceCounts.Count})</h4>");
                        sb.AppendLine("<ul>");

                        // Paths are rendered as encoded, inert text — no file:// links.
                        foreach (var evidence in evidenceCounts.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.OrdinalIgnoreCase)) {
                            // Listed by count, highest first, then by path ignoring case; counts
                            // {B:3, a:1, C:3} list B, C, then a.
                            var safePath = WebUtility.HtmlEncode(evidence.Key);
                            sb.AppendLine($"<li><strong>{evidence.Value}x</strong> {safePath}</li>");
                        }

                        sb.AppendLine("</ul>");
                        sb.AppendLine("</div>");
                    }
                }

                sb.AppendLine("</section>");
            }

            // A report with no data still gets one card instead of an empty container.
            if (tabCount == 0) {
                sb.AppendLine("<section class='card'><div class='card-head'>No services with data</div></section>");
            }

            sb.AppendLine("</div>");
            sb.AppendLine("<div class='footer'>Report generated by <a href='" + authorWebsiteUrl + "' target='_blank'>" + WebUtility.HtmlEncode(footerName) + "</a>" +
                " &nbsp;|&nbsp; Host: " + WebUtility.HtmlEncode(metadata.Host) + " &nbsp;|&nbsp; Version: " + WebUtility.HtmlEncode(metadata.Version) +
                " &nbsp;|&nbsp; SHA256 sidecar: " + WebUtility.HtmlEncode(System.IO.Path.GetFileName(filePath)) + ".sha256</div>");
            sb.AppendLine("</body></html>");

            // Encoding.UTF8 writes a byte order mark, matching the UTF8Encoding(true) used by the
            // other formats.
            System.IO.File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
            WriteSha256Sidecar(filePath);
        }

        /// <summary>
        /// "=SUM(A1)" becomes "'=SUM(A1)" and "-5" becomes "'-5". A value starting with a tab or CR
        /// gets the apostrophe only when it is longer than one character. Null and empty give an
        /// empty field.
        /// </summary>
        private static string EscapeCsv(string value) {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            // Neutralise spreadsheet formula leaders.
            if (value.Length > 0 && "=+-@|%".IndexOf(value[0]) >= 0) {
                value = "'" + value;
            }
            else if (value.Length > 1) {
                if (value[0] == '\t' || value[0] == '\r') {
                    value = "'" + value;
                }
            }

            // Runs after the prefix, so a value with a comma, quote, LF or CR is wrapped in quotes
            // with inner quotes doubled: say "hi" becomes "say ""hi""". Any apostrophe prefix ends
            // up inside the quotes.
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r")) {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }
    }
}
