/*
 * Runs the event-log query behind the Query button and binds each source's results to its tab as
 * soon as that source finishes. btnQuery_Click checks the chosen range and elevation through
 * prompts, creates one CancellationTokenSource per run, starts 19 source tasks through
 * RunCachedQueryAsync and hands each one to WireCachedTabLifecycle, which picks the table builder,
 * binding source and grid for that source key and passes them to BindTaskResult. BindTaskResult's
 * continuation posts the binding to the UI thread with BeginInvoke and registers a
 * TaskCompletionSource in pendingBindings. btnQuery_Click drains those completions after
 * Task.WhenAll, then builds the merged timeline, reads row counts, reorders tabs and reports
 * warnings. The fields _isQueryRunning and _queryCancellation let the same button both start and
 * cancel a run, and two static string tests sort warning text into permission failures and read
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinLogAudit.Helpers;
using WinLogAudit.Models;

namespace WinLogAudit
{
    public partial class FrmMain
    {
        // ===================================================================
        // ASYNC QUERY METHODS
        // ===================================================================

        private async void btnQuery_Click(object sender, EventArgs e)
        {
            // While a run is in progress, the button acts as Cancel. A click here only signals the
            // token that every task and binding of the run was given, then returns. The running
            // invocation of this handler does the cleanup in its own catch and finally blocks. The
            // ?. makes the call a no-op when no token source exists.
            if (_isQueryRunning)
            {
                _queryCancellation?.Cancel();
                DebugLog("Cancellation requested by user.");
                lblStatus.Text = "⏳ Cancelling query...";
                lblStatus.ForeColor = AccentOrange;
                return;
            }

            // Both picker values are copied once here, so editing the pickers later does not
            // change a run that has already started.
            DateTime fromDate = dtpFrom.Value;
            DateTime toDate = dtpTo.Value;

            // Equal values pass this check. A zero-length range is caught later by the
            // under-one-minute prompt instead.
            if (fromDate > toDate)
            {
                lblStatus.Text = "❌ Invalid date range: 'From' must be earlier than or equal to 'To'.";
                lblStatus.ForeColor = AccentRed;
                DebugLog("Invalid date range. Query aborted.");
                MessageBox.Show(I18n.InvalidDateRange_StartLaterThanEnd, I18n.InvalidDateRange_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // One snapshot of the clock serves both future checks below, so they judge against the
            // same instant.
            DateTime now = DateTime.Now;

            // 'From' must not be in the future.
            if (fromDate > now)
            {
                lblStatus.Text = "❌ Invalid date range: 'From' is in the future.";
                lblStatus.ForeColor = AccentRed;
                DebugLog("Invalid date range: 'From' is in the future. Query aborted.");
                MessageBox.Show(I18n.InvalidDateRange_Future, I18n.InvalidDateRange_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // If 'To' is meaningfully in the future (more than 1 minute past now), clamp it to now.
            if (toDate > now.AddMinutes(1))
            {
                // A 'To' up to one minute ahead is kept as chosen, and anything further ahead
                // becomes the same 'now' used above. Example: at 10:00:00, a 'To' of 10:00:45
                // stays, while 10:05:00 becomes 10:00:00.
                toDate = now;
                DebugLog($"'To' was in the future; clamped to now ({toDate:yyyy-MM-dd HH:mm:ss}).");
            }

            // The span is measured after clamping, so a far-future 'To' does not by itself trigger
            // the large-range prompt. Example: a 'From' of 09:59:30 with 'To' clamped to 10:00:00
            // gives 30 seconds, which the sub-minute prompt below then questions.
            TimeSpan rangeSpan = toDate - fromDate;

            // User-driven guard: confirm broad ranges before kicking off the queries.
            if (rangeSpan.TotalDays > 365)
            {
                // No (Button2) is the default, so pressing Enter declines. The day count shown is
                // the span truncated by the int cast, so 400.9 days is shown as 400.
                if (MessageBox.Show(
                    I18n.LargeRange_Message((int)rangeSpan.TotalDays),
                    I18n.LargeRange_Title,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    lblStatus.Text = "Query cancelled — large range rejected by user.";
                    lblStatus.ForeColor = AccentOrange;
                    DebugLog("Query cancelled by user: large range confirmation declined.");
                    return;
                }
            }

            // Sub-1-minute ranges almost always produce empty results; warn the user instead of silently
            // running a query that returns nothing.
            if (rangeSpan.TotalMinutes < 1)
            {
                // Unlike the large-range prompt, Yes is the default here, and a decline is not
                // written to the debug log. A 'From' equal to 'To' always gives a span of zero and
                // lands here.
                if (MessageBox.Show(
                    "The selected range is less than 1 minute. Results may be empty.\n\n" +
                    "Continue anyway?",
                    "Very Small Date Range",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                {
                    lblStatus.Text = "Query cancelled — tiny range rejected by user.";
                    lblStatus.ForeColor = AccentOrange;
                    return;
                }
            }

            if (!IsElevated())
            {
                // Here Yes means "continue without elevation" and is the default button. Choosing
                // it lets the run go ahead unelevated, with only the debug line below to record
                // the choice.
                DialogResult dr = MessageBox.Show(
                    I18n.AdminRecommended_Message,
                    I18n.AdminRecommended_Title,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1);
                if (dr != DialogResult.Yes)
                {
                    lblStatus.Text = "Query cancelled — Administrator privileges recommended.";
                    lblStatus.ForeColor = AccentOrange;
                    DebugLog("Query cancelled by user: elevation warning declined.");
                    return;
                }

                DebugLog("⚠ Query running without elevation — Security channel results may be incomplete. Run as Administrator for full coverage.");
            }

            // From here the run owns the button and export state. Every exit from the try block
            // below passes through its finally, which restores both buttons and clears the token
            // source.
            _isQueryRunning = true;
            // The ?. makes this a no-op when the previous run's finally has already set the field
            // to null.
            _queryCancellation?.Dispose();
            _queryCancellation = new CancellationTokenSource();
            // The token is copied into a local so that the lambdas and continuations created below
            // keep this run's token even after finally sets the field to null.
            CancellationToken cancellationToken = _queryCancellation.Token;

            // The button stays enabled while it is labelled Cancel, which is what lets a second
            // click reach the cancellation branch at the top of this handler. Export stays
            // disabled until finally enables it again.
            btnQuery.Enabled = true;
            btnQuery.Text = "Cancel";
            btnExport.Enabled = false;

            DebugLog("Starting event log query...");
            lblStatus.Text = "🔍 Querying event logs...";
            lblStatus.ForeColor = AccentBlue;
            toolStripStatusMessage.Text = "Loading sources...";
            toolStripStatusMessage.ForeColor = AccentBlue;

            // The filter box is emptied so each run starts unfiltered.
            txtFilter.Text = string.Empty;

            // These three calls run before any source task exists, so nothing from this run can
            // overlap them.
            InitializeEmptyTables();
            UpdateTabLogCounts();
            UpdateAllTabInfos();

            // Timing starts before the window-cap dialog, so the elapsed figure includes time that
            // dialog is open, all loading, and the binding drain. It stops only after the drain.
            var queryStopwatch = Stopwatch.StartNew();

            DateTime effectiveBegin = fromDate;

            // Cap the effective end time to a configurable window length, measured from the start
            // of the selected range.
            DateTime effectiveEnd = toDate;
            // A null _maxQueryWindow means no cap, and only the end is moved. Example with a
            // 24-hour window: a range from day 1 08:00 to day 3 12:00 exceeds 24 hours, so the end
            // becomes day 2 08:00 and the last 28 hours are not queried.
            if (_maxQueryWindow.HasValue && effectiveEnd > effectiveBegin.Add(_maxQueryWindow.Value))
            {
                DateTime originalEnd = effectiveEnd;
                effectiveEnd = effectiveBegin.Add(_maxQueryWindow.Value);
                // {0:F0} shows the window in whole hours, so a 100-minute cap (about 1.67 hours)
                // reads as 2 hour(s).
                string capMsg = string.Format(
                    "Query window capped to {0:F0} hour(s) ({1:yyyy-MM-dd HH:mm} → {2:yyyy-MM-dd HH:mm}). Original end {3:yyyy-MM-dd HH:mm} was truncated.",
                    _maxQueryWindow.Value.TotalHours,
                    effectiveBegin,
                    effectiveEnd,
                    originalEnd);
                DebugLog(capMsg);
                lblStatus.Text = "⚠ " + capMsg;
                lblStatus.ForeColor = AccentOrange;
                // This dialog is modal, so no source task is created until the user closes it.
                MessageBox.Show(
                    capMsg + "\n\nSet WINLOGAUDIT_MAX_QUERY_HOURS=0 to remove the cap.",
                    "Query Window Capped",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }

            // The logged range is the effective one, after clamping and capping, and it is the
            // range that every source receives.
            DebugLog($"Query range: {effectiveBegin:yyyy-MM-dd HH:mm:ss} to {effectiveEnd:yyyy-MM-dd HH:mm:ss}");

            // Warnings of the previous run are dropped here. The list is read again only at the
            // warning report, after every source and binding has finished.
            _recentWarnings.Clear();
            this._warningLock = new object();

            // One try covers everything from the snapshot reset to the warning report. A
            // cancellation, whether it comes from a task or from the check after the drain, lands
            // in the OperationCanceledException branch. Any other failure lands in the general
            // branch.
            try
            {
                EventLogReaderHelper.ClearSnapshots();
                DebugLog("Starting parallel tasks for all data sources...");

                // Progress state is reset before the first task is created. The fresh
                // pendingBindings list is the one that every binding of this run locks and adds
                // to.
                loadedSources = 0;
                lastStatusRefreshTick = 0;
                pendingBindings = new List<TaskCompletionSource<bool>>();

                // Each call passes a source key, the effective range, a fetch delegate, a logger
                // and this run's token. The key is the same string that WireCachedTabLifecycle
                // switches on below, so renaming a key means changing it in both places. All 19
                // tasks are created before any of them is awaited.
                Task<List<RDPSession>> rdpTask =
                    RunCachedQueryAsync<RDPSession>(
                        "RDP",
                        effectiveBegin,
                        effectiveEnd,
                        GetRDPSessions.GetSessions,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<NetworkLogon>> networkTask =
                    RunCachedQueryAsync<NetworkLogon>(
                        "Network",
                        effectiveBegin,
                        effectiveEnd,
                        GetNetworkLogons.GetLogons,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<NetworkShareAccess>> sharesTask =
                    RunCachedQueryAsync<NetworkShareAccess>(
                        "Shares",
                        effectiveBegin,
                        effectiveEnd,
                        GetNetworkShareAccess.GetAccessEvents,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<LocalLogon>> localTask =
                    RunCachedQueryAsync<LocalLogon>(
                        "Local",
                        effectiveBegin,
                        effectiveEnd,
                        GetLocalLogons.GetLogons,
                        msg => DebugLog(msg),
                        cancellationToken);

                // AnyDesk is the only fetcher here that receives the token directly, through this
                // closure. The others get it only through RunCachedQueryAsync.
                Task<List<RemoteAccessSession>> anyDeskTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "AnyDesk",
                        effectiveBegin,
                        effectiveEnd,
                        (begin, end, onError) => GetAnyDeskSessions.GetSessions(begin, end, onError, cancellationToken),
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<RemoteAccessSession>> teamViewerTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "TeamViewer",
                        effectiveBegin,
                        effectiveEnd,
                        GetTeamViewerSessions.GetSessions,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<RemoteAccessSession>> supremoTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "Supremo",
                        effectiveBegin,
                        effectiveEnd,
                        GetSupremoSessions.GetSessions,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<RemoteAccessSession>> meshTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "MeshCentral",
                        effectiveBegin,
                        effectiveEnd,
                        GetMeshCentralSessions.GetSessions,
                        msg => DebugLog(msg),
                        cancellationToken);

                // From here on, the fetch delegates are methods of this form, not helper-class
                // methods. Each one must fit the same (begin, end, onError) shape that the AnyDesk
                // lambda shows.
                Task<List<RemoteAccessSession>> quickAssistTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "QuickAssist",
                        effectiveBegin,
                        effectiveEnd,
                        QuickAssistWrapper,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<RemoteAccessSession>> chromeRdpTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "ChromeRDP",
                        effectiveBegin,
                        effectiveEnd,
                        ChromeRDPWrapper,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<RemoteAccessSession>> rustDeskTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "RustDesk",
                        effectiveBegin,
                        effectiveEnd,
                        RustDeskWrapper,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<RemoteAccessSession>> splashtopTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "Splashtop",
                        effectiveBegin,
                        effectiveEnd,
                        SplashtopWrapper,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<RemoteAccessSession>> screenConnectTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "ScreenConnect",
                        effectiveBegin,
                        effectiveEnd,
                        ConnectWiseWrapper,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<RemoteAccessSession>> vncTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "VNC",
                        effectiveBegin,
                        effectiveEnd,
                        VNCWrapper,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<RemoteAccessSession>> remoteUtilsTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "RemoteUtils",
                        effectiveBegin,
                        effectiveEnd,
                        RemoteUtilsWrapper,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<RemoteAccessSession>> openSshTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "OpenSSH",
                        effectiveBegin,
                        effectiveEnd,
                        OpenSSHWrapper,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<RemoteAccessSession>> psExecTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "PsExec",
                        effectiveBegin,
                        effectiveEnd,
                        PsExecWrapper,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<RemoteAccessSession>> nableTakeControlTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "NableTakeControl",
                        effectiveBegin,
                        effectiveEnd,
                        NableTakeControlWrapper,
                        msg => DebugLog(msg),
                        cancellationToken);

                Task<List<RemoteAccessSession>> solarWindsDamewareTask =
                    RunCachedQueryAsync<RemoteAccessSession>(
                        "SolarWindsDameware",
                        effectiveBegin,
                        effectiveEnd,
                        SolarWindsDamewareWrapper,
                        msg => DebugLog(msg),
                        cancellationToken);

                // Hook up lifecycle status updates BEFORE awaiting so the status bar / tab titles
                // follow the worker tasks as they complete.
                WireCachedTabLifecycle(rdpTask, "RDP", "RDP Sessions", r => r?.Count ?? 0);
                // The second argument is the switch key in WireCachedTabLifecycle and must equal
                // the key given to RunCachedQueryAsync for the same task. The count lambda is used
                // only by that switch's default branch.
                WireCachedTabLifecycle(networkTask, "Network", "Network (SAMBA)", r => r?.Count ?? 0);
                WireCachedTabLifecycle(sharesTask, "Shares", "Share Access (SMB)", r => r?.Count ?? 0);
                WireCachedTabLifecycle(localTask, "Local", "Local Logons", r => r?.Count ?? 0);
                WireCachedTabLifecycle(anyDeskTask, "AnyDesk", "AnyDesk", r => r?.Count ?? 0);
                WireCachedTabLifecycle(teamViewerTask, "TeamViewer", "TeamViewer", r => r?.Count ?? 0);
                WireCachedTabLifecycle(supremoTask, "Supremo", "Supremo", r => r?.Count ?? 0);
                WireCachedTabLifecycle(meshTask, "MeshCentral", "MeshCentral", r => r?.Count ?? 0);
                WireCachedTabLifecycle(quickAssistTask, "QuickAssist", "Quick Assist", r => r?.Count ?? 0);
                WireCachedTabLifecycle(chromeRdpTask, "ChromeRDP", "Chrome RDP", r => r?.Count ?? 0);
                WireCachedTabLifecycle(rustDeskTask, "RustDesk", "RustDesk", r => r?.Count ?? 0);
                WireCachedTabLifecycle(splashtopTask, "Splashtop", "Splashtop", r => r?.Count ?? 0);
                WireCachedTabLifecycle(screenConnectTask, "ScreenConnect", "ScreenConnect", r => r?.Count ?? 0);
                WireCachedTabLifecycle(vncTask, "VNC", "VNC", r => r?.Count ?? 0);
                WireCachedTabLifecycle(remoteUtilsTask, "RemoteUtils", "Remote Utils", r => r?.Count ?? 0);
                WireCachedTabLifecycle(openSshTask, "OpenSSH", "OpenSSH", r => r?.Count ?? 0);
                WireCachedTabLifecycle(psExecTask, "PsExec", "PsExec", r => r?.Count ?? 0);
                WireCachedTabLifecycle(nableTakeControlTask, "NableTakeControl", "N-able Take Control", r => r?.Count ?? 0);
                WireCachedTabLifecycle(solarWindsDamewareTask, "SolarWindsDameware", "SolarWinds Dameware", r => r?.Count ?? 0);

                // If any task faults, this await rethrows the first fault into the general catch.
                // If tasks were only cancelled, it throws a TaskCanceledException, which the
                // OperationCanceledException branch catches. In either case, bindings of tasks
                // that had already succeeded may still be queued on the UI thread.
                await Task.WhenAll(new Task[]
                {
                    rdpTask,
                    networkTask,
                    sharesTask,
                    localTask,
                    anyDeskTask,
                    teamViewerTask,
                    supremoTask,
                    meshTask,
                    quickAssistTask,
                    chromeRdpTask,
                    rustDeskTask,
                    splashtopTask,
                    screenConnectTask,
                    vncTask,
                    remoteUtilsTask,
                    openSshTask,
                    psExecTask,
                    nableTakeControlTask,
                    solarWindsDamewareTask
                });

                // Wait for all pending per-tab bindings before reading row counts.
                // Loop until the list is empty so bindings registered while awaiting are picked up too.
                while (true)
                {
                    // Each pass copies and empties the shared list under the same lock that
                    // BindTaskResult adds under, then awaits outside the lock so continuations can
                    // keep adding. Example: three completions are waiting, so they are copied and
                    // the list is cleared. If a fourth arrives during that await, it is picked up
                    // by the next pass.
                    List<Task> pendingTasks;
                    lock (pendingBindings)
                    {
                        if (pendingBindings.Count == 0)
                        {
                            break;
                        }

                        pendingTasks = new List<Task>(pendingBindings.Count);
                        foreach (TaskCompletionSource<bool> tcs in pendingBindings)
                        {
                            pendingTasks.Add(tcs.Task);
                        }

                        pendingBindings.Clear();
                    }

                    // This await gives the UI thread back, which is what lets the BeginInvoke
                    // callbacks that complete these tasks actually run. Blocking on them here
                    // instead would leave those callbacks waiting forever.
                    await Task.WhenAll(pendingTasks);
                }

                // A Cancel that arrives after every task has already succeeded is still honoured
                // here. The timeline, counts and warnings are skipped, and the cancelled branch
                // runs.
                cancellationToken.ThrowIfCancellationRequested();

                queryStopwatch.Stop();

                DebugLog("All tasks completed successfully.");

                // The timeline step has its own catch, so a failure in it is only logged, and the
                // counts, tab order and warning report below still run.
                try
                {
                    // Dedupe timeline input within each remote-tool list only; sessions of different
                    // tools are kept separate on the timeline.
                    List<List<RemoteAccessSession>> deduplicatedRemoteSessions = new List<List<RemoteAccessSession>>
                    {
                        DeduplicateRemoteSessions("AnyDesk", anyDeskTask.Result ?? new List<RemoteAccessSession>()),
                        DeduplicateRemoteSessions("TeamViewer", teamViewerTask.Result ?? new List<RemoteAccessSession>()),
                        DeduplicateRemoteSessions("Supremo", supremoTask.Result ?? new List<RemoteAccessSession>()),
                        DeduplicateRemoteSessions("MeshCentral", meshTask.Result ?? new List<RemoteAccessSession>()),
                        DeduplicateRemoteSessions("Quick Assist", quickAssistTask.Result ?? new List<RemoteAccessSession>()),
                        DeduplicateRemoteSessions("Chrome RDP", chromeRdpTask.Result ?? new List<RemoteAccessSession>()),
                        DeduplicateRemoteSessions("RustDesk", rustDeskTask.Result ?? new List<RemoteAccessSession>()),
                        DeduplicateRemoteSessions("Splashtop", splashtopTask.Result ?? new List<RemoteAccessSession>()),
                        DeduplicateRemoteSessions("ScreenConnect", screenConnectTask.Result ?? new List<RemoteAccessSession>()),
                        DeduplicateRemoteSessions("VNC", vncTask.Result ?? new List<RemoteAccessSession>()),
                        DeduplicateRemoteSessions("Remote Utils", remoteUtilsTask.Result ?? new List<RemoteAccessSession>()),
                        DeduplicateRemoteSessions("OpenSSH", openSshTask.Result ?? new List<RemoteAccessSession>()),
                        DeduplicateRemoteSessions("PsExec", psExecTask.Result ?? new List<RemoteAccessSession>()),
                        DeduplicateRemoteSessions("N-able Take Control", nableTakeControlTask.Result ?? new List<RemoteAccessSession>()),
                        DeduplicateRemoteSessions("SolarWinds Dameware", solarWindsDamewareTask.Result ?? new List<RemoteAccessSession>()),
                        GetTimelineSessions.BuildTimelineFromLogons(networkTask.Result, localTask.Result)
                    };

                    // Every task has completed successfully by this point, or WhenAll would have
                    // thrown, so .Result does not block. The list above deduplicates each remote
                    // tool again from the raw task results, separately from the per-tab bindings.
                    // Null remote results become empty lists, while the network and local results
                    // are passed on without that fallback.
                    List<RemoteAccessSession> timelineSessions =
                        GetTimelineSessions.BuildTimelineFromRDP(
                            rdpTask.Result,
                            deduplicatedRemoteSessions,
                            effectiveBegin,
                            effectiveEnd);

                    // Build a dedicated DataTable for the Timeline tab.
                    timelineDataTable = BuildRemoteAccessTable(timelineSessions, includeSoftware: true);
                    // The timeline table is built with includeSoftware: true, where the per-tool
                    // tables use false. It is bound here directly rather than through
                    // BindTaskResult, so it is not counted in loadedSources and is not part of the
                    // row totals below.
                    timelineBindingSource.DataSource = timelineDataTable;
                    BindRemoteTab("Timeline", timelineBindingSource);

                    // Null network or local results are logged as 0.
                    DebugLog($"Timeline built: {timelineSessions.Count} events merged " +
                        $"(remote/RDP + {(networkTask.Result?.Count ?? 0)} network + {(localTask.Result?.Count ?? 0)} local logons).");
                }
                catch (Exception ex)
                {
                    DebugLog("Failed to build timeline: " + ex.Message);
                }

                // ==========================================
                // LOGGING RESULTS
                // ==========================================
                int rdpRows = rdpDataTable?.Rows.Count ?? 0;
                // Counts come from the DataTables the bindings built, not from the task results,
                // so remote-tool figures are taken after deduplication. A source whose binding was
                // skipped or threw reports whatever table its field still holds, or 0 if that
                // field is null.
                int networkRows = networkDataTable?.Rows.Count ?? 0;
                int sharesRows = sharesDataTable?.Rows.Count ?? 0;
                int localRows = localDataTable?.Rows.Count ?? 0;
                int anyDeskRows = anyDeskDataTable?.Rows.Count ?? 0;
                int teamViewerRows = teamViewerDataTable?.Rows.Count ?? 0;
                int supremoRows = supremoDataTable?.Rows.Count ?? 0;
                int meshRows = meshCentralDataTable?.Rows.Count ?? 0;
                int quickAssistRows = quickAssistDataTable?.Rows.Count ?? 0;
                int chromeRows = chromeRemoteDesktopDataTable?.Rows.Count ?? 0;
                int rustDeskRows = rustDeskDataTable?.Rows.Count ?? 0;
                int splashtopRows = splashtopDataTable?.Rows.Count ?? 0;
                int screenConnectRows = connectWiseControlDataTable?.Rows.Count ?? 0;
                int vncRows = vncDataTable?.Rows.Count ?? 0;
                int remoteUtilsRows = remoteUtilitiesDataTable?.Rows.Count ?? 0;
                int openSshRows = openSSHDataTable?.Rows.Count ?? 0;
                int psExecRows = psExecDataTable?.Rows.Count ?? 0;
                int nableTakeControlRows = nableTakeControlDataTable?.Rows.Count ?? 0;
                int solarWindsDamewareRows = solarWindsDamewareDataTable?.Rows.Count ?? 0;
                // Example: 3 AnyDesk rows and 2 VNC rows with every other tool at 0 give
                // totalRemoteSessions = 5. Adding 10 RDP, 4 network, 0 share and 6 local rows then
                // gives totalEvents = 25. Timeline rows are not included.
                int totalRemoteSessions = anyDeskRows + teamViewerRows + supremoRows + meshRows + quickAssistRows + chromeRows + rustDeskRows + splashtopRows + screenConnectRows + vncRows + remoteUtilsRows + openSshRows + psExecRows + nableTakeControlRows + solarWindsDamewareRows;
                int totalEvents = rdpRows + networkRows + sharesRows + localRows + totalRemoteSessions;

                DebugLog($"Query completed in {queryStopwatch.Elapsed.TotalSeconds:F2}s");
                DebugLog($"Results: RDP={rdpRows}, Network={networkRows}, Shares={sharesRows}, Local={localRows}");
                DebugLog($"Results: AnyDesk={anyDeskRows}, TeamViewer={teamViewerRows}, Supremo={supremoRows}, MeshCentral={meshRows}");
                DebugLog($"Results: QuickAssist={quickAssistRows}, ChromeRDP={chromeRows}, RustDesk={rustDeskRows}, Splashtop={splashtopRows}");
                DebugLog($"Results: ScreenConnect={screenConnectRows}, VNC={vncRows}, RemoteUtils={remoteUtilsRows}");
                DebugLog($"Results: OpenSSH={openSshRows}, PsExec={psExecRows}");
                DebugLog($"Results: NableTakeControl={nableTakeControlRows}, SolarWindsDameware={solarWindsDamewareRows}");
                DebugLog($"Total events: {totalEvents}");

                // The status line names only the first eight sources, and the rest appear only in
                // the debug lines above and in the total. N0 adds group separators, so 12345 shows
                // as 12,345 under an English culture.
                string statusMessage =
                    $"✓ {totalEvents:N0} events in {queryStopwatch.Elapsed.TotalSeconds:F1}s" +
                    $"  |  RDP: {rdpRows}  Network: {networkRows}" +
                    $"  Shares: {sharesRows}  Local: {localRows}" +
                    $"  AnyDesk: {anyDeskRows}  TeamViewer: {teamViewerRows}" +
                    $"  Supremo: {supremoRows}  MeshCentral: {meshRows}";

                DebugLog("Updating tab log counts and reordering by activity...");
                // These calls run only after the drain, so every binding of this run that
                // succeeded has already replaced its table by the time tabs are counted and
                // reordered.
                UpdateTabLogCounts();
                ReorderTabsByLogCount();
                UpdateAllTabInfos();

                RefreshStatistics();

                if (_recentWarnings.Count > 0)
                {
                    // The HashSet drops repeats, so a message raised by several sources or several
                    // times counts once. The HashSet's iteration order is not guaranteed to match
                    // arrival order, so the dialog may list warnings in a different order.
                    List<string> warnings = new List<string>(new HashSet<string>(_recentWarnings));
                    // Each distinct warning lands in exactly one of the two lists. Example:
                    // "Access denied to channel 'Security'. Run as administrator." goes to
                    // permissionWarnings, while a message without either phrase goes to
                    // otherWarnings.
                    List<string> permissionWarnings = warnings.Where(IsPermissionWarning).ToList();
                    List<string> otherWarnings = warnings.Where(w => !IsPermissionWarning(w)).ToList();

                    DebugLog($"Warnings detected: {warnings.Count}");
                    lblStatus.Text = statusMessage + $"  |  ⚠ {warnings.Count} warning(s)";
                    lblStatus.ForeColor = AccentOrange;

                    // The dialog appears only when at least one permission warning exists. Other
                    // warnings alone only turn the label orange with the count. The status-bar
                    // message is not cleared in this branch, but finally clears it.
                    if (permissionWarnings.Count > 0)
                    {
                        // Elevation is checked again here, at the end of the run, to choose which
                        // hint follows the warnings.
                        string permissionHint = IsElevated()
                            ? "The process is elevated, but some channels can still be blocked by OS policy or log ACLs."
                            : "Tip: Run as Administrator for fuller access to Security-related channels.";

                        string combinedWarnings = "Permission-related warnings:\n\n" + string.Join("\n", permissionWarnings);
                        if (otherWarnings.Count > 0)
                        {
                            combinedWarnings += "\n\nOther warnings:\n\n" + string.Join("\n", otherWarnings);
                        }

                        MessageBox.Show(
                            combinedWarnings + "\n\n" + permissionHint,
                            "Query Warnings",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    // This is the only path that turns the label green.
                    DebugLog("Query completed successfully with no warnings.");
                    lblStatus.Text = statusMessage;
                    lblStatus.ForeColor = AccentGreen;
                    toolStripStatusMessage.Text = string.Empty;
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when WhenAll saw only cancelled tasks or when the check after the drain
                // threw. Tables bound before the cancellation was seen stay on their tabs.
                DebugLog("Query was cancelled.");
                lblStatus.Text = "⏹ Query cancelled by user.";
                lblStatus.ForeColor = AccentOrange;
                toolStripStatusMessage.Text = string.Empty;
            }
            catch (Exception ex)
            {
                // The full exception goes to the error log file and the debug log. The label shows
                // only the message, and the dialog adds at most one level of inner exception.
                ErrorLog.WriteException("Event log query", ex);
                DebugLog("Query error: " + ex.ToString());
                lblStatus.Text = "❌ Error: " + ex.Message;
                lblStatus.ForeColor = AccentRed;
                toolStripStatusMessage.Text = string.Empty;
                MessageBox.Show(
                    "Failed to query event logs.\n\nMake sure you are running as Administrator.\n\n" +
                    ex.Message +
                    (ex.InnerException != null ? "\n\nDetails: " + ex.InnerException.Message : string.Empty) +
                    "\n\nFull details were written to:\n" + ErrorLog.LogFilePath,
                    "Query Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every exit from the try, including cancellation and errors, so after any
                // run the button reads Query again and export is enabled.
                DebugLog("Query operation finished.");
                _isQueryRunning = false;
                _queryCancellation?.Dispose();
                toolStripStatusMessage.Text = string.Empty;
                _queryCancellation = null;
                btnQuery.Text = "Query";
                btnQuery.Enabled = true;
                btnExport.Enabled = true;
            }
        }

        // ===================================================================
        // PER-SOURCE TAB BINDING
        // ===================================================================

        // The number of sources btnQuery_Click starts; it is the denominator of the progress
        // text, so it must be kept in step when sources are added or removed.
        private const int totalResultSources = 19;

        // Progress of the running query, reset by btnQuery_Click before any source starts.
        private int loadedSources;
        /// <summary>
        /// Environment.TickCount value at the last status-bar refresh, used to throttle the loading
        /// text to at most one update per 250 ms.
        /// </summary>
        private int lastStatusRefreshTick;
        /// <summary>
        /// Each BindTaskResult continuation adds a completion here under a lock on the list itself,
        /// and btnQuery_Click drains it. btnQuery_Click replaces the list at the start of each run.
        /// </summary>
        private List<TaskCompletionSource<bool>> pendingBindings = new List<TaskCompletionSource<bool>>();
        /// <summary>
        /// btnQuery_Click replaces this object with a new one at the start of each run.
        /// </summary>
        private object _warningLock = new object();

        /// <summary>
        /// Binds a source's result to its tab as soon as the source's task ends. The source name is
        /// the key the query gave RunCachedQueryAsync; it picks the table, binding source, grid and
        /// style of that source, and tabText names the tab whose count and summary are refreshed.
        /// </summary>
        private void WireCachedTabLifecycle<T>(Task<List<T>> task, string sourceName, string tabText, Func<List<T>, int> countResults)
        {
            // Each key must come with a task of the element type its case expects. The as-cast
            // yields null for any other type, and BindTaskResult would then be handed a null task.
            // Every case returns the number of rows it bound, which becomes the count in the
            // progress log.
            switch (sourceName)
            {
                case "Network":
                    // The four log-based sources each have their own table builder and grid style,
                    // and they return the raw result count with no deduplication.
                    BindTaskResult(task as Task<List<NetworkLogon>>, "Network Logons", tabText, result =>
                    {
                        networkDataTable = BuildNetworkTable(result);
                        networkBindingSource.DataSource = networkDataTable;
                        dgvNetwork.DataSource = networkBindingSource;
                        StyleNetworkGrid();
                        return result.Count;
                    });
                    break;
                case "Local":
                    BindTaskResult(task as Task<List<LocalLogon>>, "Local Logons", tabText, result =>
                    {
                        localDataTable = BuildLocalTable(result);
                        localBindingSource.DataSource = localDataTable;
                        dgvLocal.DataSource = localBindingSource;
                        StyleLocalGrid();
                        return result.Count;
                    });
                    break;
                case "RDP":
                    BindTaskResult(task as Task<List<RDPSession>>, "RDP Sessions", tabText, result =>
                    {
                        rdpDataTable = BuildRDPTable(result);
                        rdpBindingSource.DataSource = rdpDataTable;
                        dgvRDP.DataSource = rdpBindingSource;
                        StyleRDPGrid();
                        return result.Count;
                    });
                    break;
                case "Shares":
                    BindTaskResult(task as Task<List<NetworkShareAccess>>, "Network Shares", tabText, result =>
                    {
                        sharesDataTable = BuildSharesTable(result);
                        sharesBindingSource.DataSource = sharesDataTable;
                        dgvShares.DataSource = sharesBindingSource;
                        StyleSharesGrid();
                        return result.Count;
                    });
                    break;
                case "AnyDesk":
                    // Remote-tool cases deduplicate before building the table, so the returned
                    // count and the row count read later are both post-deduplication figures. The
                    // table is built with includeSoftware: false, where the timeline uses true.
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "AnyDesk Sessions", tabText, result =>
                    {
                        // The label given to DeduplicateRemoteSessions and the evidence log is the
                        // display name, and it is the same label btnQuery_Click uses when it
                        // deduplicates this source's list for the timeline.
                        var anyDeskFiltered = DeduplicateRemoteSessions("AnyDesk", result);
                        DebugLogEvidenceSummary("AnyDesk", anyDeskFiltered);
                        anyDeskDataTable = BuildRemoteAccessTable(anyDeskFiltered, includeSoftware: false);
                        anyDeskBindingSource.DataSource = anyDeskDataTable;
                        dgvAnyDesk.DataSource = anyDeskBindingSource;
                        StyleRemoteAccessGrid(dgvAnyDesk);
                        return anyDeskFiltered.Count;
                    });
                    break;
                case "TeamViewer":
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "TeamViewer Sessions", tabText, result =>
                    {
                        var teamViewerFiltered = DeduplicateRemoteSessions("TeamViewer", result);
                        DebugLogEvidenceSummary("TeamViewer", teamViewerFiltered);
                        teamViewerDataTable = BuildRemoteAccessTable(teamViewerFiltered, includeSoftware: false);
                        teamViewerBindingSource.DataSource = teamViewerDataTable;
                        dgvTeamViewer.DataSource = teamViewerBindingSource;
                        StyleRemoteAccessGrid(dgvTeamViewer);
                        return teamViewerFiltered.Count;
                    });
                    break;
                case "Supremo":
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "Supremo Sessions", tabText, result =>
                    {
                        var supremoFiltered = DeduplicateRemoteSessions("Supremo", result);
                        DebugLogEvidenceSummary("Supremo", supremoFiltered);
                        supremoDataTable = BuildRemoteAccessTable(supremoFiltered, includeSoftware: false);
                        supremoBindingSource.DataSource = supremoDataTable;
                        dgvSupremo.DataSource = supremoBindingSource;
                        StyleRemoteAccessGrid(dgvSupremo);
                        return supremoFiltered.Count;
                    });
                    break;
                case "MeshCentral":
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "MeshCentral Sessions", tabText, result =>
                    {
                        var meshFiltered = DeduplicateRemoteSessions("MeshCentral", result);
                        DebugLogEvidenceSummary("MeshCentral", meshFiltered);
                        meshCentralDataTable = BuildRemoteAccessTable(meshFiltered, includeSoftware: false);
                        meshCentralBindingSource.DataSource = meshCentralDataTable;
                        dgvMeshCentral.DataSource = meshCentralBindingSource;
                        StyleRemoteAccessGrid(dgvMeshCentral);
                        return meshFiltered.Count;
                    });
                    break;
                case "QuickAssist":
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "Quick Assist Sessions", tabText, result =>
                    {
                        var quickAssistFiltered = DeduplicateRemoteSessions("Quick Assist", result);
                        DebugLogEvidenceSummary("Quick Assist", quickAssistFiltered);
                        quickAssistDataTable = BuildRemoteAccessTable(quickAssistFiltered, includeSoftware: false);
                        quickAssistBindingSource.DataSource = quickAssistDataTable;
                        // Quick Assist's grid has no field of its own, so BindRemoteTab finds it by
                        // the tab's title.
                        BindRemoteTab("Quick Assist", quickAssistBindingSource);
                        return quickAssistFiltered.Count;
                    });
                    break;
                case "ChromeRDP":
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "Chrome RDP Sessions", tabText, result =>
                    {
                        var chromeRDPFiltered = DeduplicateRemoteSessions("Chrome RDP", result);
                        DebugLogEvidenceSummary("Chrome RDP", chromeRDPFiltered);
                        chromeRemoteDesktopDataTable = BuildRemoteAccessTable(chromeRDPFiltered, includeSoftware: false);
                        chromeRemoteDesktopBindingSource.DataSource = chromeRemoteDesktopDataTable;
                        // Every case from Quick Assist down binds through the same title lookup,
                        // so renaming one of these tabs means changing its string here too.
                        BindRemoteTab("Chrome RDP", chromeRemoteDesktopBindingSource);
                        return chromeRDPFiltered.Count;
                    });
                    break;
                case "RustDesk":
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "RustDesk Sessions", tabText, result =>
                    {
                        var rustDeskFiltered = DeduplicateRemoteSessions("RustDesk", result);
                        DebugLogEvidenceSummary("RustDesk", rustDeskFiltered);
                        rustDeskDataTable = BuildRemoteAccessTable(rustDeskFiltered, includeSoftware: false);
                        rustDeskBindingSource.DataSource = rustDeskDataTable;
                        BindRemoteTab("RustDesk", rustDeskBindingSource);
                        return rustDeskFiltered.Count;
                    });
                    break;
                case "Splashtop":
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "Splashtop Sessions", tabText, result =>
                    {
                        var splashtopFiltered = DeduplicateRemoteSessions("Splashtop", result);
                        DebugLogEvidenceSummary("Splashtop", splashtopFiltered);
                        splashtopDataTable = BuildRemoteAccessTable(splashtopFiltered, includeSoftware: false);
                        splashtopBindingSource.DataSource = splashtopDataTable;
                        BindRemoteTab("Splashtop", splashtopBindingSource);
                        return splashtopFiltered.Count;
                    });
                    break;
                case "ScreenConnect":
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "ScreenConnect Sessions", tabText, result =>
                    {
                        var connectWiseFiltered = DeduplicateRemoteSessions("ScreenConnect", result);
                        DebugLogEvidenceSummary("ScreenConnect", connectWiseFiltered);
                        // This case's fields use the connectWiseControl names while its key and
                        // label say ScreenConnect. btnQuery_Click reads the row count from
                        // connectWiseControlDataTable.
                        connectWiseControlDataTable = BuildRemoteAccessTable(connectWiseFiltered, includeSoftware: false);
                        connectWiseControlBindingSource.DataSource = connectWiseControlDataTable;
                        BindRemoteTab("ScreenConnect", connectWiseControlBindingSource);
                        return connectWiseFiltered.Count;
                    });
                    break;
                case "VNC":
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "VNC Sessions", tabText, result =>
                    {
                        var vncFiltered = DeduplicateRemoteSessions("VNC", result);
                        DebugLogEvidenceSummary("VNC", vncFiltered);
                        vncDataTable = BuildRemoteAccessTable(vncFiltered, includeSoftware: false);
                        vncBindingSource.DataSource = vncDataTable;
                        BindRemoteTab("VNC", vncBindingSource);
                        return vncFiltered.Count;
                    });
                    break;
                case "RemoteUtils":
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "Remote Utilities Sessions", tabText, result =>
                    {
                        var remoteUtilitiesFiltered = DeduplicateRemoteSessions("Remote Utils", result);
                        DebugLogEvidenceSummary("Remote Utils", remoteUtilitiesFiltered);
                        remoteUtilitiesDataTable = BuildRemoteAccessTable(remoteUtilitiesFiltered, includeSoftware: false);
                        remoteUtilitiesBindingSource.DataSource = remoteUtilitiesDataTable;
                        BindRemoteTab("Remote Utils", remoteUtilitiesBindingSource);
                        return remoteUtilitiesFiltered.Count;
                    });
                    break;
                case "OpenSSH":
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "OpenSSH Sessions", tabText, result =>
                    {
                        var openSSHFiltered = DeduplicateRemoteSessions("OpenSSH", result);
                        DebugLogEvidenceSummary("OpenSSH", openSSHFiltered);
                        openSSHDataTable = BuildRemoteAccessTable(openSSHFiltered, includeSoftware: false);
                        openSSHBindingSource.DataSource = openSSHDataTable;
                        BindRemoteTab("OpenSSH", openSSHBindingSource);
                        return openSSHFiltered.Count;
                    });
                    break;
                case "PsExec":
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "PsExec Sessions", tabText, result =>
                    {
                        var psExecFiltered = DeduplicateRemoteSessions("PsExec", result);
                        DebugLogEvidenceSummary("PsExec", psExecFiltered);
                        psExecDataTable = BuildRemoteAccessTable(psExecFiltered, includeSoftware: false);
                        psExecBindingSource.DataSource = psExecDataTable;
                        BindRemoteTab("PsExec", psExecBindingSource);
                        return psExecFiltered.Count;
                    });
                    break;
                case "NableTakeControl":
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "N-able Take Control Sessions", tabText, result =>
                    {
                        var nableTakeControlFiltered = DeduplicateRemoteSessions("N-able Take Control", result);
                        DebugLogEvidenceSummary("N-able Take Control", nableTakeControlFiltered);
                        nableTakeControlDataTable = BuildRemoteAccessTable(nableTakeControlFiltered, includeSoftware: false);
                        nableTakeControlBindingSource.DataSource = nableTakeControlDataTable;
                        BindRemoteTab("N-able Take Control", nableTakeControlBindingSource);
                        return nableTakeControlFiltered.Count;
                    });
                    break;
                case "SolarWindsDameware":
                    BindTaskResult(task as Task<List<RemoteAccessSession>>, "SolarWinds Dameware Sessions", tabText, result =>
                    {
                        var solarFiltered = DeduplicateRemoteSessions("SolarWinds Dameware", result);
                        DebugLogEvidenceSummary("SolarWinds Dameware", solarFiltered);
                        solarWindsDamewareDataTable = BuildRemoteAccessTable(solarFiltered, includeSoftware: false);
                        solarWindsDamewareBindingSource.DataSource = solarWindsDamewareDataTable;
                        BindRemoteTab("SolarWinds Dameware", solarWindsDamewareBindingSource);
                        return solarFiltered.Count;
                    });
                    break;
                default:
                    // A source without a tab of its own is only counted.
                    BindTaskResult(task, sourceName, tabText, countResults);
                    break;
            }
        }

        // This runs only on the UI thread, from BeginInvoke callbacks. Because of that,
        // loadedSources and lastStatusRefreshTick are changed without a lock.
        private void ShowSourceLoadedCount(string sourceName, string tabText, int count)
        {
            // Called only for a source whose binding ran without throwing. A source that faulted,
            // was cancelled or whose binding threw is never counted, so the final figure can stay
            // below totalResultSources.
            loadedSources++;
            DebugLog($"✓ {sourceName}: {count} result(s) loaded ({loadedSources}/{totalResultSources}).");

            // Throttle the status refresh to keep the UI responsive while sources finish.
            int now = Environment.TickCount;
            // The int subtraction runs unchecked by default, so the difference stays right when
            // TickCount wraps. Example: refreshes at ticks 1000 and 1100 leave the second one out
            // (100 < 250), and one at 1300 shows. The last source always refreshes, so the bar
            // ends on 19/19 when every source has bound, until finally clears it.
            if (now - lastStatusRefreshTick >= 250 || loadedSources == totalResultSources)
            {
                toolStripStatusMessage.Text = $"Loading... {loadedSources}/{totalResultSources} sources completed";
                toolStripStatusMessage.ForeColor = AccentBlue;
                lastStatusRefreshTick = now;
            }
        }

        private void BindTaskResult<T>(Task<List<T>> t, string sourceName, string tabText, Func<List<T>, int> bindAndCount)
        {
            // The running query's token, taken when the source is wired, before any await.
            CancellationToken cancellationToken = _queryCancellation?.Token ?? CancellationToken.None;
            // CancellationToken.None means the continuation always runs, so the status and token
            // tests below decide whether anything is bound. ExecuteSynchronously with
            // TaskScheduler.Default keeps this check off the UI thread.
            t.ContinueWith(_ =>
            {
                // Faulted and cancelled tasks bind nothing here, and their exceptions reach
                // btnQuery_Click through Task.WhenAll instead. An early return also registers no
                // pending completion, so the drain loop does not wait on this source.
                if (t.Status != TaskStatus.RanToCompletion || cancellationToken.IsCancellationRequested) return;

                // Avoid invoking work onto a UI thread that is exiting. This ContinueWith runs on the thread pool.
                if (this.IsDisposed || !this.IsHandleCreated) return;

                // The completion is registered before BeginInvoke is called, so once it is in the
                // list, the drain loop waits for this callback to finish.
                var completion = new TaskCompletionSource<bool>();

                lock (pendingBindings)
                {
                    pendingBindings.Add(completion);
                }

                // BeginInvoke posts to the UI thread without waiting, so this pool thread is
                // released at once. The callback runs when the UI thread is free, for example
                // while btnQuery_Click is at an await.
                this.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Checked again on the UI thread, because Cancel may be clicked between
                        // the pool-side check and this callback running.
                        if (cancellationToken.IsCancellationRequested) return;

                        // A null list from the fetcher is treated as empty, so every bind delegate
                        // receives a non-null list.
                        var result = t.Result ?? new List<T>();
                        int count = bindAndCount(result);
                        ShowSourceLoadedCount(sourceName, tabText, count);
                    }
                    catch (Exception ex)
                    {
                        // A failing binding is only logged. The source's table field keeps its
                        // earlier value, the source is not counted in loadedSources, and other
                        // sources keep binding.
                        DebugLog($"⚠ Partial UI update failed for {sourceName}: {ex.Message}");
                    }
                    finally
                    {
                        // Set in finally, so the completion is set on an early return and on
                        // exceptions alike, and the drain loop in btnQuery_Click never waits on
                        // this callback forever.
                        completion.TrySetResult(true);
                    }
                }));
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        // A warning caused by missing rights: EventLogReaderHelper reports a denied channel as
        // "Access denied to channel '...'. Run as administrator." The bare word "administrator"
        // is not enough, since a user name or a path under C:\Users\Administrator can hold it.
        private static bool IsPermissionWarning(string warning)
        {
            // Both phrase checks are case-insensitive substring tests. Examples: "Access denied to
            // channel 'Security'. Run as administrator." gives true, a line holding only
            // "Administrator" as a user name gives false, and null or empty gives false.
            return !string.IsNullOrEmpty(warning)
                && (warning.IndexOf("access denied", StringComparison.OrdinalIgnoreCase) >= 0
                    || warning.IndexOf("run as administrator", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // A message that says something could not be read: EventLogReaderHelper's channel
        // messages, and the "Error …", "Erro …", "Failed …" and "Parse error …" messages of the
        // helpers and of SafeExecuteHelper, after their "[Source] " tag. The sources send their
        // log lines ("[RDP] Type-3 enrichment: …") through the same callback; those are no warnings.
        private static readonly Regex ReadWarningPattern = new Regex(
            @"^(?:\[[^\]]*\]\s*)?(?:Error|Erro|Failed|Parse error|Unexpected error|Access denied|Log channel '.*' (?:does not exist|not found))\b",
            RegexOptions.Compiled);

        /// <summary>
        /// The pattern is case-sensitive and anchored at the start, allows at most one bracketed
        /// tag before the keyword, and needs a word boundary right after the keyword. Examples:
        /// "[RDP] Failed to open log" and "Log channel 'X' not found" match. "[RDP] Type-3
        /// enrichment: …" does not, lowercase "failed to open" does not, and "Errors found" does
        /// not, since neither Error nor Erro ends at a word boundary there.
        /// </summary>
        private static bool IsReadWarning(string message)
        {
            // Null or empty text returns false without running the pattern.
            return !string.IsNullOrEmpty(message) && ReadWarningPattern.IsMatch(message);
        }
    }
}
