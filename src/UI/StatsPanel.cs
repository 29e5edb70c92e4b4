// StatsPanel: the Statistics tab content — totals, time range, active filter and four
// clickable breakdown lists (by source, top users, top IPs, by day).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using WinLogAudit.Helpers;

namespace WinLogAudit.UI
{
    /// <summary>
    /// Shows a <see cref="StatsSummary"/>. A single click on a list entry calls
    /// <see cref="FilterRequested"/> with that entry's key.
    /// </summary>
    internal sealed class StatsPanel : UserControl
    {
        /// <summary>
        /// The colours and fonts below are static, so every StatsPanel instance shares the same
        /// objects.
        /// </summary>
        private static readonly Color BackgroundColor = Color.FromArgb(245, 246, 248);
        private static readonly Color PanelColor = Color.White;
        private static readonly Color BorderColor = Color.FromArgb(225, 226, 228);
        private static readonly Color TextPrimary = Color.FromArgb(32, 33, 36);
        private static readonly Color TextSecondary = Color.FromArgb(95, 99, 104);
        private static readonly Color AccentColor = Color.FromArgb(0, 120, 215);

        private static readonly Font NormalFont = new Font("Segoe UI", 9f, FontStyle.Regular);
        private static readonly Font SectionFont = new Font("Segoe UI", 10f, FontStyle.Bold);
        private static readonly Font TotalFont = new Font("Segoe UI", 20f, FontStyle.Bold);

        /// <summary>
        /// Used only by FormatDate with the invariant culture, so times show as year-month-day with
        /// a 24-hour clock on any machine culture.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// All eight controls are created once in the constructor and only their contents change
        /// afterwards, through SetSummary.
        /// </summary>
        private readonly Label lblTotal;
        private readonly Label lblSources;
        private readonly Label lblRange;
        private readonly Label lblFilter;
        private readonly ListView lvSources;
        private readonly ListView lvUsers;
        private readonly ListView lvIps;
        private readonly ListView lvDays;

        /// <summary>
        /// Called with the key of the clicked source, user, IP or day.
        /// </summary>
        public Action<string> FilterRequested { get; set; }

        public StatsPanel()
        {
            BackColor = BackgroundColor;
            Font = NormalFont;
            ForeColor = TextPrimary;
            Padding = new Padding(10);

            // Header: big total on the left, sources / time range / filter beside it.
            Panel header = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = PanelColor };
            Panel headerBorder = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = BorderColor };
            // The total sits at the header's left, and its caption is placed at y 56, just below
            // the 20pt digits.
            lblTotal = new Label { Location = new Point(16, 12), AutoSize = true, Font = TotalFont, ForeColor = AccentColor };
            Label lblTotalCaption = new Label
            {
                Location = new Point(18, 56),
                AutoSize = true,
                Text = "total events",
                ForeColor = TextSecondary
            };
            // The three text lines stand 24 px apart in a column starting at x 220, which leaves
            // room for a total of several digits at the left.
            lblSources = CreateHeaderLabel(new Point(220, 14), TextPrimary);
            lblRange = CreateHeaderLabel(new Point(220, 38), TextSecondary);
            lblFilter = CreateHeaderLabel(new Point(220, 62), AccentColor);
            // headerBorder is docked to the bottom, so it draws a 1 px separator line under the
            // header.
            header.Controls.AddRange(new Control[] { headerBorder, lblTotal, lblTotalCaption, lblSources, lblRange, lblFilter });

