using System;
using System.Drawing;
using System.Windows.Forms;

namespace WinLogAudit
{
    /// <summary>
    /// This button carries per-tab state: the grid it shows, its content panels and the count shown
    /// by UpdateTabLogCounts.
    /// </summary>
    class TabButton : Button
    {
        public string Icon { get; set; }
        public DataGridView GridView { get; set; }
        public int Index { get; set; }
        public int LogCount { get; set; }
        public Panel ContentPanel { get; set; }
        public Label InfoLabel { get; set; }
        public Panel InfoBorder { get; set; }
    }
}
