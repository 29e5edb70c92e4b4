/*
 * Builds the typed data tables behind the form's grids from parsed session and logon records,
 * binds them through binding sources, and styles each grid. InitializeEmptyTables resets the grids
 * to empty tables that already have the full column schema, so styling, sizing and column menus
 * have columns to work on before any data arrives. Each Style method applies common styling,
 * attaches its cell-formatting handler, auto-sizes the columns once and then builds a Columns
 * submenu in the grid's context menu. Remote-access grids also get an evidence menu and a
 * double-click action, and both lead to OpenEvidenceFileFolder. The evidence path is checked by
 * IsSafeEvidencePath before it is placed in a command line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using WinLogAudit.Models;
using WinLogAudit.Parsers;

namespace WinLogAudit
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// Accepts only a rooted path of at most 500 characters with no double quote, CR or LF,
        /// whose full form resolves without an exception and holds no NUL. A quote is refused
        /// because OpenEvidenceFileFolder wraps the path in quotes for the explorer argument, and a
        /// quote inside it would end the argument early.
        /// </summary>
        private static bool IsSafeEvidencePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Length > 500) return false;
            if (path.IndexOf('"') >= 0 || path.IndexOf('\n') >= 0 || path.IndexOf('\r') >= 0) return false;
            if (!Path.IsPathRooted(path)) return false;
            try
            {
                // GetFullPath throws on malformed paths, and the catch below turns that into a
                // rejection instead of an exception for the caller.
                if (Path.GetFullPath(path).IndexOf('\0') >= 0) return false;
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// Writes a companion file named after the original plus ".sha256", holding one ASCII line:
        /// the hash, a space, an asterisk and the bare file name. Any failure, in hashing or in
        /// writing, is swallowed, so the caller never learns whether the file was written.
        /// </summary>
        private static void WriteSha256Sidecar(string filePath)
        {
            try
            {
                string hash = ComputeSha256(filePath);
                File.WriteAllText(filePath + ".sha256", hash + " *" + Path.GetFileName(filePath) + Environment.NewLine, System.Text.Encoding.ASCII);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Streams the file through SHA-256, so large files are not loaded whole. It returns 64
        /// lowercase hex characters: BitConverter gives "AB-CD-…", and removing the dashes and
        /// lowercasing yields "abcd…". Missing or locked files throw to the caller.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(filePath))
            {
                byte[] bytes = sha.ComputeHash(fs);
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Drops the row filter on every tab's grid whose data source is a BindingSource. Null
        /// tabs, tabs without grids, and grids bound some other way are skipped, and errors from
        /// RemoveFilter are ignored so one grid cannot stop the rest.
        /// </summary>
        private void ClearAllGridFilters()
        {
            foreach (TabButton tb in tabButtons)
            {
                BindingSource bs = tb?.GridView?.DataSource as BindingSource;
                if (bs != null)
                {
                    try { bs.RemoveFilter(); } catch { }
                }
            }
        }



        /// <summary>
        /// Clears the cached original tables and the filters first, so the new empty tables start
        /// unfiltered. Every grid then gets an empty table with its full schema. The first eight
        /// grids are bound and styled directly. The rest are bound by tab caption through
        /// BindRemoteTab, and the Timeline table alone gets the extra leading Software column.
        /// </summary>
        private void InitializeEmptyTables()
        {
            _originalTables.Clear();
            ClearAllGridFilters();
            rdpDataTable = BuildRDPTable(new List<RDPSession>());
            rdpBindingSource.DataSource = rdpDataTable;
            dgvRDP.DataSource = rdpBindingSource;
            StyleRDPGrid();

            networkDataTable = BuildNetworkTable(new List<NetworkLogon>());
            networkBindingSource.DataSource = networkDataTable;
            dgvNetwork.DataSource = networkBindingSource;
            StyleNetworkGrid();

            sharesDataTable = BuildSharesTable(new List<NetworkShareAccess>());
            sharesBindingSource.DataSource = sharesDataTable;
            dgvShares.DataSource = sharesBindingSource;
            StyleSharesGrid();

            localDataTable = BuildLocalTable(new List<LocalLogon>());
            localBindingSource.DataSource = localDataTable;
            dgvLocal.DataSource = localBindingSource;
            StyleLocalGrid();

            anyDeskDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            anyDeskBindingSource.DataSource = anyDeskDataTable;
            dgvAnyDesk.DataSource = anyDeskBindingSource;
            StyleRemoteAccessGrid(dgvAnyDesk);

            teamViewerDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            teamViewerBindingSource.DataSource = teamViewerDataTable;
            dgvTeamViewer.DataSource = teamViewerBindingSource;
            StyleRemoteAccessGrid(dgvTeamViewer);

            supremoDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            supremoBindingSource.DataSource = supremoDataTable;
            dgvSupremo.DataSource = supremoBindingSource;
            StyleRemoteAccessGrid(dgvSupremo);

            meshCentralDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            meshCentralBindingSource.DataSource = meshCentralDataTable;
            dgvMeshCentral.DataSource = meshCentralBindingSource;
            StyleRemoteAccessGrid(dgvMeshCentral);

            quickAssistDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            quickAssistBindingSource.DataSource = quickAssistDataTable;
            BindRemoteTab("Quick Assist", quickAssistBindingSource);

            chromeRemoteDesktopDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            chromeRemoteDesktopBindingSource.DataSource = chromeRemoteDesktopDataTable;
            BindRemoteTab("Chrome RDP", chromeRemoteDesktopBindingSource);

            rustDeskDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            rustDeskBindingSource.DataSource = rustDeskDataTable;
            BindRemoteTab("RustDesk", rustDeskBindingSource);

            splashtopDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            splashtopBindingSource.DataSource = splashtopDataTable;
            BindRemoteTab("Splashtop", splashtopBindingSource);

            connectWiseControlDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            connectWiseControlBindingSource.DataSource = connectWiseControlDataTable;
            BindRemoteTab("ScreenConnect", connectWiseControlBindingSource);

            vncDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            vncBindingSource.DataSource = vncDataTable;
            BindRemoteTab("VNC", vncBindingSource);

            remoteUtilitiesDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            remoteUtilitiesBindingSource.DataSource = remoteUtilitiesDataTable;
            BindRemoteTab("Remote Utils", remoteUtilitiesBindingSource);

            openSSHDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            openSSHBindingSource.DataSource = openSSHDataTable;
            BindRemoteTab("OpenSSH", openSSHBindingSource);

            psExecDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            psExecBindingSource.DataSource = psExecDataTable;
            BindRemoteTab("PsExec", psExecBindingSource);

            nableTakeControlDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            nableTakeControlBindingSource.DataSource = nableTakeControlDataTable;
            BindRemoteTab("N-able Take Control", nableTakeControlBindingSource);

            solarWindsDamewareDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>());
            solarWindsDamewareBindingSource.DataSource = solarWindsDamewareDataTable;
            BindRemoteTab("SolarWinds Dameware", solarWindsDamewareBindingSource);

            timelineDataTable = BuildRemoteAccessTable(new List<RemoteAccessSession>(), true);
            timelineBindingSource.DataSource = timelineDataTable;
            BindRemoteTab("Timeline", timelineBindingSource);
        }

        /// <summary>
        /// Creates 20 typed columns and fills one row per session. Values are passed in column
        /// order, so adding or moving a column means changing the Rows.Add argument list to match.
        /// </summary>
        private static DataTable BuildRDPTable(List<RDPSession> list)
        {
            DataTable dt = new DataTable("RDPSessions");
            dt.Columns.Add("User", typeof(string));
            dt.Columns.Add("Domain", typeof(string));
            dt.Columns.Add("Source IP", typeof(string));
            dt.Columns.Add("Client Name", typeof(string));
            dt.Columns.Add("Session Start", typeof(DateTime));
            dt.Columns.Add("Disconnect", typeof(DateTime));
            dt.Columns.Add("Logoff", typeof(DateTime));
            dt.Columns.Add("Duration", typeof(string));
            dt.Columns.Add("Status", typeof(string));
            dt.Columns.Add("Type", typeof(string));
            dt.Columns.Add("Reconnects", typeof(int));
            dt.Columns.Add("Failed Logons", typeof(int));
            dt.Columns.Add("Port", typeof(string));
            dt.Columns.Add("Auth Time", typeof(DateTime));
            dt.Columns.Add("Logon Time", typeof(DateTime));
            dt.Columns.Add("Session ID", typeof(string));
            dt.Columns.Add("Logon ID", typeof(string));
            dt.Columns.Add("Auth Package", typeof(string));
            dt.Columns.Add("Logon Process", typeof(string));
            dt.Columns.Add("Server", typeof(string));
            foreach (var x in list)
            {
                // Each nullable time is cast to object so that ?? has a common type, and a missing
                // time becomes DBNull. Port and session ID become text, and an empty string when
                // absent. Counts stay int so those columns sort numerically.
                dt.Rows.Add(x.UserName, x.Domain, x.ClientIpAddress, x.ClientComputerName, x.SessionStartTime ?? (object)DBNull.Value, x.DisconnectTime ?? (object)DBNull.Value, x.LogoffTime ?? (object)DBNull.Value, x.Duration.HasValue ? FormatDuration(x.Duration.Value) : "", x.Status, x.DisplayLogonType, x.ReconnectionCount, x.FailedLogonCount, x.ClientPort?.ToString() ?? "", x.AuthenticationTime ?? (object)DBNull.Value, x.LogonTime ?? (object)DBNull.Value, x.SessionId?.ToString() ?? "", x.LogonId, x.AuthenticationPackage, x.LogonProcess, x.ServerName);
            }
            return dt;
        }

        /// <summary>
        /// Builds 13 columns, one row per network logon. Only the logon time is nullable here and
        /// becomes DBNull when missing. The argument order must match the column order.
        /// </summary>
        private static DataTable BuildNetworkTable(List<NetworkLogon> list)
        {
            DataTable dt = new DataTable("NetworkLogons");
            dt.Columns.Add("User", typeof(string));
            dt.Columns.Add("Domain", typeof(string));
            dt.Columns.Add("Source IP", typeof(string));
            dt.Columns.Add("Workstation", typeof(string));
            dt.Columns.Add("Logon Time", typeof(DateTime));
            dt.Columns.Add("Logon Type", typeof(string));
            dt.Columns.Add("Source Port", typeof(string));
            dt.Columns.Add("Auth Package", typeof(string));
            dt.Columns.Add("Logon Process", typeof(string));
            dt.Columns.Add("Process", typeof(string));
            dt.Columns.Add("Logon ID", typeof(string));
            dt.Columns.Add("SID", typeof(string));
            dt.Columns.Add("Server", typeof(string));
            foreach (var x in list)
            {
                dt.Rows.Add(x.UserName, x.Domain, x.SourceIpAddress, x.WorkstationName, x.LogonTime ?? (object)DBNull.Value, x.DisplayLogonType, x.SourcePort, x.AuthenticationPackage, x.LogonProcess, x.ProcessName, x.LogonId, x.UserSid, x.ServerName);
            }
            return dt;
        }

        /// <summary>
        /// Builds 12 columns, one row per share access. A missing access time becomes DBNull. The
        /// "Target File" column takes the relative target name, and "Local Path" takes the share's
        /// local path.
        /// </summary>
        private static DataTable BuildSharesTable(List<NetworkShareAccess> list)
        {
            DataTable dt = new DataTable("ShareAccess");
            dt.Columns.Add("User", typeof(string));
            dt.Columns.Add("Domain", typeof(string));
            dt.Columns.Add("Source IP", typeof(string));
            dt.Columns.Add("Access Time", typeof(DateTime));
            dt.Columns.Add("Event", typeof(string));
            dt.Columns.Add("Share Name", typeof(string));
            dt.Columns.Add("Target File", typeof(string));
            dt.Columns.Add("Local Path", typeof(string));
            dt.Columns.Add("Source Port", typeof(string));
            dt.Columns.Add("Access Mask", typeof(string));
            dt.Columns.Add("SID", typeof(string));
            dt.Columns.Add("Server", typeof(string));
            foreach (var x in list)
            {
                dt.Rows.Add(x.UserName, x.Domain, x.SourceIpAddress, x.AccessTime ?? (object)DBNull.Value, x.DisplayEventKind, x.ShareName, x.RelativeTargetName, x.ShareLocalPath, x.SourcePort, x.AccessMask, x.UserSid, x.ServerName);
            }
            return dt;
        }

        /// <summary>
        /// Builds 18 columns, one row per local logon. The two timestamps become DBNull when
        /// missing, Details becomes "" when null, and the failed-logon count stays int for numeric
        /// sorting and for the red highlight in LocalLogon_CellFormatting.
        /// </summary>
        private static DataTable BuildLocalTable(List<LocalLogon> list)
        {
            DataTable dt = new DataTable("LocalLogons");
            dt.Columns.Add("User", typeof(string));
            dt.Columns.Add("Domain", typeof(string));
            dt.Columns.Add("Account Type", typeof(string));
            dt.Columns.Add("Logon Category", typeof(string));
            dt.Columns.Add("Workstation", typeof(string));
            dt.Columns.Add("Logon Time", typeof(DateTime));
            dt.Columns.Add("Logon Type", typeof(string));
            dt.Columns.Add("Auth Package", typeof(string));
            dt.Columns.Add("Logon Process", typeof(string));
            dt.Columns.Add("Process", typeof(string));
            dt.Columns.Add("Logon ID", typeof(string));
            dt.Columns.Add("Impersonation", typeof(string));
            dt.Columns.Add("SID", typeof(string));
            dt.Columns.Add("Server", typeof(string));
            dt.Columns.Add("Elevation", typeof(string));
            dt.Columns.Add("Failed Logons", typeof(int));
            dt.Columns.Add("Last Failed", typeof(DateTime));
            dt.Columns.Add("Details", typeof(string));
            foreach (var x in list)
            {
                dt.Rows.Add(x.UserName, x.Domain, x.AccountType, x.DisplayLogonCategory, x.WorkstationName, x.LogonTime ?? (object)DBNull.Value, x.DisplayLogonType,
                    x.AuthenticationPackage, x.LogonProcess, x.ProcessName, x.LogonId, x.ImpersonationLevel, x.UserSid, x.ServerName,
                    x.Elevation, x.FailedLogonCount, x.LastFailedLogonTime ?? (object)DBNull.Value, x.Details ?? "");
            }
            return dt;
        }

        /// <summary>
        /// Builds one shared schema that every remote-access tab uses. When includeSoftware is
        /// true, a leading Software column is added, giving 24 columns instead of 23, so each row
        /// is assembled as a list that is conditionally prefixed before the fixed 23 values.
        /// </summary>
        internal static DataTable BuildRemoteAccessTable(List<RemoteAccessSession> list, bool includeSoftware = false)
        {
            DataTable dt = new DataTable("RemoteAccess");
            if (includeSoftware) dt.Columns.Add("Software", typeof(string));
            dt.Columns.Add("User", typeof(string));
            dt.Columns.Add("Remote ID", typeof(string));
            dt.Columns.Add("Remote IP", typeof(string));
            dt.Columns.Add("Remote Host", typeof(string));
            dt.Columns.Add("Start Time", typeof(DateTime));
            dt.Columns.Add("End Time", typeof(DateTime));
            dt.Columns.Add("Duration", typeof(string));
            dt.Columns.Add("Status", typeof(string));
            dt.Columns.Add("Connection Type", typeof(string));
            dt.Columns.Add("Direction", typeof(string));
            dt.Columns.Add("Port", typeof(string));
            dt.Columns.Add("Remote OS", typeof(string));
            dt.Columns.Add("Remote Version", typeof(string));
            dt.Columns.Add("Auth Type", typeof(string));
            dt.Columns.Add("Failed", typeof(string));
            dt.Columns.Add("Bytes", typeof(string));
            dt.Columns.Add("Local User", typeof(string));
            dt.Columns.Add("Session ID", typeof(string));
            dt.Columns.Add("Log Source", typeof(string));
            dt.Columns.Add("Event ID", typeof(string));
            dt.Columns.Add("Machine", typeof(string));
            dt.Columns.Add("Evidence File", typeof(string));
            dt.Columns.Add("Details", typeof(string));
            foreach (var x in list)
            {
                // The capacity matches the column count: 23 fixed values, plus one when the
                // Software column is present.
                List<object> row = new List<object>(includeSoftware ? 24 : 23);
                if (includeSoftware) row.Add(x.Software ?? "");
                // Every text field falls back to "" so no cell is null. Direction falls back to
                // ConnectionType and then to "". A failed attempt shows "Yes", and anything else
                // is blank, so that column filters on a single value.
                row.AddRange(new object[]
                {
                    x.UserName ?? "", x.RemoteId ?? "", x.RemoteIpAddress ?? "", x.RemoteHostName ?? "", x.StartTime ?? (object)DBNull.Value, x.EndTime ?? (object)DBNull.Value,
                    x.Duration.HasValue ? FormatDuration(x.Duration.Value) : "", x.Status ?? "", x.ConnectionType ?? "", x.Direction ?? x.ConnectionType ?? "", x.RemotePort ?? "",
                    x.RemoteOS ?? "", x.RemoteVersion ?? "", x.AuthenticationType ?? "", x.IsFailedAttempt ? "Yes" : "", x.BytesTransferred ?? "",
                    x.LocalUserName ?? "", x.SessionId ?? "", x.LogSource ?? "", x.EventId?.ToString() ?? "", x.MachineName ?? "",
                    x.EvidenceFilePath ?? "", x.Details ?? ""
                });
                dt.Rows.Add(row.ToArray());
            }
            return dt;
        }

        /// <summary>
        /// Shows only the two or three largest units. For example, 1 day 2h 3m 4s gives "1d 2h 3m",
        /// 90 minutes gives "1h 30m 0s", 125 seconds gives "2m 5s", and 45 seconds gives "45s". The
        /// leading unit uses the truncated total, so 49 hours gives "2d 1h 0m".
        /// </summary>
        private static string FormatDuration(TimeSpan ts)
        {
            if (ts.TotalDays >= 1) return $"{(int)ts.TotalDays}d {ts.Hours}h {ts.Minutes}m";
            if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m {ts.Seconds}s";
            if (ts.TotalMinutes >= 1) return $"{(int)ts.TotalMinutes}m {ts.Seconds}s";
            return $"{ts.Seconds}s";
        }

        /// <summary>
        /// The handler is removed before it is added, so repeated calls from InitializeEmptyTables
        /// leave exactly one subscription. Sizing runs before the column menu is built, so the menu
        /// lists the final columns.
        /// </summary>
        private void StyleRDPGrid()
        {
            ApplyCommonGridStyle(dgvRDP);
            dgvRDP.CellFormatting -= dgvRDP_CellFormatting;
            dgvRDP.CellFormatting += dgvRDP_CellFormatting;
            ApplyAutoSizedGridPresentation(dgvRDP);
            EnsureColumnVisibilityMenu(dgvRDP);
        }

        /// <summary>
        /// Does nothing when the column is absent. For example, "Software" exists only in the
        /// Timeline table, so other grids ignore that call.
        /// </summary>
        private void SetColumnWidth(DataGridView dgv, string columnName, int width)
        {
            if (dgv.Columns.Contains(columnName)) dgv.Columns[columnName].Width = width;
        }

        /// <summary>
        /// Matches the column by header text rather than index, so reordering columns does not
        /// break it. Active is shown green and bold, Disconnected orange, and Closed muted, and
        /// other statuses keep the default style.
        /// </summary>
        private void dgvRDP_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (dgvRDP.Columns[e.ColumnIndex].HeaderText == "Status")
            {
                if (e.Value is string s)
                {
                    switch (s)
                    {
                        case "Active":
                            e.CellStyle.ForeColor = AccentGreen;
                            // The shared bold cell font, so no font is made per formatted cell.
                            e.CellStyle.Font = GridCellFontBold;
                            break;
                        case "Disconnected":
                            e.CellStyle.ForeColor = AccentOrange;
                            break;
                        case "Closed":
                            e.CellStyle.ForeColor = TextMuted;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the common style and one-time auto-sizing, then the column toggle menu. No custom
        /// cell formatting applies to this grid.
        /// </summary>
        private void StyleNetworkGrid()
        {
            ApplyCommonGridStyle(dgvNetwork);
            ApplyAutoSizedGridPresentation(dgvNetwork);
            EnsureColumnVisibilityMenu(dgvNetwork);
        }

        /// <summary>
        /// Opens a fixed web address through the shell's default handler. If no handler can be
        /// started, the exception text is shown in an error box instead of propagating.
        /// </summary>
        private void toolStripStatusLinkedin_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://profile.example/in/author/",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open website: " + ex.Message, "Error",

                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Uses the same presentation steps as the network grid, with no per-cell colouring.
        /// </summary>
        private void StyleSharesGrid()
        {
            ApplyCommonGridStyle(dgvShares);
            ApplyAutoSizedGridPresentation(dgvShares);
            EnsureColumnVisibilityMenu(dgvShares);
        }

        /// <summary>
        /// The Details column is hidden before the Columns menu is built, so the menu lists it
        /// unticked and the user can still show it. The formatting handler is re-subscribed once,
        /// as in StyleRDPGrid.
        /// </summary>
        private void StyleLocalGrid()
        {
            ApplyCommonGridStyle(dgvLocal);
            dgvLocal.CellFormatting -= LocalLogon_CellFormatting;
            dgvLocal.CellFormatting += LocalLogon_CellFormatting;
            ApplyAutoSizedGridPresentation(dgvLocal);
            HideColumnsIfPresent(dgvLocal, "Details");
            EnsureColumnVisibilityMenu(dgvLocal);
        }

        /// <summary>
        /// Exits early on header cells (row index -1) and on column indexes outside the grid,
        /// before it reads the header text.
        /// </summary>
        private void LocalLogon_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            var grid = sender as DataGridView;
            if (grid == null || e.ColumnIndex < 0 || e.ColumnIndex >= grid.Columns.Count || e.RowIndex < 0) return;
            string header = grid.Columns[e.ColumnIndex].HeaderText;

            if (header == "Elevation")
            {
                // Convert.ToString turns DBNull or null into "" or null, and neither matches the
                // elevated label, so empty cells keep the default style.
                string val = Convert.ToString(e.Value);
                if (val != null && string.Equals(val, "Elevated (Admin)", StringComparison.OrdinalIgnoreCase))
                {
                    e.CellStyle.ForeColor = AccentRed;
                    e.CellStyle.Font = GridCellFontBold;
                }
            }

            if (header == "Failed Logons")
            {
                // The pattern match skips DBNull and non-int values. Only a positive count, such
                // as 3, is shown red and bold, and 0 stays plain.
                if (e.Value is int fc && fc > 0)
                {
                    e.CellStyle.ForeColor = AccentRed;
                    e.CellStyle.Font = GridCellFontBold;
                }
            }
        }

        /// <summary>
        /// Both handlers are removed and re-added so they fire once per event, however often this
        /// runs. The evidence menu is attached before EnsureColumnVisibilityMenu, so the Columns
        /// submenu is added to that same menu instead of a separate one.
        /// </summary>
        private void StyleRemoteAccessGrid(DataGridView dgv)
        {
            ApplyCommonGridStyle(dgv);
            dgv.CellFormatting -= RemoteAccess_CellFormatting;
            dgv.CellFormatting += RemoteAccess_CellFormatting;
            dgv.CellDoubleClick -= RemoteAccessGrid_CellDoubleClick;
            dgv.CellDoubleClick += RemoteAccessGrid_CellDoubleClick;
            ApplyAutoSizedGridPresentation(dgv);
            AttachEvidenceFileContextMenu(dgv);

            // Parser source/debug fields remain available via the Columns menu only.
            SetColumnWidth(dgv, "Evidence File", 420);
            SetColumnWidth(dgv, "Software", 140);
            // These columns stay toggleable from the Columns submenu built below, which shows
            // them unticked because it is built after they are hidden.
            HideColumnsIfPresent(dgv, "Log Source", "Event ID", "Machine", "Details");
            EnsureColumnVisibilityMenu(dgv);
        }

        /// <summary>
        /// Returns when the grid already has the evidence menu. Re-creating it would discard the
        /// Columns submenu added to it. Any other context menu already on the grid is replaced.
        /// </summary>
        private void AttachEvidenceFileContextMenu(DataGridView dgv)
        {
            if (dgv == null) return;
            if (dgv.ContextMenuStrip != null && string.Equals(dgv.ContextMenuStrip.Name, "RemoteEvidenceMenu", StringComparison.Ordinal)) return;

            ContextMenuStrip menu = new ContextMenuStrip { Name = "RemoteEvidenceMenu" };
            ToolStripMenuItem openFolderItem = new ToolStripMenuItem("Open evidence file folder") { Name = "OpenEvidenceFolderItem" };
            // The lambda captures this grid, so each menu acts on its own grid's current row.
            openFolderItem.Click += (sender, e) => OpenEvidenceFileFolder(dgv);
            menu.Items.Add(openFolderItem);
            dgv.ContextMenuStrip = menu;
        }

        /// <summary>
        /// Works on the current row's "Evidence File" cell. A blank path gives an orange status, a
        /// path that fails the checks is logged and refused with a warning, and an existing file
        /// opens in explorer with the file selected.
        /// </summary>
        private void OpenEvidenceFileFolder(DataGridView dgv)
        {
            if (dgv == null || dgv.CurrentRow == null || !dgv.Columns.Contains("Evidence File")) return;
            string path = Convert.ToString(dgv.CurrentRow.Cells["Evidence File"]?.Value) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(path))
            {
                lblStatus.Text = "No evidence file path is available for the selected record.";
                lblStatus.ForeColor = AccentOrange;
                return;
            }

            if (!IsSafeEvidencePath(path))
            {
                DebugLog("Rejected unsafe evidence path: '" + path + "'");
                lblStatus.Text = "Evidence path is invalid or unsafe.";
                lblStatus.ForeColor = AccentRed;
                MessageBox.Show("The evidence file path is invalid or contains unsafe characters and will not be opened.", "Invalid Path", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // When the file is gone but its folder remains, the folder is opened and the
                // status turns orange. When neither exists, only a red status is shown.
                if (File.Exists(path))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "/select,\"" + path + "\"",
                        UseShellExecute = true
                    });
                    DebugLog("Opened evidence file folder and selected file: " + path);
                    lblStatus.Text = "Opened evidence file location.";
                    lblStatus.ForeColor = AccentGreen;
                    return;
                }

                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                {
                    // Opening the directory path through the shell shows the folder in the default
                    // file browser.
                    Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
                    DebugLog("Opened evidence directory (file missing): " + dir);
                    lblStatus.Text = "Opened evidence directory (file no longer exists).";
                    lblStatus.ForeColor = AccentOrange;
                    return;
                }

                lblStatus.Text = "Evidence path is no longer available on disk.";
                lblStatus.ForeColor = AccentRed;
            }
            catch (Exception ex)
            {
                // Exceptions from starting explorer or the shell are logged with the path and
                // reported in the status bar, so the grid stays usable.
                DebugLog("Failed to open evidence location '" + path + "': " + ex.Message);
                lblStatus.Text = "Failed to open evidence location.";
                lblStatus.ForeColor = AccentRed;
            }
        }

        /// <summary>
        /// A row index of -1 means the header was double-clicked, and that is ignored. The action
        /// uses the grid's current row, which a cell double-click has already selected.
        /// </summary>
        private void RemoteAccessGrid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            OpenEvidenceFileFolder(sender as DataGridView);
        }

        /// <summary>
        /// Sets a fixed 44-pixel header height that the user can still resize, and shows both
        /// scrollbars. Columns are sized once from the displayed cells, including the header, so an
        /// empty table gets header-width columns. Auto-size mode is then left at None so users can
        /// drag widths.
        /// </summary>
        private static void ApplyAutoSizedGridPresentation(DataGridView dgv)
        {
            if (dgv == null) return;

            dgv.ColumnHeadersVisible = true;
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            dgv.ColumnHeadersHeight = 44;
            dgv.ScrollBars = ScrollBars.Both;

            // Layout is suspended while widths change, and the finally block resumes it even if
            // sizing throws.
            dgv.SuspendLayout();
            try
            {
                dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                dgv.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);

                // Keep wide columns readable but not dominated by the longest log path/message.
                CapColumnWidths(dgv, 420);
            }
            finally
            {
                dgv.ResumeLayout();
            }

            // Scrollbars are refreshed after layout resumes, so they reflect the final column
            // widths.
            RefreshGridScrollbars(dgv);
        }

        /// <summary>
        /// Creates a plain context menu only when the grid has none. The "Columns" item is then
        /// found by name, or added, and its dropdown is cleared and rebuilt, so calling this again
        /// does not duplicate entries.
        /// </summary>
        private static void EnsureColumnVisibilityMenu(DataGridView dgv)
        {
            if (dgv == null) return;
            if (dgv.ContextMenuStrip == null)
            {
                dgv.ContextMenuStrip = new ContextMenuStrip { Name = "GridColumnMenu" };
            }

            ToolStripMenuItem columnMenu = null;
            foreach (ToolStripItem item in dgv.ContextMenuStrip.Items)
            {
                if (item is ToolStripMenuItem m && m.Name == "ColumnToggles")
                {
                    columnMenu = m;
                    break;
                }
            }
            if (columnMenu == null)
            {
                columnMenu = new ToolStripMenuItem("Columns") { Name = "ColumnToggles" };
                dgv.ContextMenuStrip.Items.Add(columnMenu);
            }
            columnMenu.DropDownItems.Clear();

            foreach (DataGridViewColumn col in dgv.Columns)
            {
                // Each toggle starts ticked to match the column's current visibility, so columns
                // hidden earlier appear unticked.
                var toggle = new ToolStripMenuItem(col.HeaderText)
                {
                    CheckOnClick = true,
                    Checked = col.Visible
                };
                // The index is copied into a local so each lambda keeps its own column. The bounds
                // check skips the change if the grid's columns no longer reach that index.
                int columnIndex = col.Index;
                toggle.CheckedChanged += (a, b) =>
                {
                    if (columnIndex >= 0 && columnIndex < dgv.Columns.Count)
                    {
                        dgv.Columns[columnIndex].Visible = toggle.Checked;
                        RefreshGridScrollbars(dgv);
                    }
                };
                columnMenu.DropDownItems.Add(toggle);
            }
        }
    }
}
