using System.Drawing;

namespace WinLogAudit
{
    public partial class FrmMain
    {
        // Light palette shared by the partial files. The accent is the #0078d7 blue of the HTML
        // report, and the greys follow its page, border and table colours.
        private static readonly Color AccentBlue = Color.FromArgb(0, 120, 215);
        private static readonly Color AccentGreen = Color.FromArgb(16, 124, 16);
        private static readonly Color AccentOrange = Color.FromArgb(202, 80, 16);
        private static readonly Color AccentRed = Color.FromArgb(209, 52, 56);
        private static readonly Color BtnHover = Color.FromArgb(0, 99, 177);

        private static readonly Color BgLight = Color.FromArgb(245, 246, 248);
        private static readonly Color PanelBg = Color.White;
        private static readonly Color SurfaceLight = Color.FromArgb(250, 251, 252);
        private static readonly Color BorderColor = Color.FromArgb(225, 226, 228);
        private static readonly Color InputBg = Color.White;

        private static readonly Color TabActive = AccentBlue;
        private static readonly Color TabHover = Color.FromArgb(230, 240, 250);
        private static readonly Color TabIconBg = Color.FromArgb(232, 236, 242);

        private static readonly Color TextPrimary = Color.FromArgb(32, 33, 36);
        private static readonly Color TextSecondary = Color.FromArgb(95, 99, 104);
        private static readonly Color TextMuted = Color.FromArgb(128, 134, 139);

        private static readonly Color GridHeader = Color.FromArgb(240, 242, 245);
        private static readonly Color GridRow = Color.White;
        private static readonly Color GridRowAlt = Color.FromArgb(250, 251, 252);
        private static readonly Color SelectionBg = AccentBlue;

        private static readonly Font ButtonFont = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        private static readonly Font GridCellFont = new Font("Segoe UI", 9f);
        private static readonly Font GridCellFontBold = new Font("Segoe UI", 9f, FontStyle.Bold);
        private static readonly Font GridHeaderFont = new Font("Segoe UI", 9f, FontStyle.Bold);
        private static readonly Font NormalTabFont = new Font("Segoe UI", 10f);
        private static readonly Font SelectedTabFont = new Font("Segoe UI", 10f, FontStyle.Bold);
    }
}
