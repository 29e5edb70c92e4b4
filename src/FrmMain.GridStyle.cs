/*
 * Styles the form's grids, buttons and header panel for a light theme and gives each grid a
 * right-click menu that filters by, or copies, the clicked cell's value. ApplyLightTheme sets the
 * form colours, styles the buttons, and runs StyleGrid on each grid, which leads to
 * ApplyCommonGridStyle. That method sets the grid's look, wires the hover, scrollbar and
 * right-click handlers, and installs the menu through EnsureQuickFilterMenu. A right-click makes
 * the clicked cell current and relabels the menu items. The menu actions then read that current
 * cell and write into txtFilter, which the filter and clear items share. Menu items are found
 * again by their Name, so those names must stay in step across the methods.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace WinLogAudit
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// Can be called repeatedly without harm: the handler is detached before it is attached,
        /// and the presence of an item named "FilterByValueItem" marks the menu as already built.
        /// </summary>
        private void EnsureQuickFilterMenu(DataGridView dgv)
        {
            if (dgv == null)
            {
                return;
            }

            // A menu the grid already has is kept, and the new items go above its existing
            // entries.
            if (dgv.ContextMenuStrip == null)
            {
                dgv.ContextMenuStrip = new ContextMenuStrip
                {
                    Name = "GridContextMenu"
                };
            }

            // Removing before adding leaves exactly one subscription however many times this runs.
            dgv.CellMouseUp -= Grid_CellMouseUp_SelectOnRightClick;
            dgv.CellMouseUp += Grid_CellMouseUp_SelectOnRightClick;

            foreach (ToolStripItem item in dgv.ContextMenuStrip.Items)
            {
                ToolStripMenuItem existing = item as ToolStripMenuItem;
                if (existing != null && existing.Name == "FilterByValueItem")
                {
                    return;
                }
            }

            ToolStripMenuItem filterMenu = new ToolStripMenuItem
            {
                Name = "FilterByValueItem"
            };
            // The item starts with no text; UpdateQuickFilterMenuState sets its label and enabled
            // state on each right-click.
            filterMenu.Click += delegate { QuickFilterByCell(dgv); };

            ToolStripMenuItem clearFilterMenu = new ToolStripMenuItem("Clear filter")
            {
                Name = "ClearFilterItem"
            };
            // Clearing works by emptying the same text box that the filter item writes into.
            clearFilterMenu.Click += delegate
            {
                txtFilter.Text = string.Empty;
            };

            ToolStripMenuItem copyValueMenu = new ToolStripMenuItem("Copy value")
            {
                Name = "CopyValueItem"
            };
            copyValueMenu.Click += delegate
            {
                CopyActiveCellValue(dgv);
            };

            // Each item is inserted at index 0, so the reverse order here gives the final order:
            // filter, clear filter, copy, separator, then any earlier items.
            dgv.ContextMenuStrip.Items.Insert(0, new ToolStripSeparator());
            dgv.ContextMenuStrip.Items.Insert(0, copyValueMenu);
            dgv.ContextMenuStrip.Items.Insert(0, clearFilterMenu);
            dgv.ContextMenuStrip.Items.Insert(0, filterMenu);
        }

        /// <summary>
        /// Header clicks (row or column index -1) and non-right buttons are ignored. Making the
        /// clicked cell current matters because both menu actions read CurrentCell, not the clicked
        /// position. Any exception is discarded, and the menu then keeps its previous labels.
        /// </summary>
        private void Grid_CellMouseUp_SelectOnRightClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            DataGridView dgv = sender as DataGridView;
            if (dgv == null || e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }

            try
            {
                DataGridViewCell cell = dgv[e.ColumnIndex, e.RowIndex];
                dgv.CurrentCell = cell;
                UpdateQuickFilterMenuState(dgv, cell);
            }
            catch
            {
            }
        }

        /// <summary>
        /// If the filter item is absent, nothing is updated, not even the copy or clear items. The
        /// label is shortened to 40 characters: a 50-character value shows as its first 39
        /// characters plus "…". Filter and copy are enabled only for a value that is not blank.
        /// Clear is enabled whenever txtFilter holds any text.
        /// </summary>
        private void UpdateQuickFilterMenuState(DataGridView dgv, DataGridViewCell cell)
        {
            if (dgv?.ContextMenuStrip == null)
            {
                return;
            }

            ToolStripMenuItem filterMenu = FindGridMenuItem(dgv.ContextMenuStrip, "FilterByValueItem");
            ToolStripMenuItem clearFilterMenu = FindGridMenuItem(dgv.ContextMenuStrip, "ClearFilterItem");
            ToolStripMenuItem copyValueMenu = FindGridMenuItem(dgv.ContextMenuStrip, "CopyValueItem");

            if (filterMenu == null)
            {
                return;
            }

            bool isDateValue;
            string filterValue = GetCellFilterValue(cell, out isDateValue);
            bool hasValue = !string.IsNullOrWhiteSpace(filterValue);

            filterMenu.Text = hasValue
                ? "Filter by '" + TruncateDisplay(filterValue, 40) + "'"
                : "Filter by value";
            filterMenu.Enabled = hasValue;

            if (copyValueMenu != null)
            {
                copyValueMenu.Enabled = hasValue;
            }

            if (clearFilterMenu != null)
            {
                clearFilterMenu.Enabled = !string.IsNullOrEmpty(txtFilter?.Text);
            }
        }

        /// <summary>
        /// Searches only top-level items and returns the first one whose Name matches exactly, or
        /// null.
        /// </summary>
        private static ToolStripMenuItem FindGridMenuItem(ContextMenuStrip menu, string name)
        {
            if (menu == null)
            {
                return null;
            }

            foreach (ToolStripItem item in menu.Items)
            {
                ToolStripMenuItem match = item as ToolStripMenuItem;
                if (match != null && match.Name == name)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Date cells are turned into a regular expression: "re:" plus the escaped invariant-format
        /// text, where Regex.Escape turns the space between date and time into "\ ". All other
        /// values go into the filter box as plain text. Blank values leave the filter unchanged.
        /// </summary>
        private void QuickFilterByCell(DataGridView dgv)
        {
            DataGridViewCell cell = dgv?.CurrentCell;
            if (cell == null)
            {
                return;
            }

            bool isDateValue;
            string filterValue = GetCellFilterValue(cell, out isDateValue);
            if (string.IsNullOrWhiteSpace(filterValue))
            {
                return;
            }

            txtFilter.Text = isDateValue
                ? "re:" + Regex.Escape(filterValue)
                : filterValue;

            DebugLog("Quick filter applied from grid cell: '" + filterValue + "'"
                + (isDateValue ? " (regex date match)" : string.Empty), false);
        }

        /// <summary>
        /// Copies the displayed text (FormattedValue), which can differ from the date text the
        /// filter uses. Empty values return early, before the clipboard is touched. Clipboard
        /// errors, such as another process holding the clipboard, are logged instead of thrown.
        /// </summary>
        private void CopyActiveCellValue(DataGridView dgv)
        {
            string value = dgv?.CurrentCell != null
                ? (Convert.ToString(dgv.CurrentCell.FormattedValue) ?? string.Empty)
                : string.Empty;

            if (value.Length == 0)
            {
                return;
            }

            try
            {
                Clipboard.SetText(value);
                // The logged copy is cut to 60 characters.
                DebugLog("Copied cell value to clipboard: '" + TruncateDisplay(value, 60) + "'");
            }
            catch (Exception ex)
            {
                DebugLog("Failed to copy cell value to clipboard: " + ex.Message);
            }
        }

        /// <summary>
        /// A date is recognised only when the column's ValueType is DateTime and the value really
        /// is a DateTime. The fixed pattern keeps the text the same whatever the display format or
        /// culture. Any other cell falls back to its formatted display text, and null becomes an
        /// empty string.
        /// </summary>
        private static string GetCellFilterValue(DataGridViewCell cell, out bool isDateValue)
        {
            isDateValue = false;
            if (cell == null)
            {
                return string.Empty;
            }

            if (cell.ValueType == typeof(DateTime) && cell.Value is DateTime dt)
            {
                isDateValue = true;
                return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            return Convert.ToString(cell.FormattedValue) ?? string.Empty;
        }

        /// <summary>
        /// A shortened result is exactly maxLength characters long: maxLength - 1 characters plus
        /// one ellipsis. For example, 45 characters with a limit of 40 gives 39 + "…". A null input
        /// gives an empty string.
        /// </summary>
        private static string TruncateDisplay(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value ?? string.Empty;
            }

            return value.Substring(0, Math.Max(0, maxLength - 1)) + "…";
        }

        /// <summary>
        /// The auto-size mode is switched off first so the widths set next stay put. Then the
        /// columns are sized once to fit the displayed cells, so rows scrolled out of view do not
        /// count. Each width is then held between 40 and 420. Layout is suspended while widths
        /// change, then run once, and the grid is repainted before the scrollbars are forced
        /// visible.
        /// </summary>
        private static void RefreshGridScrollbars(DataGridView dgv)
        {
            if (dgv == null)
            {
                return;
            }

            dgv.ScrollBars = ScrollBars.Both;
            dgv.SuspendLayout();
            try
            {
                // Widen based on displayed cell content, then cap each column.
                dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                dgv.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
                CapColumnWidths(dgv, 420);
            }
            finally
            {
                dgv.ResumeLayout();
            }
            dgv.PerformLayout();
            dgv.Invalidate();
            ForceScrollbarsVisible(dgv);
        }

        /// <summary>
        /// Clamps each column's width: 600 becomes maxWidth (420 from RefreshGridScrollbars), and
        /// 25 becomes the fixed floor of 40.
        /// </summary>
        private static void CapColumnWidths(DataGridView dgv, int maxWidth)
        {
            foreach (DataGridViewColumn col in dgv.Columns)
            {
                if (col.Width > maxWidth)
                {
                    col.Width = maxWidth;
                }
                else if (col.Width < 40)
                {
                    col.Width = 40;
                }
            }
        }

        /// <summary>
        /// Reads DataGridView's non-public HorizontalScrollBar and VerticalScrollBar properties by
        /// reflection and shows each bar even when the content fits. If a property is not found,
        /// that bar is skipped.
        /// </summary>
        private static void ForceScrollbarsVisible(DataGridView dgv)
        {
            if (dgv == null)
            {
                return;
            }

            foreach (string propertyName in new[] { "HorizontalScrollBar", "VerticalScrollBar" })
            {
                PropertyInfo property = typeof(DataGridView).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.NonPublic);
                ScrollBar bar = property?.GetValue(dgv) as ScrollBar;
                if (bar != null)
                {
                    bar.Visible = true;
                }
            }
        }

        /// <summary>
        /// Wired to Resize and ColumnWidthChanged so that bar visibility is set again after those
        /// layout changes.
        /// </summary>
        private void Grid_ForceScrollbarsVisible(object sender, EventArgs e)
        {
            ForceScrollbarsVisible(sender as DataGridView);
        }

        /// <summary>
        /// Null or empty names and names with no matching column are skipped. Columns are hidden,
        /// not removed.
        /// </summary>
        private static void HideColumnsIfPresent(DataGridView dgv, params string[] columnNames)
        {
            if (dgv == null || columnNames == null)
            {
                return;
            }

            foreach (string name in columnNames)
            {
                if (!string.IsNullOrEmpty(name) && dgv.Columns.Contains(name))
                {
                    dgv.Columns[name].Visible = false;
                }
            }
        }

        /// <summary>
        /// Makes the grid read-only and limits it to single full-row selection. Every handler is
        /// detached before it is attached, so styling the same grid again adds no duplicate
        /// subscriptions.
        /// </summary>
        private void ApplyCommonGridStyle(DataGridView dgv)
        {
            if (dgv == null) return;
            dgv.EnableHeadersVisualStyles = false;
            dgv.BackgroundColor = BgLight;
            dgv.GridColor = BorderColor;
            dgv.BorderStyle = BorderStyle.None;
            dgv.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            dgv.AllowUserToAddRows = false;
            dgv.AllowUserToDeleteRows = false;
            dgv.AllowUserToResizeRows = false;
            dgv.AllowUserToOrderColumns = true;
            dgv.ReadOnly = true;
            dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgv.MultiSelect = false;
            dgv.RowHeadersVisible = false;
            // The row template affects only rows created after this point.
            dgv.RowTemplate.Height = 32;
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            dgv.ColumnHeadersHeight = 44;
            dgv.ScrollBars = ScrollBars.Both;

            dgv.DefaultCellStyle.BackColor = GridRow;
            dgv.DefaultCellStyle.ForeColor = TextPrimary;
            dgv.DefaultCellStyle.SelectionBackColor = SelectionBg;
            dgv.DefaultCellStyle.SelectionForeColor = Color.White;
            dgv.DefaultCellStyle.Font = GridCellFont;
            dgv.DefaultCellStyle.Padding = new Padding(6, 4, 6, 4);

            dgv.AlternatingRowsDefaultCellStyle.BackColor = GridRowAlt;
            dgv.AlternatingRowsDefaultCellStyle.ForeColor = TextPrimary;
            dgv.AlternatingRowsDefaultCellStyle.SelectionBackColor = SelectionBg;
            dgv.AlternatingRowsDefaultCellStyle.SelectionForeColor = Color.White;

            dgv.ColumnHeadersDefaultCellStyle.BackColor = GridHeader;
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = TextPrimary;
            dgv.ColumnHeadersDefaultCellStyle.Font = GridHeaderFont;
            dgv.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dgv.ColumnHeadersDefaultCellStyle.Padding = new Padding(10, 8, 10, 8);
            dgv.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            dgv.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;

            // The hover handlers colour whole rows through each row's own style, which overrides
            // the grid defaults set above.
            dgv.CellMouseEnter -= Grid_CellMouseEnter;
            dgv.CellMouseEnter += Grid_CellMouseEnter;
            dgv.CellMouseLeave -= Grid_CellMouseLeave;
            dgv.CellMouseLeave += Grid_CellMouseLeave;

            EnsureQuickFilterMenu(dgv);

            dgv.Resize -= Grid_ForceScrollbarsVisible;
            dgv.Resize += Grid_ForceScrollbarsVisible;
            dgv.ColumnWidthChanged -= Grid_ForceScrollbarsVisible;
            dgv.ColumnWidthChanged += Grid_ForceScrollbarsVisible;

            // DoubleBuffered is a protected property, so it is set through reflection.
            typeof(DataGridView).InvokeMember("DoubleBuffered",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty,
                null, dgv, new object[] { true });
        }

        /// <summary>
        /// Columns are matched by header text, not by name. Status values are compared exactly and
        /// case-sensitively, and any other status keeps the default style. In the "Failed" column,
        /// "Yes" in any case, such as "yes", is shown red and bold. Non-string values become null
        /// through the 'as' cast and are left as they are.
        /// </summary>
        private void RemoteAccess_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (!(sender is DataGridView dgv)) return;
            if (e.ColumnIndex < 0 || e.ColumnIndex >= dgv.Columns.Count) return;

            if (dgv.Columns[e.ColumnIndex].HeaderText == "Status")
            {
                string val = e.Value as string;
                switch (val)
                {
                    case "Connected":
                        e.CellStyle.ForeColor = AccentGreen;
                        e.CellStyle.Font = GridCellFontBold;
                        break;
                    case "Disconnected":
                        e.CellStyle.ForeColor = TextMuted;
                        break;
                    case "Failed":
                        e.CellStyle.ForeColor = AccentRed;
                        e.CellStyle.Font = GridCellFontBold;
                        break;
                }
            }
            else if (dgv.Columns[e.ColumnIndex].HeaderText == "Failed")
            {
                string val = e.Value as string;
                if (val != null && string.Equals(val, "Yes", StringComparison.OrdinalIgnoreCase))
                {
                    e.CellStyle.ForeColor = AccentRed;
                    e.CellStyle.Font = GridCellFontBold;
                }
            }
        }

        /// <summary>
        /// The null check lets the form run without btnOpenEvidence. Every listed grid gets the
        /// same common style.
        /// </summary>
        private void ApplyLightTheme()
        {
            this.BackColor = BgLight;
            this.ForeColor = TextPrimary;

            // Header panel
            panelHeader.BackColor = PanelBg;
            panelHeader.ForeColor = TextPrimary;
            panelHeader.Paint -= PanelHeader_Paint;
            panelHeader.Paint += PanelHeader_Paint;

            // Labels
            lblAppTitle.ForeColor = AccentBlue;
            lblFrom.ForeColor = TextSecondary;
            lblTo.ForeColor = TextSecondary;
            lblFilterCaption.ForeColor = TextSecondary;
            lblStatus.ForeColor = TextMuted;

            // Buttons
            StyleButton(btnQuery, AccentBlue, Color.White);
            StyleButton(btnExport, BorderColor, TextPrimary);
            if (btnOpenEvidence != null)
            {
                StyleButton(btnOpenEvidence, BorderColor, TextPrimary);
                btnOpenEvidence.Text = "Evidence";
            }
            btnExport.Text = "Export";

            // Input fields
            txtFilter.BackColor = InputBg;
            txtFilter.ForeColor = TextPrimary;
            txtFilter.BorderStyle = BorderStyle.FixedSingle;
            lblMaxResults.ForeColor = TextSecondary;
            numMaxResults.BackColor = InputBg;
            numMaxResults.ForeColor = TextPrimary;

            // Grids
            StyleGrid(dgvRDP);
            StyleGrid(dgvNetwork);
            StyleGrid(dgvShares);
            StyleGrid(dgvLocal);
            StyleGrid(dgvAnyDesk);
            StyleGrid(dgvTeamViewer);
            StyleGrid(dgvSupremo);
            StyleGrid(dgvMeshCentral);
        }
        #region Panel & Button Painting

        /// <summary>
        /// Draws a one-pixel border along the bottom edge; Height - 1 is the last visible pixel
        /// row.
        /// </summary>
        private void PanelHeader_Paint(object sender, PaintEventArgs e)
        {
            using (Pen borderPen = new Pen(BorderColor, 1))
            {
                e.Graphics.DrawLine(borderPen, 0, panelHeader.Height - 1, panelHeader.Width, panelHeader.Height - 1);
            }
        }

        /// <summary>
        /// Buttons whose background equals AccentBlue get BtnHover as their hover colour, and all
        /// others get TabHover. The rounded region is built for the current size, so it is rebuilt
        /// on every resize.
        /// </summary>
        private void StyleButton(Button btn, Color bgColor, Color fgColor)
        {
            btn.BackColor = bgColor;
            btn.ForeColor = fgColor;
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = bgColor == AccentBlue ? BtnHover : TabHover;
            btn.Cursor = Cursors.Hand;
            btn.Font = ButtonFont;

            // Round the corners via a clipping region
            ApplyRoundedRegion(btn);
            btn.Resize -= Button_Resize;
            btn.Resize += Button_Resize;
        }

        private void Button_Resize(object sender, EventArgs e)
        {
            if (sender is Button btn)
            {
                ApplyRoundedRegion(btn);
            }
        }

        /// <summary>
        /// Zero-sized buttons are skipped. The previous Region is disposed only after the new one
        /// is assigned, which releases its unmanaged handle.
        /// </summary>
        private static void ApplyRoundedRegion(Button btn)
        {
            if (btn.Width <= 0 || btn.Height <= 0) return;
            Region oldRegion = btn.Region;
            btn.Region = CreateRoundedRegion(btn.Width, btn.Height, 4);
            oldRegion?.Dispose();
        }

        /// <summary>
        /// Joins four quarter-circle arcs of radius r, clockwise from the top-left corner;
        /// CloseAllFigures links them with straight edges. For a 100×30 button with r = 4, the arcs
        /// sit in 8×8 boxes at (0,0), (92,0), (92,22) and (0,22).
        /// </summary>
        private static Region CreateRoundedRegion(int w, int h, int r)
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddArc(0, 0, r * 2, r * 2, 180, 90);
                path.AddArc(w - r * 2, 0, r * 2, r * 2, 270, 90);
                path.AddArc(w - r * 2, h - r * 2, r * 2, r * 2, 0, 90);
                path.AddArc(0, h - r * 2, r * 2, r * 2, 90, 90);
                path.CloseAllFigures();
                return new Region(path);
            }
        }

        #endregion

        private void StyleGrid(DataGridView dgv) { ApplyCommonGridStyle(dgv); }

        /// <summary>
        /// Highlights the whole row under the mouse through the row's own style, which overrides
        /// both the default and the alternating style.
        /// </summary>
        private void Grid_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            if (sender is DataGridView dgv && e.RowIndex >= 0)
            {
                dgv.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.FromArgb(245, 246, 248);
            }
        }

        /// <summary>
        /// Restores the colour by parity so that it matches the alternating style: row 4 gets
        /// GridRow and row 3 gets GridRowAlt. Moving between cells of the same row fires leave then
        /// enter, so the highlight comes back.
        /// </summary>
        private void Grid_CellMouseLeave(object sender, DataGridViewCellEventArgs e)
        {
            if (sender is DataGridView dgv && e.RowIndex >= 0)
            {
                Color original = (e.RowIndex % 2 == 0) ? GridRow : GridRowAlt;
                dgv.Rows[e.RowIndex].DefaultCellStyle.BackColor = original;
            }
        }

        /// <summary>
        /// UseShellExecute hands the address to the shell's default handler. Any failure is
        /// reported in an error message box.
        /// </summary>
        private void linkStatusWebsite_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://software.example/software-works/winlogaudit/",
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
        /// The components container is disposed only on an explicit dispose (disposing is true);
        /// the base class then disposes the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
