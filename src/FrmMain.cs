/*
 * The main window lays out a sidebar of tab buttons, each paired with a content panel that holds
 * either a result grid or the statistics control, and keeps a per-tab row count and summary strip.
 * Construction reads settings from environment variables, builds the tabs, adds a bottom debug log
 * box, prepares a debounce timer for the filter box, and then subscribes to the application
 * logger. Logger messages raised off the UI thread are marshalled onto it, and the box is trimmed
 * so its text stays bounded. The selected tab lives in currentTabIndex, which both button painting
 * and panel visibility read. When a grid's data changes, UpdateSingleTabPresentation refreshes the
 * button count and the info strip that BuildTabInfo builds from distinct column values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using WinLogAudit.Helpers;
using WinLogAudit.UI;
using System.Data;
using Timer = System.Windows.Forms.Timer;

namespace WinLogAudit
{
    public partial class FrmMain : Form
    {
        #region Fields
        // DataTable & BindingSource per tab
        private DataTable rdpDataTable, networkDataTable, sharesDataTable, localDataTable,
                          anyDeskDataTable, teamViewerDataTable, supremoDataTable, meshCentralDataTable,
                          quickAssistDataTable, chromeRemoteDesktopDataTable, rustDeskDataTable, splashtopDataTable,
                          connectWiseControlDataTable, vncDataTable, remoteUtilitiesDataTable, openSSHDataTable,
                          psExecDataTable, nableTakeControlDataTable, solarWindsDamewareDataTable, timelineDataTable;

        /// <summary>
        /// Each grid-backed tab reads its rows through one of these BindingSources. UpdateTabInfo
        /// and UpdateSingleTabPresentation only count or summarize a tab when its grid's DataSource
        /// is a BindingSource whose own DataSource is a DataTable.
        /// </summary>
        private readonly BindingSource rdpBindingSource = new BindingSource();
        private readonly BindingSource networkBindingSource = new BindingSource();
        private readonly BindingSource sharesBindingSource = new BindingSource();
        private readonly BindingSource localBindingSource = new BindingSource();
        private readonly BindingSource anyDeskBindingSource = new BindingSource();
        private readonly BindingSource teamViewerBindingSource = new BindingSource();
        private readonly BindingSource supremoBindingSource = new BindingSource();
        private readonly BindingSource meshCentralBindingSource = new BindingSource();
        private readonly BindingSource quickAssistBindingSource = new BindingSource();
        private readonly BindingSource chromeRemoteDesktopBindingSource = new BindingSource();
        private readonly BindingSource rustDeskBindingSource = new BindingSource();
        private readonly BindingSource splashtopBindingSource = new BindingSource();
        private readonly BindingSource connectWiseControlBindingSource = new BindingSource();
        private readonly BindingSource vncBindingSource = new BindingSource();
        private readonly BindingSource remoteUtilitiesBindingSource = new BindingSource();
        private readonly BindingSource openSSHBindingSource = new BindingSource();
        private readonly BindingSource psExecBindingSource = new BindingSource();
        private readonly BindingSource nableTakeControlBindingSource = new BindingSource();
        private readonly BindingSource solarWindsDamewareBindingSource = new BindingSource();
        private readonly BindingSource timelineBindingSource = new BindingSource();

        private readonly List<string> _recentWarnings = new();
        /// <summary>
        /// Delays are in milliseconds: a tip appears after 0.5 s, stays for 5 s, and takes 0.2 s to
        /// reappear when moving between controls. ShowAlways shows tips even while the form is
        /// inactive.
        /// </summary>
        private readonly ToolTip _toolTip = new()
        {
            AutoPopDelay = 5000,
            InitialDelay = 500,
            ReshowDelay = 200,
            ShowAlways = true
        };

        // Limits & runtime state
        private const int MaxCacheEntries = 60;
        /// <summary>
        /// Per-source result cap, where 0 means no cap. GetTabDisplayText appends "+" to a count
        /// that reaches it, and numMaxResults_ValueChanged keeps it in step with the spinner.
        /// </summary>
        private int _maxResultsPerSource = 1000;
        private bool _enableDetailedLogs;
        /// <summary>
        /// Stays null, meaning no limit, unless WINLOGAUDIT_MAX_QUERY_HOURS parses to a positive
        /// number.
        /// </summary>
        private TimeSpan? _maxQueryWindow;

        // Main UI
        // Vertical step between sidebar tab buttons: each is 50 px tall, leaving a 10 px gap.
        private const int TabButtonSpacing = 60;
        private Panel pnlBody;
        private Panel pnlSidebar;
        private Panel pnlMainContent;
        private List<TabButton> tabButtons;
        /// <summary>
        /// Compared against each TabButton.Index both when painting and when choosing which content
        /// panel is visible.
        /// </summary>
        private int currentTabIndex = 0;
        private StatsPanel statsPanel;
        private CancellationTokenSource _queryCancellation;
        /// <summary>
        /// Cache keys are compared without regard to case, so keys differing only in letter case
        /// share one entry.
        /// </summary>
        private readonly Dictionary<string, object> _queryCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _queryCacheLock = new();
        private bool _isQueryRunning;
        private bool _isExporting;
        private bool _isShuttingDown;
        private readonly Dictionary<DataGridView, DataTable> _originalTables = new();
        private Timer _filterDebounceTimer;
        private RichTextBox rtbDebug;
        private Button btnOpenEvidence;
        /// <summary>
        /// The Win32 edit-control message number for setting cue-banner (placeholder) text.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;
        private const long RegexFilterDeadlineMs = 3000;

        // Controls from Designer
        private IContainer components;
        private Panel panelHeader;
        private Label lblAppTitle;
        private Label lblFrom;
        private DateTimePicker dtpFrom;
        private Label lblTo;
        private DateTimePicker dtpTo;
        private Button btnQuery;
        private Button btnExport;
        private Label lblFilterCaption;
        private Label lblMaxResults;
        private NumericUpDown numMaxResults;
        private TextBox txtFilter;
        private Label lblStatus;
        private DataGridView dgvRDP, dgvNetwork, dgvShares, dgvLocal;
        private DataGridView dgvAnyDesk, dgvTeamViewer, dgvSupremo, dgvMeshCentral;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel lblStatusVersion;
        private ToolStripStatusLabel lblStatusSeparator;
        private ToolStripStatusLabel toolStripStatusMessage;
        private ToolStripStatusLabel linkStatusWebsite;
        private ToolStripStatusLabel toolStripStatusLinkedin;

        /// <summary>
        /// With CharSet.Unicode the string lParam is passed as a UTF-16 pointer, which suits window
        /// messages that take a text argument.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        #endregion

        #region Constructor & Init
        public FrmMain()
        {
            // Must run first: InitializeQueryPerformanceSettings writes numMaxResults.Value, and
            // the tab builder uses the designer grids dgvRDP and the others.
            InitializeComponent();
            InitializeQueryPerformanceSettings();
            CreateVerticalTabInterface();

            // Runs after CreateVerticalTabInterface so that pnlMainContent already exists and the
            // log box lands inside it rather than directly on the form.
            CreateDebugPanel();
            InitializeFilterDebounceTimer();

            // Subscribed only after rtbDebug exists; AppLoggerHandler also ignores messages while
            // the box is null.
            AppLogger.LogEmitted += AppLoggerHandler;
            AppLogger.Configure(_enableDetailedLogs);

            FormClosing += FrmMain_FormClosing;
            FormClosed += FrmMain_FormClosed;
        }

        /// <summary>
        /// Receives every logger event and appends it to the debug box, hopping to the UI thread
        /// when needed. Exceptions are swallowed at each step so that logging can never throw back
        /// into the code that logged.
        /// </summary>
        private void AppLoggerHandler(string timestampedMsg, LogLevel level)
        {
            // Drops messages once shutdown has begun or the box is gone, so a late event never
            // touches a disposed control.
            if (_isShuttingDown || IsDisposed || Disposing || rtbDebug == null || rtbDebug.IsDisposed)
                return;

            if (InvokeRequired)
            {
                // BeginInvoke needs a window handle, so a message raised off-thread before the
                // handle exists is discarded.
                if (!IsHandleCreated)
                    return;

                try
                {
                    // Queues this same call on the UI thread without blocking the logging thread;
                    // on re-entry InvokeRequired is false, so the append path runs. A failure,
                    // such as the handle being destroyed after the check, is ignored.
                    BeginInvoke(new Action(() => AppLoggerHandler(timestampedMsg, level)));
                }
                catch
                {
                }
                return;
            }

            try
            {
                // Bounds memory: once the text passes 400,000 characters, everything but the last
                // 200,000 is cut. For example, at 400,050 characters removeEnd is 200,050, so
                // characters 0 through 200,049 are deleted and 200,000 remain before the new line
                // is appended.
                if (rtbDebug.TextLength > 400000)
                {
                    int removeEnd = rtbDebug.TextLength - 200000;
                    rtbDebug.Select(0, removeEnd);
                    rtbDebug.SelectedText = string.Empty;
                }

                rtbDebug.AppendText(timestampedMsg + Environment.NewLine);
                // Moves the caret to the end of the text so the newest line stays visible.
                rtbDebug.ScrollToCaret();
            }
            catch
            {
            }
        }

        private void InitializeFilterDebounceTimer()
        {
            // A 350 ms quiet period before filtering, so that bursts of typing trigger one filter
            // pass instead of one per keystroke.
            _filterDebounceTimer = new Timer { Interval = 350 };
            // The tick stops the timer before filtering, so each start produces exactly one pass.
            // That pass uses the trimmed text, or an empty string when the box or its text is
            // null.
            _filterDebounceTimer.Tick += (s, e) =>
            {
                _filterDebounceTimer.Stop();
                string txt = txtFilter?.Text?.Trim() ?? string.Empty;
                ApplyFilterToAllTabs(txt);
            };
        }

        private void InitializeQueryPerformanceSettings()
        {
            // Parsed leniently by ReadBooleanEnvironmentVariable; off unless the variable is set.
            _enableDetailedLogs = ReadBooleanEnvironmentVariable("WINLOGAUDIT_ENABLE_DETAILED_LOGS", false);
            AppLogger.Configure(_enableDetailedLogs);

            // Render cap mirrors the UI field (default 1 000, 0 = unlimited).
            _maxResultsPerSource = Math.Max(0, ReadIntEnvironmentVariable("WINLOGAUDIT_MAX_RESULTS_PER_SOURCE", 1000));
            // Setting Value above Maximum would throw ArgumentOutOfRangeException, so it is
            // clamped; negatives were already raised to 0 on the line above.
            numMaxResults.Value = Math.Min(numMaxResults.Maximum, _maxResultsPerSource);

            // Negative and unparsable values become 0, which leaves _maxQueryWindow null. For
            // example, "48" gives a 48-hour window.
            int maxQueryHours = Math.Max(0, ReadIntEnvironmentVariable("WINLOGAUDIT_MAX_QUERY_HOURS", 0));
            if (maxQueryHours > 0)
            {
                _maxQueryWindow = TimeSpan.FromHours(maxQueryHours);
            }

            if (!_enableDetailedLogs)
            {
                DebugLog("Detailed query logging disabled by default. Set WINLOGAUDIT_ENABLE_DETAILED_LOGS=1 to enable it.");
            }
        }

        /// <summary>
        /// Mirrors the spinner into the field. The cast drops any fractional part, and Math.Max
        /// keeps the field at 0 or above whatever Minimum the spinner has.
        /// </summary>
        private void numMaxResults_ValueChanged(object sender, EventArgs e)
        {
            _maxResultsPerSource = Math.Max(0, (int)numMaxResults.Value);
        }

        /// <summary>
        /// Returns the fallback when the variable is missing (int.TryParse fails on null) or is not
        /// a plain integer, such as "abc". The catch covers GetEnvironmentVariable throwing, for
        /// example when access to the environment is denied.
        /// </summary>
        private static int ReadIntEnvironmentVariable(string name, int fallback)
        {
            try
            {
                if (int.TryParse(Environment.GetEnvironmentVariable(name), out int parsed))
                    return parsed;
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Tries "true"/"false" in any letter case first, then integers (non-zero is true), and
        /// counts any other non-blank text as true. Only a missing or blank variable yields the
        /// fallback: "yes" gives true, "0" gives false, "" gives the fallback.
        /// </summary>
        private static bool ReadBooleanEnvironmentVariable(string name, bool fallback)
        {
            try
            {
                string raw = Environment.GetEnvironmentVariable(name);
                if (bool.TryParse(raw, out bool parsedBool))
                    return parsedBool;

                if (int.TryParse(raw, out int parsedInt))
                    return parsedInt != 0;

                if (!string.IsNullOrWhiteSpace(raw))
                    return true;
            }
            catch
            {
            }

            return fallback;
        }

        #endregion

        #region UI Construction

        /// <summary>
        /// Builds a read-only, 160 px tall dark console at the bottom of the content area. Any
        /// failure is swallowed, leaving rtbDebug null, which AppLoggerHandler then treats as "no
        /// box".
        /// </summary>
        private void CreateDebugPanel()
        {
            try
            {
                rtbDebug = new RichTextBox
                {
                    Dock = DockStyle.Bottom,
                    Height = 160,
                    ReadOnly = true,
                    BackColor = Color.FromArgb(30, 30, 30),
                    ForeColor = Color.FromArgb(220, 220, 220),
                    Font = new Font("Consolas", 9f),
                    BorderStyle = BorderStyle.FixedSingle
                };

                // Add to pnlMainContent rather than directly to the form.
                if (pnlMainContent != null)
                {
                    pnlMainContent.Controls.Add(rtbDebug);
                    // Moving the box to the highest child index puts it at the back of the
                    // z-order. WinForms docks the last child first, so the bottom strip is
                    // reserved before the fill-docked tab panels take the remaining space above
                    // it.
                    pnlMainContent.Controls.SetChildIndex(rtbDebug, pnlMainContent.Controls.Count - 1);
                }
                else
                {
                    // Used only if the tab interface has not been built yet.
                    Controls.Add(rtbDebug);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the sidebar and content host, then adds one tab per log source plus a Statistics
        /// tab. Buttons are placed 60 px apart starting at y = 5, and the method ends with the
        /// first tab selected.
        /// </summary>
        private void CreateVerticalTabInterface()
        {
            pnlBody = new Panel { Dock = DockStyle.Fill, BackColor = BgLight };
            pnlSidebar = new Panel
            {
                Dock = DockStyle.Left,
                Width = 220,
                BackColor = SurfaceLight,
                Padding = new Padding(0, 10, 0, 0),
                AutoScroll = true
            };
            pnlMainContent = new Panel { Dock = DockStyle.Fill, BackColor = BgLight };

            // The order matters: pnlSidebar, added second, sits at the higher index and is docked
            // first, taking the left 220 px. pnlMainContent then fills only what is left instead
            // of sliding under the sidebar.
            pnlBody.Controls.Add(pnlMainContent);
            pnlBody.Controls.Add(pnlSidebar);
            Controls.Add(pnlBody);
            // Moves pnlBody to the front of the form's z-order, so it is docked after the form's
            // other docked controls and fills only the space they leave.
            pnlBody.BringToFront();

            tabButtons = new List<TabButton>();
            int tabY = 5;

            // The call order fixes each button's Index, taken from tabButtons.Count at creation,
            // and Timeline, as index 0, is the tab selected at the end. The y position is 5 +
            // 60·n, so the 21st tab, Statistics (n = 20), sits at 1205.
            AddVerticalTab("Timeline", "⏱", tabY, CreateDataGridView());
            tabY += TabButtonSpacing;
            // These four remote-access grids and the four below come from the designer; the others
            // are created here. The button text also serves as the key that BuildTabInfo switches
            // on and GetTabByText looks up, so renaming a tab changes both its summary and its
            // lookup.
            AddVerticalTab("RDP Sessions", "🖥", tabY, dgvRDP);
            tabY += TabButtonSpacing;
            AddVerticalTab("Network (SAMBA)", "🌐", tabY, dgvNetwork);
            tabY += TabButtonSpacing;
            AddVerticalTab("Share Access (SMB)", "📁", tabY, dgvShares);
            tabY += TabButtonSpacing;
            AddVerticalTab("Local Logons", "🔐", tabY, dgvLocal);
            tabY += TabButtonSpacing;

            AddVerticalTab("AnyDesk", "🅰", tabY, dgvAnyDesk);
            tabY += TabButtonSpacing;
            AddVerticalTab("TeamViewer", "🅣", tabY, dgvTeamViewer);
            tabY += TabButtonSpacing;
            AddVerticalTab("Supremo", "🅢", tabY, dgvSupremo);
            tabY += TabButtonSpacing;
            AddVerticalTab("MeshCentral", "🅜", tabY, dgvMeshCentral);
            tabY += TabButtonSpacing;

            AddVerticalTab("Quick Assist", "❓", tabY, CreateDataGridView());
            tabY += TabButtonSpacing;
            AddVerticalTab("Chrome RDP", "🌐", tabY, CreateDataGridView());
            tabY += TabButtonSpacing;
            AddVerticalTab("RustDesk", "🦀", tabY, CreateDataGridView());
            tabY += TabButtonSpacing;
            AddVerticalTab("Splashtop", "💧", tabY, CreateDataGridView());
            tabY += TabButtonSpacing;
            AddVerticalTab("ScreenConnect", "📡", tabY, CreateDataGridView());
            tabY += TabButtonSpacing;

            AddVerticalTab("VNC", "🖥", tabY, CreateDataGridView());
            tabY += TabButtonSpacing;
            AddVerticalTab("Remote Utils", "🔧", tabY, CreateDataGridView());
            tabY += TabButtonSpacing;
            AddVerticalTab("OpenSSH", "🔑", tabY, CreateDataGridView());
            tabY += TabButtonSpacing;
            AddVerticalTab("PsExec", "⚡", tabY, CreateDataGridView());
            tabY += TabButtonSpacing;
            AddVerticalTab("N-able Take Control", "🛠", tabY, CreateDataGridView());
            tabY += TabButtonSpacing;
            AddVerticalTab("SolarWinds Dameware", "☀", tabY, CreateDataGridView());
            tabY += TabButtonSpacing;

            // Custom control tab — no GridView; rendered directly as content panel.
            statsPanel = new StatsPanel
            {
                FilterRequested = ApplyStatsFilter
            };
            // No GridView is set on this button, so UpdateTabInfo returns early and the tab never
            // gets an info strip.
            AddVerticalContentTab("Statistics", "📊", tabY, statsPanel);

            // Force Sidebar to reveal all the buttons
            pnlSidebar.AutoScrollMinSize = new Size(0, tabY + 10);

            // A 1 px divider on the sidebar's right edge, separating it from the content area.
            Panel borderLine = new Panel { Dock = DockStyle.Right, Width = 1, BackColor = BorderColor };
            pnlSidebar.Controls.Add(borderLine);

            // Every content panel starts hidden; this shows the Timeline panel and styles its
            // button.
            SelectTab(0);
        }

        /// <summary>
        /// Builds a read-only grid that lets users reorder columns but not add, delete or resize
        /// rows. DisplayedCells sizes columns from the rows currently on screen only, which stays
        /// cheap for large tables.
        /// </summary>
        private DataGridView CreateDataGridView()
        {
            DataGridView dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = true,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                BackColor = GridRow,
                CellBorderStyle = DataGridViewCellBorderStyle.None,
                ColumnHeadersVisible = true,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing,
                ColumnHeadersHeight = 44,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = GridHeader,
                    ForeColor = TextPrimary,
                    Font = GridHeaderFont,
                    Padding = new Padding(10, 8, 10, 8),
                    Alignment = DataGridViewContentAlignment.MiddleLeft,
                    WrapMode = DataGridViewTriState.False
                },
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
                ScrollBars = ScrollBars.Both,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    ForeColor = TextPrimary,
                    Font = GridCellFont,
                    SelectionBackColor = SelectionBg,
                    SelectionForeColor = Color.White,
                    Alignment = DataGridViewContentAlignment.MiddleLeft,
                    WrapMode = DataGridViewTriState.False
                },
                GridColor = BorderColor
            };
            ApplyCommonGridStyle(dgv);
            return dgv;
        }

        /// <summary>
        /// Sets GridView so that counts and summaries can find this tab's data. Content tabs leave
        /// it null.
        /// </summary>
        private void AddVerticalTab(string text, string icon, int yPos, DataGridView gridView)
        {
            TabButton btn = CreateTabButton(text, icon, yPos);
            btn.GridView = gridView;
            AddVerticalTabCore(btn, text, gridView);
        }

        private void AddVerticalContentTab(string text, string icon, int yPos, Control content)
        {
            TabButton btn = CreateTabButton(text, icon, yPos);
            AddVerticalTabCore(btn, text, content);
        }

        /// <summary>
        /// Index equals tabButtons.Count before AddVerticalTabCore appends the button, so it
        /// matches the button's list position. Creating a button without adding it would give the
        /// next button the same index.
        /// </summary>
        private TabButton CreateTabButton(string text, string icon, int yPos)
        {
            TabButton btn = new TabButton
            {
                Text = text,
                Icon = icon,
                Location = new Point(5, yPos),
                Size = new Size(210, 50),
                BackColor = Color.Transparent,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = NormalTabFont,
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand,
                Index = tabButtons.Count,
                LogCount = 0,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = TabHover }
            };
            // TabButton_Paint draws the button's entire appearance, including the count, over the
            // default flat rendering.
            btn.Click += TabButton_Click;
            btn.Paint += TabButton_Paint;
            return btn;
        }

        // Shared wiring for both grid-backed and custom-control tabs.
        private void AddVerticalTabCore(TabButton btn, string text, Control content)
        {
            // Hidden by default; SelectTab shows exactly one panel at a time.
            Panel contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BgLight,
                Visible = false
            };

            Panel headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 48,
                BackColor = PanelBg,
                Padding = new Padding(16, 0, 16, 0)
            };

            Label lblTitle = new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = TextPrimary,
                TextAlign = ContentAlignment.MiddleLeft
            };

            Panel titleBorder = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = BorderColor };
            headerPanel.Controls.Add(lblTitle);
            headerPanel.Controls.Add(titleBorder);

            // Starts at Height 0, collapsed, until UpdateTabInfo sizes it to its text.
            Label infoLabel = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 0,
                Font = new Font("Segoe UI", 9f),
                ForeColor = TextSecondary,
                BackColor = Color.FromArgb(242, 246, 252),
                Padding = new Padding(16, 8, 16, 8),
                Text = string.Empty
            };
            // Also starts at 0 px; UpdateTabInfo sets it to 1 px whenever the info label is shown.
            Panel infoBorder = new Panel { Dock = DockStyle.Top, Height = 0, BackColor = BorderColor };

            btn.InfoLabel = infoLabel;
            btn.InfoBorder = infoBorder;

            content.Dock = DockStyle.Fill;
            content.Visible = true;

            // Docking follows reverse add order: headerPanel docks first at the top, then
            // infoLabel under it, then its 1 px infoBorder, and content fills the rest.
            contentPanel.Controls.Add(content);
            contentPanel.Controls.Add(infoBorder);
            contentPanel.Controls.Add(infoLabel);
            contentPanel.Controls.Add(headerPanel);

            btn.ContentPanel = contentPanel;
            tabButtons.Add(btn);
            pnlSidebar.Controls.Add(btn);
            // All content panels are stacked in the same host; only their Visible flags decide
            // which one shows.
            pnlMainContent.Controls.Add(contentPanel);
        }

        /// <summary>
        /// With a cap of 1000, a tab holding 1000 rows shows "RDP Sessions (1000+)", meaning the
        /// cap was reached, while 37 rows show "(37)". With a cap of 0 no "+" ever appears.
        /// </summary>
        private string GetTabDisplayText(TabButton btn)
        {
            string countText;
            if (_maxResultsPerSource > 0 && btn.LogCount >= _maxResultsPerSource)
                countText = $"{btn.LogCount}+";
            else
                countText = btn.LogCount.ToString();
            return btn.Text + " (" + countText + ")";
        }

        /// <summary>
        /// Paints the full button: background, a selection tint with a 4 px accent bar, the icon
        /// circle and glyph, then the label with its count. Every stage is wrapped in try/catch so
        /// that a drawing failure never escapes the paint event.
        /// </summary>
        private void TabButton_Paint(object sender, PaintEventArgs e)
        {
            try
            {
                TabButton btn = sender as TabButton;
                if (btn == null) return;
                if (btn.Height <= 0 || btn.Width <= 0) return;

                e.Graphics.Clear(SurfaceLight);
                bool isSelected = btn.Index == currentTabIndex;
                if (isSelected)
                {
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(230, 240, 250))) { e.Graphics.FillRectangle(brush, btn.ClientRectangle); }
                    if (btn.Height > 0)
                    {
                        using (SolidBrush brush = new SolidBrush(TabActive)) { e.Graphics.FillRectangle(brush, new Rectangle(0, 0, 4, btn.Height)); }
                    }
                }

                // A 36 px circle at x = 15, centred vertically: on a 50 px button, y = (50 − 36) /
                // 2 = 7. On buttons shorter than 36 px, y is negative and both the circle and the
                // icon are skipped.
                int size = 36, x = 15, y = (btn.Height - size) / 2;
                if (y >= 0 && size > 0)
                {
                    using (SolidBrush bgBrush = new SolidBrush(TabIconBg))
                    using (GraphicsPath circlePath = CreateCirclePath(x, y, size))
                    {
                        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        e.Graphics.FillPath(bgBrush, circlePath);
                    }
                }

                if (!string.IsNullOrEmpty(btn.Icon) && y >= 0)
                {
                    try
                    {
                        // The emoji font is created and disposed on each paint; the icon glyph
                        // uses the accent colour when the tab is selected.
                        using (Font iconFont = new Font("Segoe UI Emoji", 16f, FontStyle.Regular))
                        using (SolidBrush iconBrush = new SolidBrush(isSelected ? TabActive : TextSecondary))
                        {
                            StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                            RectangleF rect = new RectangleF(x, y, size, size);
                            if (rect.Width > 0 && rect.Height > 0) { e.Graphics.DrawString(btn.Icon, iconFont, iconBrush, rect, sf); }
                        }
                    }
                    catch { }
                }

                if (!string.IsNullOrEmpty(btn.Text))
                {
                    try
                    {
                        using (SolidBrush textBrush = new SolidBrush(isSelected ? TextPrimary : TextSecondary))
                        {
                            Font tabFont = isSelected ? SelectedTabFont : NormalTabFont;
                            if (tabFont != null)
                            {
                                StringFormat sf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                                // Text starts at x = 60, just right of the circle (15 + 36 = 51),
                                // and keeps a 5 px right margin. A 210 px button leaves 145 px,
                                // where long labels end in an ellipsis instead of wrapping.
                                int textWidth = Math.Max(btn.Width - 65, 0);
                                if (textWidth > 0 && btn.Height > 0)
                                {
                                    RectangleF rect = new RectangleF(60, 0, textWidth, btn.Height);
                                    if (rect.Width > 0 && rect.Height > 0)
                                    {
                                        string displayText = GetTabDisplayText(btn);
                                        e.Graphics.DrawString(displayText, tabFont, textBrush, rect, sf);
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

        private GraphicsPath CreateCirclePath(int x, int y, int size)
        {
            GraphicsPath path = new GraphicsPath();
            path.AddEllipse(x, y, size, size);
            return path;
        }

        private void TabButton_Click(object sender, EventArgs e)
        {
            TabButton btn = sender as TabButton;
            if (btn != null) SelectTab(btn.Index);
        }

        /// <summary>
        /// Out-of-range indexes are ignored. The first pass restyles and repaints every button; the
        /// second shows only the selected content panel. The GridView fallback applies only to
        /// buttons without a ContentPanel.
        /// </summary>
        private void SelectTab(int index)
        {
            if (index < 0 || index >= tabButtons.Count) return;
            currentTabIndex = index;

            foreach (TabButton t in tabButtons)
            {
                t.Font = (t.Index == currentTabIndex) ? SelectedTabFont : NormalTabFont;
                t.ForeColor = (t.Index == currentTabIndex) ? TextPrimary : TextSecondary;
                t.Invalidate();
            }
            foreach (TabButton t in tabButtons)
            {
                if (t.ContentPanel != null)
                    t.ContentPanel.Visible = (t.Index == currentTabIndex);
                else
                    t.GridView.Visible = (t.Index == currentTabIndex);
            }
        }

        /// <summary>
        /// Recomputes the info strip for every tab, for example after all sources have been loaded.
        /// </summary>
        private void UpdateAllTabInfos()
        {
            foreach (TabButton btn in tabButtons)
                UpdateTabInfo(btn);
        }

        /// <summary>
        /// Reads the DataTable behind the grid's BindingSource, so the summary covers all of the
        /// table's rows, including any a BindingSource filter hides. Tabs without such a chain keep
        /// their strip unchanged.
        /// </summary>
        private void UpdateTabInfo(TabButton btn)
        {
            if (btn?.InfoLabel == null) return;
            if (btn.GridView == null) return;
            if (!(btn.GridView.DataSource is BindingSource bs)) return;
            if (!(bs.DataSource is DataTable dt)) return;

            try
            {
                string info = BuildTabInfo(btn.Text, dt);
                if (!string.IsNullOrEmpty(info))
                {
                    btn.InfoLabel.Text = info;
                    // Sizes the label from its line count via MeasureInfoHeight; the border is
                    // shown only while the label has text.
                    btn.InfoLabel.Height = MeasureInfoHeight(info);
                    if (btn.InfoBorder != null) btn.InfoBorder.Height = 1;
                }
                else
                {
                    btn.InfoLabel.Height = 0;
                    if (btn.InfoBorder != null) btn.InfoBorder.Height = 0;
                }
            }
            catch (Exception ex)
            {
                // On failure the strip keeps its previous text and height.
                DebugLog("⚠ Failed to update tab info for '" + btn.Text + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the tab by its display text, sets LogCount from the table's row count (0 when
        /// there is no table), and repaints the button so the new count shows.
        /// </summary>
        private void UpdateSingleTabPresentation(string tabText)
        {
            TabButton btn = GetTabByText(tabText);
            if (btn == null) return;

            if (btn.GridView?.DataSource is BindingSource bs && bs.DataSource is DataTable dt)
                btn.LogCount = dt.Rows.Count;
            else
                btn.LogCount = 0;

            btn.Invalidate();
            UpdateTabInfo(btn);
        }

        /// <summary>
        /// Allows 20 px per line plus 16 px of padding, with a 36 px minimum. One line gives
        /// max(36, 36) = 36 and two lines give 56; since BuildTabInfo joins its parts with " | ",
        /// the strip stays one line unless values themselves contain newlines.
        /// </summary>
        private int MeasureInfoHeight(string text)
        {
            int lineCount = text.Split(new[] { '\n' }).Length;
            return Math.Max(36, lineCount * 20 + 16);
        }

        /// <summary>
        /// Returns an empty string for a null or empty table, which collapses the strip. Tab names
        /// outside the switch get only the record count.
        /// </summary>
        private static string BuildTabInfo(string tabName, DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0) return string.Empty;
            var parts = new List<string> { $"Records: {dt.Rows.Count}" };
            switch (tabName)
            {
                case "Timeline":
                case "RustDesk":
                case "AnyDesk":
                case "Supremo":
                case "TeamViewer":
                case "Chrome RDP":
                case "MeshCentral":
                case "Quick Assist":
                case "Remote Utils":
                case "Splashtop":
                case "ScreenConnect":
                case "VNC":
                case "N-able Take Control":
                case "SolarWinds Dameware":
                    // These tabs all share the User, Remote ID and Remote IP columns.
                    parts.AddRange(ExtractRemoteAccessInfo(dt));
                    break;
                case "OpenSSH":
                case "PsExec":
                    // The command-session tabs are summarized without the Remote ID column.
                    parts.AddRange(ExtractCommandSessionInfo(dt));
                    break;
                case "RDP Sessions":
                    parts.AddRange(ExtractRdpInfo(dt));
                    break;
                case "Network (SAMBA)":
                    parts.AddRange(ExtractNetworkInfo(dt));
                    break;
                case "Share Access (SMB)":
                    parts.AddRange(ExtractShareInfo(dt));
                    break;
                case "Local Logons":
                    parts.AddRange(ExtractLocalInfo(dt));
                    break;
            }
            return string.Join("   |   ", parts);
        }

        /// <summary>
        /// Gathers distinct users, remote IDs and IPs across all rows; the HashSets compare strings
        /// exactly, so values differing only in letter case are listed separately. A part is added
        /// only when at least one value was found.
        /// </summary>
        private static IEnumerable<string> ExtractRemoteAccessInfo(DataTable dt)
        {
            var result = new List<string>();
            HashSet<string> users = new HashSet<string>();
            HashSet<string> remoteIds = new HashSet<string>();
            HashSet<string> ips = new HashSet<string>();

            foreach (DataRow row in dt.Rows)
            {
                TryAddValue(users, row, "User");
                TryAddValue(remoteIds, row, "Remote ID");
                TryAddValue(ips, row, "Remote IP");
            }

            if (users.Count > 0) result.Add("Users: " + string.Join(", ", users));
            if (remoteIds.Count > 0) result.Add("Remote IDs: " + string.Join(", ", remoteIds));
            if (ips.Count > 0) result.Add("IPs: " + string.Join(", ", ips));
            return result;
        }

        /// <summary>
        /// The same approach as ExtractRemoteAccessInfo, limited to the User and Remote IP columns.
        /// </summary>
        private static IEnumerable<string> ExtractCommandSessionInfo(DataTable dt)
        {
            var result = new List<string>();
            HashSet<string> users = new HashSet<string>();
            HashSet<string> ips = new HashSet<string>();

            foreach (DataRow row in dt.Rows)
            {
                TryAddValue(users, row, "User");
                TryAddValue(ips, row, "Remote IP");
            }

            if (users.Count > 0) result.Add("Users: " + string.Join(", ", users));
            if (ips.Count > 0) result.Add("IPs: " + string.Join(", ", ips));
            return result;
        }
        #endregion
    }
}
