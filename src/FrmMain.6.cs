using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinLogAudit.Helpers;
using WinLogAudit.Models;

namespace WinLogAudit
{
    public partial class FrmMain : Form
    {
        private async Task RunAuditAsync()
        {
            btnRun.Enabled = false;
            btnExportCsv.Enabled = false;
            btnReportDefender.Enabled = false;
            logBox.Clear();
            toolStripStatusMessage.Text = "Running audit...";
            toolStripStatusMessage.ForeColor = AccentBlue;
            toolStripStatusCount.Text = "";
            progressBar.Visible = true;

            // Cancel any previous audit
            if (cts1 != null)
            {
                try
                {
                    if (!cts1.IsCancellationRequested)
                        cts1.Cancel();
                    cts1.Dispose();
                    // The short pause gives continuations from the previous run time to see the
                    // cancelled token and return before the tables are cleared and rebuilt.
                    await System.Threading.Tasks.Task.Delay(100);
                }
                catch { }
            }
            // Each run gets its own source. Continuations capture this run's token, so callbacks
            // still pending from an older run see it cancelled and leave the grids alone.
            cts1 = new System.Threading.CancellationTokenSource();
            var cancellationToken = cts1.Token;
            // This is the denominator shown in the progress text. It is fixed, not derived from
            // the number of tasks started below, so it must be kept in step when sources are added
            // or removed.
            const int totalResultSources = 20;
            int loadedResultSources = 0;

            // Clear all data tables
            if (networkDataTable != null && networkDataTable.Rows.Count > 0)
            {
                networkDataTable.Rows.Clear();
            }
            if (localDataTable != null && localDataTable.Rows.Count > 0)
            {
                localDataTable.Rows.Clear();
            }
            if (rdpDataTable != null && rdpDataTable.Rows.Count > 0)
            {
                rdpDataTable.Rows.Clear();
            }
            if (sharesDataTable != null && sharesDataTable.Rows.Count > 0)
            {
                sharesDataTable.Rows.Clear();
            }
            if (anyDeskDataTable != null && anyDeskDataTable.Rows.Count > 0)
            {
                anyDeskDataTable.Rows.Clear();
            }
            if (teamViewerDataTable != null && teamViewerDataTable.Rows.Count > 0)
            {
                teamViewerDataTable.Rows.Clear();
            }
            if (supremoDataTable != null && supremoDataTable.Rows.Count > 0)
            {
                supremoDataTable.Rows.Clear();
            }
            if (meshCentralDataTable != null && meshCentralDataTable.Rows.Count > 0)
            {
                meshCentralDataTable.Rows.Clear();
            }
            if (quickAssistDataTable != null && quickAssistDataTable.Rows.Count > 0)
            {
                quickAssistDataTable.Rows.Clear();
            }
            if (chromeRemoteDesktopDataTable != null && chromeRemoteDesktopDataTable.Rows.Count > 0)
            {
                chromeRemoteDesktopDataTable.Rows.Clear();
            }
            if (rustDeskDataTable != null && rustDeskDataTable.Rows.Count > 0)
            {
                rustDeskDataTable.Rows.Clear();
            }
            if (splashtopDataTable != null && splashtopDataTable.Rows.Count > 0)
            {
                splashtopDataTable.Rows.Clear();
            }
            if (connectWiseControlDataTable != null && connectWiseControlDataTable.Rows.Count > 0)
            {
                connectWiseControlDataTable.Rows.Clear();
            }
            if (vncDataTable != null && vncDataTable.Rows.Count > 0)
            {
                vncDataTable.Rows.Clear();
            }
            if (remoteUtilitiesDataTable != null && remoteUtilitiesDataTable.Rows.Count > 0)
            {
                remoteUtilitiesDataTable.Rows.Clear();
            }
            if (openSSHDataTable != null && openSSHDataTable.Rows.Count > 0)
            {
                openSSHDataTable.Rows.Clear();
            }
            if (psExecDataTable != null && psExecDataTable.Rows.Count > 0)
            {
                psExecDataTable.Rows.Clear();
            }
            if (nableTakeControlDataTable != null && nableTakeControlDataTable.Rows.Count > 0)
            {
                nableTakeControlDataTable.Rows.Clear();
            }
            if (solarWindsDamewareDataTable != null && solarWindsDamewareDataTable.Rows.Count > 0)
            {
                solarWindsDamewareDataTable.Rows.Clear();
            }

            // Unbind BindingSources before update
            if (networkBindingSource != null)
            {
                // Detaching the tables before the run means the grids do not hold the old tables
                // while the new ones are built and assigned.
                networkBindingSource.DataSource = null;
            }
            if (localBindingSource != null)
            {
                localBindingSource.DataSource = null;
            }
            if (rdpBindingSource != null)
            {
                rdpBindingSource.DataSource = null;
            }
            if (sharesBindingSource != null)
            {
                sharesBindingSource.DataSource = null;
            }
            if (anyDeskBindingSource != null)
            {
                anyDeskBindingSource.DataSource = null;
            }
            if (teamViewerBindingSource != null)
            {
                teamViewerBindingSource.DataSource = null;
            }
            if (supremoBindingSource != null)
            {
                supremoBindingSource.DataSource = null;
            }
            if (meshCentralBindingSource != null)
            {
                meshCentralBindingSource.DataSource = null;
            }
            if (rustDeskBindingSource != null)
            {
                rustDeskBindingSource.DataSource = null;
            }
            if (splashtopBindingSource != null)
            {
                splashtopBindingSource.DataSource = null;
            }
            if (connectWiseControlBindingSource != null)
            {
                connectWiseControlBindingSource.DataSource = null;
            }
            if (vncBindingSource != null)
            {
                vncBindingSource.DataSource = null;
            }
            if (remoteUtilitiesBindingSource != null)
            {
                remoteUtilitiesBindingSource.DataSource = null;
            }
            if (openSSHBindingSource != null)
            {
                openSSHBindingSource.DataSource = null;
            }
            if (psExecBindingSource != null)
            {
                psExecBindingSource.DataSource = null;
            }
            if (nableTakeControlBindingSource != null)
            {
                nableTakeControlBindingSource.DataSource = null;
            }
            if (solarWindsDamewareBindingSource != null)
            {
                solarWindsDamewareBindingSource.DataSource = null;
            }

            // Update tab counts to 0
            if (tabNetwork != null)
            {
                // The count is reset before UpdateTabCounts so the tab caption shows zero during
                // the new run.
                tabNetwork.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabLocal != null)
            {
                tabLocal.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabRDP != null)
            {
                tabRDP.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabShares != null)
            {
                tabShares.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabAnyDesk != null)
            {
                tabAnyDesk.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabTeamViewer != null)
            {
                tabTeamViewer.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabSupremo != null)
            {
                tabSupremo.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabMeshCentral != null)
            {
                tabMeshCentral.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabQuickAssist != null)
            {
                tabQuickAssist.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabChromeRemoteDesktop != null)
            {
                tabChromeRemoteDesktop.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabRustDesk != null)
            {
                tabRustDesk.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabSplashtop != null)
            {
                tabSplashtop.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabConnectWiseControl != null)
            {
                tabConnectWiseControl.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabVNC != null)
            {
                tabVNC.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabRemoteUtilities != null)
            {
                tabRemoteUtilities.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabOpenSSH != null)
            {
                tabOpenSSH.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabPsExec != null)
            {
                tabPsExec.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabNableTakeControl != null)
            {
                tabNableTakeControl.LogCount = 0;
                UpdateTabCounts();
            }
            if (tabSolarWindsDameware != null)
            {
                tabSolarWindsDameware.LogCount = 0;
                UpdateTabCounts();
            }

            // Clear logBox and force immediate refresh so it's visible right away
            logBox.Clear();
            // Refresh repaints the cleared log box at once, before the long-running queries start
            // writing to it.
            logBox.Refresh();

            // Load AD cache asynchronously in background (non-blocking)
            adCacheReady = false;
            // The directory cache loads off the UI thread so the log queries can start at once. It
            // is started with the run's token, so a run cancelled before it begins never loads the
            // cache.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Load AD cache (this may take a few seconds)
                    ADComputerValidator.LoadADCache();
                    adCacheReady = true;
                    DebugLog("✓ Active Directory cache loaded (computers & users)");
                }
                catch (Exception ex)
                {
                    // The flag is set even on failure so anything waiting on adCacheReady never
                    // waits forever. It falls back to basic name checks instead.
                    adCacheReady = true; // Mark as ready even on error to allow fallback to simple validation
                    DebugLog($"⚠ AD cache loading failed: {ex.Message} - will use basic validation", false);
                }
            }, cancellationToken);

            // retrieve values from nudHours and nudMinutes controls
            int lookBackHours = (int)nudHours.Value;
            int lookBackMinutes = (int)nudMinutes.Value;

            DebugLog("Audit started. Look-back window: " + lookBackHours + "h " + lookBackMinutes + "m", true);

            DateTime endTime = DateTime.Now;
            // The window uses local time and ends at the moment the run starts. For example, 2 h
            // 30 m at 14:00 covers 11:30 to 14:00. With both values at zero, start equals end.
            DateTime startTime = endTime.AddHours(-lookBackHours).AddMinutes(-lookBackMinutes);

            var networkTask = Task.Run(() =>
            {
                // A run that is cancelled before its task is scheduled skips the query. Once the
                // query is running, the token is not checked again inside it.
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying Security Event Log - Event 4624 (Network Logon Type 3)");
                // The logging callback is called from a pool thread, so DebugLog has to be safe to
                // call off the UI thread.
                return GetNetworkLogons.GetLogons(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var localTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying Security Event Log");
                return GetLocalLogons.GetLogons(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var rdpTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying RDP Event Logs");
                return GetRDPSessions.GetSessions(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var sharesTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying Network Share Access (Events 5140-5145)");
                return GetNetworkShareLogons.GetLogons(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var anyDeskTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying AnyDesk Sessions");
                DebugLogSearchLocations("AnyDesk", new string[] {
                    @"EventLog: Application provider=AnyDesk/AnyDesk-Service",
                    @"%ProgramData%\AnyDesk\ad.trace"
                });
                return GetAnyDeskSessions.GetSessions(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var teamViewerTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying TeamViewer Sessions");
                DebugLogSearchLocations("TeamViewer", new string[] {
                    @"EventLog: Application provider=TeamViewer",
                    @"%AppData%\TeamViewer\Connections.txt",
                    @"%AppData%\TeamViewer\Connections_incoming.txt",
                    @"%ProgramData%\TeamViewer\TeamViewer15_Logfile.log",
                    @"%ProgramData%\TeamViewer\TeamViewer14_Logfile.log",
                    @"%ProgramData%\TeamViewer\TeamViewer13_Logfile.log",
                    @"Registry: HKCU\Software\TeamViewer\RecentlyUsedMachines",
                    @"Registry: HKCU\Software\TeamViewer\RecentlyUsedMachines_Incoming"
                });
                return GetTeamViewerSessions.GetSessions(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var supremoTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying Supremo Sessions");
                DebugLogSearchLocations("Supremo", new string[] {
                    @"EventLog: Application provider=Supremo/SupremoService",
                    @"%AppData%\SupremoRemoteDesktop\Supremo.log",
                    @"%ProgramData%\SupremoRemoteDesktop\Supremo.log"
                });
                return GetSupremoSessions.GetSessions(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var meshCentralTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying MeshCentral Sessions");
                DebugLogSearchLocations("MeshCentral", new string[] {
                    @"EventLog: Application provider=MeshAgent/MeshCentral",
                    @"%ProgramFiles%\Mesh Agent\MeshAgent.log",
                    @"%ProgramFiles(x86)%\Mesh Agent\MeshAgent.log",
                    @"%ProgramData%\MeshAgent\MeshAgent.log",
                    @"%ProgramData%\MeshAgent\agent.log"
                });
                return GetMeshCentralSessions.GetSessions(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var quickAssistTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying Quick Assist Sessions");
                return QuickAssistWrapper(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var chromeRDPTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying Chrome RDP Sessions");
                return ChromeRDPWrapper(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var rustDeskTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying RustDesk Sessions");
                return RustDeskWrapper(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var splashtopTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying Splashtop Sessions");
                return SplashtopWrapper(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var connectWiseTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying ScreenConnect Sessions");
                return ConnectWiseWrapper(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var vncTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying VNC Sessions");
                return VNCWrapper(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var remoteUtilitiesTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying Remote Utilities Sessions");
                return RemoteUtilsWrapper(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var openSSHTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying OpenSSH Sessions");
                return OpenSSHWrapper(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var psExecTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying PsExec Sessions");
                return PsExecWrapper(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var nableTakeControlTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying N-able Take Control Sessions");
                return NableTakeControlWrapper(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            var solarWindsDamewareTask = Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                DebugLogVerbose("→ Querying SolarWinds Dameware Sessions");
                return SolarWindsDamewareWrapper(startTime, endTime, msg => DebugLog(msg, false));
            }, cancellationToken);

            // This starts the throttle clock, so the first status refresh happens 250 ms after the
            // queries are launched.
            int lastStatusRefreshTick = Environment.TickCount;

            // This runs only on the UI thread, from BeginInvoke callbacks. Because of that,
            // loadedResultSources and lastStatusRefreshTick are changed without a lock.
            void ShowSourceLoadedCount(string sourceName, string tabText, int count)
            {
                loadedResultSources++;
                DebugLog($"✓ {sourceName}: {count} result(s) loaded ({loadedResultSources}/{totalResultSources}).", false);

                // Throttle the status refresh to keep the UI responsive while sources finish.
                int now = Environment.TickCount;
                // This limits status-bar writes to one every 250 ms. The last source always
                // refreshes, so the final count is shown. For example, ten sources landing within
                // 100 ms cause one refresh, plus the final one. The int subtraction still gives
                // the right elapsed time when TickCount wraps.
                if (now - lastStatusRefreshTick >= 250 || loadedResultSources == totalResultSources)
                {
                    toolStripStatusMessage.Text = $"Loading... {loadedResultSources}/{totalResultSources} sources completed";
                    toolStripStatusMessage.ForeColor = AccentBlue;
                    lastStatusRefreshTick = now;
                }
            }

            // Each entry is completed once its UI callback finishes, letting the final
            // continuation know when all grids are rebuilt.
            var pendingBindings = new List<System.Threading.Tasks.TaskCompletionSource<bool>>();

            void BindTaskResult<T>(Task<List<T>> t, string sourceName, string tabText, Func<List<T>, int> bindAndCount)
            {
                // CancellationToken.None is used so the continuation always runs and can check
                // cancellation itself. A cancelled token would otherwise skip it without a trace.
                t.ContinueWith(_ =>
                {
                    // Only sources whose task ran to completion are bound and counted. A faulted
                    // or cancelled source gets no grid update and never adds to the loaded count,
                    // so the progress figure can stop below the total.
                    if (t.Status != TaskStatus.RanToCompletion || cancellationToken.IsCancellationRequested) return;

                    // Avoid invoking work onto a UI thread that is exiting. This ContinueWith runs on the thread pool.
                    if (this.IsDisposed || !this.IsHandleCreated) return;

                    var completion = new TaskCompletionSource<bool>();

                    // Several continuations run at once on pool threads, and the final
                    // continuation reads this list too, so every access goes through the same
                    // lock.
                    lock (pendingBindings)
                    {
                        pendingBindings.Add(completion);
                    }

                    this.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (cancellationToken.IsCancellationRequested) return;

                            // A null list from a source is treated as empty, so the grid is
                            // rebuilt with zero rows instead of throwing.
                            var result = t.Result ?? new List<T>();
                            // Any exception from building or styling a grid is caught below and
                            // logged for this source only. The other sources still bind.
                            int count = bindAndCount(result);
                            ShowSourceLoadedCount(sourceName, tabText, count);
                        }
                        catch (Exception ex)
                        {
                            DebugLog($"⚠ Partial UI update failed for {sourceName}: {ex.Message}", false);
                        }
                        finally
                        {
                            // This runs on every path: an early return on cancellation, a normal
                            // bind, or a failed bind. It makes sure the final continuation never
                            // waits the full timeout for a binding that has already ended.
                            completion.TrySetResult(true);
                        }
                    }));
                }, System.Threading.CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }

            BindTaskResult(networkTask, "Network Logons", "Network", result =>
            {
                networkDataTable = BuildNetworkTable(result);
                networkBindingSource.DataSource = networkDataTable;
                dgvNetwork.DataSource = networkBindingSource;
                StyleNetworkGrid();
                return result.Count;
            });

            BindTaskResult(localTask, "Local Logons", "Local Console", result =>
            {
                localDataTable = BuildLocalTable(result);
                localBindingSource.DataSource = localDataTable;
                dgvLocal.DataSource = localBindingSource;
                StyleLocalGrid();
                return result.Count;
            });

            BindTaskResult(rdpTask, "RDP Sessions", "Remote Desktop", result =>
            {
                rdpDataTable = BuildRDPTable(result);
                rdpBindingSource.DataSource = rdpDataTable;
                dgvRDP.DataSource = rdpBindingSource;
                StyleRDPGrid();
                return result.Count;
            });

            BindTaskResult(sharesTask, "Network Shares", "Shares", result =>
            {
                sharesDataTable = BuildSharesTable(result);
                sharesBindingSource.DataSource = sharesDataTable;
                dgvShares.DataSource = sharesBindingSource;
                StyleSharesGrid();
                return result.Count;
            });

            BindTaskResult(anyDeskTask, "AnyDesk Sessions", "AnyDesk", result =>
            {
                // Cast throws if any element is not a RemoteAccessSession. That exception surfaces
                // in BindTaskResult's catch and leaves this tab unbound.
                var anyDeskFiltered = DeduplicateRemoteSessions("AnyDesk", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("AnyDesk", anyDeskFiltered);
                anyDeskDataTable = BuildRemoteAccessTable(anyDeskFiltered, includeFileLocation: false);
                anyDeskBindingSource.DataSource = anyDeskDataTable;
                dgvAnyDesk.DataSource = anyDeskBindingSource;
                StyleRemoteAccessGrid(dgvAnyDesk);
                return anyDeskFiltered.Count;
            });

            BindTaskResult(teamViewerTask, "TeamViewer Sessions", "TeamViewer", result =>
            {
                var teamViewerFiltered = DeduplicateRemoteSessions("TeamViewer", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("TeamViewer", teamViewerFiltered);
                teamViewerDataTable = BuildRemoteAccessTable(teamViewerFiltered, includeFileLocation: false);
                teamViewerBindingSource.DataSource = teamViewerDataTable;
                dgvTeamViewer.DataSource = teamViewerBindingSource;
                StyleRemoteAccessGrid(dgvTeamViewer);
                return teamViewerFiltered.Count;
            });

            BindTaskResult(supremoTask, "Supremo Sessions", "Supremo", result =>
            {
                var supremoFiltered = DeduplicateRemoteSessions("Supremo", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("Supremo", supremoFiltered);
                supremoDataTable = BuildRemoteAccessTable(supremoFiltered, includeFileLocation: false);
                supremoBindingSource.DataSource = supremoDataTable;
                dgvSupremo.DataSource = supremoBindingSource;
                StyleRemoteAccessGrid(dgvSupremo);
                return supremoFiltered.Count;
            });

            BindTaskResult(meshCentralTask, "MeshCentral Sessions", "MeshCentral", result =>
            {
                var meshFiltered = DeduplicateRemoteSessions("MeshCentral", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("MeshCentral", meshFiltered);
                meshCentralDataTable = BuildRemoteAccessTable(meshFiltered, includeFileLocation: false);
                meshCentralBindingSource.DataSource = meshCentralDataTable;
                dgvMeshCentral.DataSource = meshCentralBindingSource;
                StyleRemoteAccessGrid(dgvMeshCentral);
                return meshFiltered.Count;
            });

            BindTaskResult(quickAssistTask, "Quick Assist Sessions", "Remote Helpdesk", result =>
            {
                var quickAssistFiltered = DeduplicateRemoteSessions("Quick Assist", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("Quick Assist", quickAssistFiltered);
                quickAssistDataTable = BuildRemoteAccessTable(quickAssistFiltered, includeFileLocation: false);
                quickAssistBindingSource.DataSource = quickAssistDataTable;
                // The helpdesk sources share one tab, so BindRemoteTab picks the view by source
                // name instead of assigning a dedicated grid.
                BindRemoteTab("Quick Assist", quickAssistBindingSource);
                return quickAssistFiltered.Count;
            });

            BindTaskResult(chromeRDPTask, "Chrome RDP Sessions", "Remote Helpdesk", result =>
            {
                var chromeRDPFiltered = DeduplicateRemoteSessions("Chrome RDP", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("Chrome RDP", chromeRDPFiltered);
                chromeRemoteDesktopDataTable = BuildRemoteAccessTable(chromeRDPFiltered, includeFileLocation: false);
                chromeRemoteDesktopBindingSource.DataSource = chromeRemoteDesktopDataTable;
                BindRemoteTab("Chrome RDP", chromeRemoteDesktopBindingSource);
                return chromeRDPFiltered.Count;
            });

            BindTaskResult(rustDeskTask, "RustDesk Sessions", "Remote Helpdesk", result =>
            {
                var rustDeskFiltered = DeduplicateRemoteSessions("RustDesk", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("RustDesk", rustDeskFiltered);
                rustDeskDataTable = BuildRemoteAccessTable(rustDeskFiltered, includeFileLocation: false);
                rustDeskBindingSource.DataSource = rustDeskDataTable;
                BindRemoteTab("RustDesk", rustDeskBindingSource);
                return rustDeskFiltered.Count;
            });

            BindTaskResult(splashtopTask, "Splashtop Sessions", "Remote Helpdesk", result =>
            {
                var splashtopFiltered = DeduplicateRemoteSessions("Splashtop", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("Splashtop", splashtopFiltered);
                splashtopDataTable = BuildRemoteAccessTable(splashtopFiltered, includeFileLocation: false);
                splashtopBindingSource.DataSource = splashtopDataTable;
                BindRemoteTab("Splashtop", splashtopBindingSource);
                return splashtopFiltered.Count;
            });

            BindTaskResult(connectWiseTask, "ScreenConnect Sessions", "Remote Helpdesk", result =>
            {
                var connectWiseFiltered = DeduplicateRemoteSessions("ScreenConnect", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("ScreenConnect", connectWiseFiltered);
                connectWiseControlDataTable = BuildRemoteAccessTable(connectWiseFiltered, includeFileLocation: false);
                connectWiseControlBindingSource.DataSource = connectWiseControlDataTable;
                BindRemoteTab("ScreenConnect", connectWiseControlBindingSource);
                return connectWiseFiltered.Count;
            });

            BindTaskResult(vncTask, "VNC Sessions", "Remote Helpdesk", result =>
            {
                var vncFiltered = DeduplicateRemoteSessions("VNC", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("VNC", vncFiltered);
                vncDataTable = BuildRemoteAccessTable(vncFiltered, includeFileLocation: false);
                vncBindingSource.DataSource = vncDataTable;
                BindRemoteTab("VNC", vncBindingSource);
                return vncFiltered.Count;
            });

            BindTaskResult(remoteUtilitiesTask, "Remote Utilities Sessions", "Remote Helpdesk", result =>
            {
                var remoteUtilitiesFiltered = DeduplicateRemoteSessions("Remote Utils", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("Remote Utils", remoteUtilitiesFiltered);
                remoteUtilitiesDataTable = BuildRemoteAccessTable(remoteUtilitiesFiltered, includeFileLocation: false);
                remoteUtilitiesBindingSource.DataSource = remoteUtilitiesDataTable;
                BindRemoteTab("Remote Utils", remoteUtilitiesBindingSource);
                return remoteUtilitiesFiltered.Count;
            });

            BindTaskResult(openSSHTask, "OpenSSH Sessions", "Remote Helpdesk", result =>
            {
                var openSSHFiltered = DeduplicateRemoteSessions("OpenSSH", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("OpenSSH", openSSHFiltered);
                openSSHDataTable = BuildRemoteAccessTable(openSSHFiltered, includeFileLocation: false);
                openSSHBindingSource.DataSource = openSSHDataTable;
                BindRemoteTab("OpenSSH", openSSHBindingSource);
                return openSSHFiltered.Count;
            });

            BindTaskResult(psExecTask, "PsExec Sessions", "Remote Helpdesk", result =>
            {
                var psExecFiltered = DeduplicateRemoteSessions("PsExec", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("PsExec", psExecFiltered);
                psExecDataTable = BuildRemoteAccessTable(psExecFiltered, includeFileLocation: false);
                psExecBindingSource.DataSource = psExecDataTable;
                BindRemoteTab("PsExec", psExecBindingSource);
                return psExecFiltered.Count;
            });

            BindTaskResult(nableTakeControlTask, "N-able Take Control Sessions", "Remote Helpdesk", result =>
            {
                var nableTakeControlFiltered = DeduplicateRemoteSessions("N-able Take Control", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("N-able Take Control", nableTakeControlFiltered);
                nableTakeControlDataTable = BuildRemoteAccessTable(nableTakeControlFiltered, includeFileLocation: false);
                nableTakeControlBindingSource.DataSource = nableTakeControlDataTable;
                BindRemoteTab("N-able Take Control", nableTakeControlBindingSource);
                return nableTakeControlFiltered.Count;
            });

            BindTaskResult(solarWindsDamewareTask, "SolarWinds Dameware Sessions", "Remote Helpdesk", result =>
            {
                var solarFiltered = DeduplicateRemoteSessions("SolarWinds Dameware", result.Cast<WinLogAudit.Models.RemoteAccessSession>().ToList());
                DebugLogEvidenceSummary("SolarWinds Dameware", solarFiltered);
                solarWindsDamewareDataTable = BuildRemoteAccessTable(solarFiltered, includeFileLocation: false);
                solarWindsDamewareBindingSource.DataSource = solarWindsDamewareDataTable;
                BindRemoteTab("SolarWinds Dameware", solarWindsDamewareBindingSource);
                return solarFiltered.Count;
            });

            // Main continuation: Apply deferred AD validation and finish
            _ = System.Threading.Tasks.Task.WhenAll(networkTask, localTask, rdpTask, sharesTask,
                anyDeskTask, teamViewerTask, supremoTask, meshCentralTask, quickAssistTask, chromeRDPTask, rustDeskTask, splashtopTask,
                connectWiseTask, vncTask, remoteUtilitiesTask, openSSHTask, psExecTask, nableTakeControlTask, solarWindsDamewareTask)
                .ContinueWith(_ =>
                {
                    try
                    {
                        // Returning here still runs the finally block, so the buttons and progress
                        // bar are restored after a cancelled run.
                        if (cancellationToken.IsCancellationRequested) return;

                        if (IsDisposed || !IsHandleCreated)
                            return;

                        // This waits for every queued UI binding before the totals are read.
                        // Otherwise the counts could come from tables that have not been replaced
                        // yet.
                        lock (pendingBindings)
                        {
                            if (pendingBindings.Count > 0)
                            {
                                System.Threading.Tasks.TaskCompletionSource<bool>[] toComplete = pendingBindings.ToArray();
                                int timeoutMs = 10000;
                                var timedOutSources = new System.Collections.Generic.List<string>();

                                for (int i = 0; i < toComplete.Length; i++)
                                {
                                    var tcs = toComplete[i];
                                    // Each pending binding gets up to 10 seconds, and they are
                                    // waited on one after another while the lock is held. For
                                    // example, three stalled bindings can hold this continuation
                                    // for about 30 seconds.
                                    if (!tcs.Task.Wait(timeoutMs))
                                    {
                                        timedOutSources.Add($"Binding task #{i+1}");
                                        // Force-complete timed-out tasks to avoid orphaned TCS
                                        tcs.TrySetResult(false);
                                    }
                                }

                                if (timedOutSources.Count > 0)
                                {
                                    DebugLog($"⚠ UI binding tasks timed out: {string.Join(", ", timedOutSources)} (may indicate slow network/AD queries)", false);
                                }
                                // Clear after waiting so subsequent events append to a fresh list.
                                pendingBindings.Clear();
                            }
                        }

                        // Filters are reapplied only after all sources have bound, so each filter
                        // sees the final tables.
                        ApplyFilters();
                        // Counts come from the tables themselves, so they reflect deduplicated
                        // rows rather than the raw query results.
                        int networkCount = networkDataTable != null ? networkDataTable.Rows.Count : 0;
                        int sharesCount = sharesDataTable != null ? sharesDataTable.Rows.Count : 0;
                        int localCount = localDataTable != null ? localDataTable.Rows.Count : 0;
                        int rdpCount = rdpDataTable != null ? rdpDataTable.Rows.Count : 0;
                        int anyDeskCount = anyDeskDataTable != null ? anyDeskDataTable.Rows.Count : 0;
                        int teamViewerCount = teamViewerDataTable != null ? teamViewerDataTable.Rows.Count : 0;
                        int remoteCount = anyDeskCount + teamViewerCount + supremoDataTable.Rows.Count + meshCentralDataTable.Rows.Count + quickAssistDataTable.Rows.Count + chromeRemoteDesktopDataTable.Rows.Count + rustDeskDataTable.Rows.Count + splashtopDataTable.Rows.Count + connectWiseControlDataTable.Rows.Count + vncDataTable.Rows.Count + remoteUtilitiesDataTable.Rows.Count + openSSHDataTable.Rows.Count + psExecDataTable.Rows.Count + nableTakeControlDataTable.Rows.Count + solarWindsDamewareDataTable.Rows.Count;
                        DebugLog($"✓ Audit complete. Network: {networkCount}, Shares: {sharesCount}, Local: {localCount}, RDP: {rdpCount}, Remote: {remoteCount} ({anyDeskCount} AnyDesk, {teamViewerCount} TeamViewer, {supremoDataTable.Rows.Count} Supremo, {meshCentralDataTable.Rows.Count} MeshCentral)", true);
                        toolStripStatusMessage.Text = "Ready";
                        toolStripStatusMessage.ForeColor = AccentSecondary;
                        toolStripStatusCount.Text = $"Network: {networkCount} | Shares: {sharesCount} | Local: {localCount} | RDP: {rdpCount} | Remote: {remoteCount}";
                    }
                    catch (Exception ex)
                    {
                        DebugLog($"⚠ UI Update Error: {ex.Message}", false);
                        DebugLog($"   Stack trace: {ex.StackTrace}", false);
                        toolStripStatusMessage.Text = "Error";
                        toolStripStatusMessage.ForeColor = System.Drawing.Color.Red;
                    }
                    finally
                    {
                        // The controls are restored through BeginInvoke because this finally runs
                        // on a pool thread.
                        if (!this.IsDisposed && this.IsHandleCreated)
                        {
                            this.BeginInvoke(new Action(() =>
                            {
                                progressBar.Visible = false;
                                btnRun.Enabled = true;
                                btnExportCsv.Enabled = true;
                                btnReportDefender.Enabled = true;
                            }));
                        }
                    }
                }, System.Threading.CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }
}