            // Body: 2 x 2 grid of breakdown lists.
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = BackgroundColor,
                Padding = new Padding(0, 6, 0, 0)
            };
            // Each column and row takes half the space, so all four cards keep the same size as
            // the panel is resized.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            // Each list gets its two columns later, in CreateSection.
            lvSources = CreateList();
            lvUsers = CreateList();
            lvIps = CreateList();
            lvDays = CreateList();
            // The cells are given as column, then row: sources top left, users top right, IPs
            // bottom left, days bottom right.
            grid.Controls.Add(CreateSection("By source", "Source", lvSources), 0, 0);
            grid.Controls.Add(CreateSection("Top users", "User", lvUsers), 1, 0);
            grid.Controls.Add(CreateSection("Top source IPs", "IP", lvIps), 0, 1);
            grid.Controls.Add(CreateSection("By day", "Day", lvDays), 1, 1);

            // The Fill control is added first so the Top header is docked before it.
            Controls.Add(grid);
            Controls.Add(header);

            // Without this call the labels would stay blank until the first query, instead of
            // showing the empty state.
            SetSummary(null);
        }

        /// <summary>
        /// Fills the panel from <paramref name="summary"/>; null shows the empty state.
        /// </summary>
        public void SetSummary(StatsSummary summary)
        {
            // The empty state resets every label and clears all four lists, so no figures from an
            // earlier query remain.
            if (summary == null)
            {
                lblTotal.Text = "0";
                lblSources.Text = "No statistics available.";
                lblRange.Text = "Run a query to see totals and breakdowns.";
                lblFilter.Text = string.Empty;
                FillList(lvSources, null);
                FillList(lvUsers, null);
                FillList(lvIps, null);
                FillList(lvDays, null);
                return;
            }

            // "N0" in the invariant culture groups thousands with commas and drops decimals: for
            // example, 12345 becomes "12,345".
            lblTotal.Text = summary.TotalEvents.ToString("N0", CultureInfo.InvariantCulture);
            lblSources.Text = "Sources with data: " + summary.SourcesWithData.ToString(CultureInfo.InvariantCulture);
            // A missing first or last time shows as a dash instead of a date (see FormatDate).
            lblRange.Text = "First event: " + FormatDate(summary.FirstEvent) + "    Last event: " + FormatDate(summary.LastEvent);
            // The filter line stays blank when no filter is active.
            lblFilter.Text = string.IsNullOrWhiteSpace(summary.ActiveFilter) ? string.Empty : "Active filter: " + summary.ActiveFilter;

            // Each list is rebuilt wholesale in the order the summary supplies; no sorting or
            // trimming happens here.
            FillList(lvSources, summary.BySource);
            FillList(lvUsers, summary.TopUsers);
            FillList(lvIps, summary.TopIps);
            FillList(lvDays, summary.ByDay);
        }

        private static string FormatDate(DateTime? value)
        {
            return value.HasValue ? value.Value.ToString(DateFormat, CultureInfo.InvariantCulture) : "—";
        }

        private static Label CreateHeaderLabel(Point location, Color color)
        {
            return new Label { Location = location, AutoSize = true, ForeColor = color };
        }

        private ListView CreateList()
        {
            ListView list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BorderStyle = BorderStyle.None,
                BackColor = PanelColor,
                ForeColor = TextPrimary,
                Font = NormalFont,
                Cursor = Cursors.Hand
            };
            // One click handler serves all four lists; the sender tells it which list was clicked.
            list.MouseClick += OnListMouseClick;
            // The name column is refitted on every resize, so it keeps filling the space the count
            // column leaves.
            list.Resize += (s, e) => FitColumns(list);
            return list;
        }

        /// <summary>
        /// Wraps a list in a white card with a 1px border and a section title.
        /// </summary>
        private static Control CreateSection(string title, string keyHeader, ListView list)
        {
            // The 200 px width is only a starting value, since FitColumns overwrites column 0. The
            // count column stays at 80 px and is right-aligned so the digits line up.
            list.Columns.Add(keyHeader, 200);
            list.Columns.Add("Count", 80, HorizontalAlignment.Right);

            // The grey outer panel has 1 px padding around the white card, so the grey shows as a
            // 1 px border. The 4 px margin keeps the cards apart inside the grid.
            Panel border = new Panel { Dock = DockStyle.Fill, BackColor = BorderColor, Padding = new Padding(1), Margin = new Padding(4) };
            Panel card = new Panel { Dock = DockStyle.Fill, BackColor = PanelColor, Padding = new Padding(8, 4, 8, 8) };
            Label lblTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                Text = title,
                Font = SectionFont,
                ForeColor = TextPrimary,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // The Fill list is added before the Top title, so the title takes the top 28 px and
            // the list fills the rest.
            card.Controls.Add(list);
            card.Controls.Add(lblTitle);
            border.Controls.Add(card);
            return border;
        }

        private static void FillList(ListView list, List<StatItem> items)
        {
            // BeginUpdate and EndUpdate hold back redrawing while the rows are rebuilt, so a long
            // list does not flicker row by row.
            list.BeginUpdate();
            list.Items.Clear();
            if (items != null)
            {
                foreach (StatItem item in items)
                {
                    if (item == null) continue;
                    // Tag keeps the raw key rather than the displayed text. A null key shows as an
                    // empty row whose click is then ignored.
                    ListViewItem row = new ListViewItem(item.Key ?? string.Empty) { Tag = item.Key };
                    row.SubItems.Add(item.Count.ToString("N0", CultureInfo.InvariantCulture));
                    list.Items.Add(row);
                }
            }
            list.EndUpdate();
            // Refitting after the rows are filled keeps column 0 sized to the list's current
            // client width.
            FitColumns(list);
        }

        /// <summary>
        /// The name column takes whatever width the count column leaves.
        /// </summary>
        private static void FitColumns(ListView list)
        {
            if (list.Columns.Count < 2) return;
            // A scroll bar's width is always subtracted, whether or not one is showing. For
            // example, a width of 400 gives 400 - 80 - 17 = 303 with a 17 px bar, while a width of
            // 150 gives 53, which is raised to the 80 px minimum.
            int width = list.ClientSize.Width - list.Columns[1].Width - SystemInformation.VerticalScrollBarWidth;
            list.Columns[0].Width = Math.Max(80, width);
        }

        /// <summary>
        /// A single left click on an entry requests a filter on that entry's key.
        /// </summary>
        private void OnListMouseClick(object sender, MouseEventArgs e)
        {
            // Only a left click filters; right and middle clicks do nothing.
            if (e.Button != MouseButtons.Left) return;
            // GetItemAt returns null for a click on empty space below the last row, and the check
            // below then ignores it.
            ListViewItem item = ((ListView)sender).GetItemAt(e.X, e.Y);
            // Blank keys and an unset FilterRequested are both skipped, so a click never sends an
            // empty filter.
            if (item?.Tag is string key && !string.IsNullOrWhiteSpace(key))
                FilterRequested?.Invoke(key);
        }
    }
}
