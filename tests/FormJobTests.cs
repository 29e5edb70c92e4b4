/*
 * Drives a shown FrmMain through the same steps a user takes, reading and invoking its private
 * members by name through FormHarness.Get and FormHarness.Call. Each test writes its input
 * (channel files, app-data logs) into a TestFolder held open around FormHarness.Run, runs the
 * query, then checks the bound tables, tab buttons, status label or written files. Where the form
 * reacts only once window messages are handled, the test pumps them with Application.DoEvents or
 * waits with PumpUntil before asserting. RepoRoot finds the repository folder for the test that
 * puts its stubs/bin programs on PATH.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;
using WinLogAudit.Helpers;
using Xunit;

namespace WinLogAudit.Tests
{
    /// <summary>
    /// The jobs of the main form, run on a shown FrmMain as a user runs them: start, query,
    /// filter, statistics, export, evidence and the debug log.
    /// </summary>
    public class FormJobTests
    {
        // A type-10 (RDP) logon for alice and a type-3 (network) logon for bob, an hour ago.
        private static void WriteTwoLogons(TestFolder folder)
        {
            // bob's logon follows alice's by five minutes and carries a different logon id and a
            // different source address.
            DateTime hourAgo = DateTime.Now.AddHours(-1);
            folder.WriteChannel("Security",
                Evt.Logon(hourAgo, 10, "alice", "10.0.0.5", "0x1a2b"),
                Evt.Logon(hourAgo.AddMinutes(5), 3, "bob", "10.0.0.9", "0x3c4d"));
        }

        [Fact]
        public void Start_ShowsTwentyOneTabsWithEmptyTables()
        {
            // No channel is written, so the test sees the form as Load left it, before any query
            // has run.
            using (new TestFolder())
            {
                FormHarness.Run(form =>
                {
                    var tabs = FormHarness.Get<List<TabButton>>(form, "tabButtons");
                    // Twenty-one tab buttons in all, with Timeline at index 0 and Statistics at
                    // index 20, the last one.
                    Assert.Equal(21, tabs.Count);
                    Assert.Equal("Timeline", tabs[0].Text);
                    Assert.Equal("Statistics", tabs[20].Text);
                    // Load bound an empty table with the full column set to every grid tab.
                    Assert.Empty(FormHarness.Table(form, "RDP Sessions").Rows);
                    // The column set is in place before any data arrives: the OpenSSH table
                    // already has its Evidence File column.
                    Assert.True(FormHarness.Table(form, "OpenSSH").Columns.Contains("Evidence File"));
                    // The version label is filled at startup, not by a query.
                    Assert.StartsWith("Version: ", FormHarness.Get<ToolStripStatusLabel>(form, "lblStatusVersion").Text);
                });
            }
        }

        [Fact]
        public void Query_FillsRdpNetworkAndTimelineTabsAndEndsWithoutWarnings()
        {
            using (var folder = new TestFolder())
            {
                WriteTwoLogons(folder);
                // Every other channel the sources read is there too, so nothing fails to be read.
                foreach (string channel in new[] { "Application", "OpenSSH/Operational", "OpenSSH/Admin",
                    "Microsoft-Windows-TerminalServices-LocalSessionManager/Operational",
                    "Microsoft-Windows-TerminalServices-RemoteConnectionManager/Operational" })
                    folder.WriteChannel(channel);
                FormHarness.Run(form =>
                {
                    var sidebar = FormHarness.Get<Panel>(form, "pnlSidebar");
                    // Scrolls the sidebar before querying so the tab reorder happens in a scrolled
                    // panel; WinForms reports a scrolled AutoScrollPosition as negative
                    // coordinates.
                    sidebar.AutoScrollPosition = new System.Drawing.Point(0, 300);
                    FormHarness.RunQuery(form);

                    DataTable rdp = FormHarness.Table(form, "RDP Sessions");
                    // alice's type-10 logon is the only RDP session; bob's type-3 logon goes to
                    // the network tab instead.
                    Assert.Equal("alice", Assert.Single(rdp.Rows.Cast<DataRow>())["User"]);
                    DataTable network = FormHarness.Table(form, "Network (SAMBA)");
                    Assert.Equal("10.0.0.9", Assert.Single(network.Rows.Cast<DataRow>())["Source IP"]);

                    // The Timeline gathers rows from the other sources and tags each in its
                    // Software column, so both logons show up here under different tags.
                    var software = FormHarness.Table(form, "Timeline").Rows.Cast<DataRow>().Select(r => (string)r["Software"]).ToList();
                    Assert.Contains("RDP", software);
                    Assert.Contains("Network", software);

                    // The summary names the counts, and the tab buttons carry them after the reorder.
                    string status = FormHarness.Get<Label>(form, "lblStatus").Text;
                    Assert.Contains("RDP: 1", status);
                    // Every channel the sources read exists, so the summary carries no read
                    // warning.
                    Assert.DoesNotContain("warning", status);
                    var tabs = FormHarness.Get<List<TabButton>>(form, "tabButtons");
                    Assert.Equal(1, tabs.Single(t => t.Text == "RDP Sessions").LogCount);
                    // Reordered in a scrolled sidebar, Timeline still heads the sidebar's content.
                    Assert.True(sidebar.AutoScrollPosition.Y < 0);
                    // Top is in client coordinates, so subtracting the negative scroll offset
                    // gives the place within the scrolled content: with an offset of -300, a Top
                    // of -295 puts Timeline 5 pixels from the content's start.
                    Assert.Equal(5, tabs.Single(t => t.Text == "Timeline").Top - sidebar.AutoScrollPosition.Y);
                    // The button reads "Query" again once the run has finished.
                    Assert.Equal("Query", FormHarness.Get<Button>(form, "btnQuery").Text);
                });
            }
        }

        [Fact]
        public void Filter_NarrowsEveryTabAndReportsABadRegex()
        {
            using (var folder = new TestFolder())
            {
                WriteTwoLogons(folder);
                FormHarness.Run(form =>
                {
                    FormHarness.RunQuery(form);
                    var filter = FormHarness.Get<TextBox>(form, "txtFilter");
                    // What each tab shows: the rows of its binding source's current view.
                    var rdp = FormHarness.Get<BindingSource>(form, "rdpBindingSource");
                    var network = FormHarness.Get<BindingSource>(form, "networkBindingSource");

                    // "alice" matches only the RDP row, so the network view empties while RDP
                    // keeps its one row; PumpUntil keeps handling messages until the view reflects
                    // the new text.
                    filter.Text = "alice";
                    FormHarness.PumpUntil(() => network.Count == 0);
                    Assert.Equal(1, rdp.Count);

                    // The "re:" prefix makes the rest a regular expression; anchored at both ends
                    // it matches bob's source IP exactly and nothing in alice's row.
                    filter.Text = "re:^10\\.0\\.0\\.9$";
                    FormHarness.PumpUntil(() => network.Count == 1 && rdp.Count == 0);

                    // An unclosed bracket cannot be compiled, and the form reports that in the
                    // status label.
                    filter.Text = "re:[";
                    FormHarness.PumpUntil(() => FormHarness.Get<Label>(form, "lblStatus").Text.StartsWith("❌ Invalid regex filter"));
                });
            }
        }

        [Fact]
        public void Statistics_CountsTheTabsAndAClickFiltersByTheEntry()
        {
            using (var folder = new TestFolder())
            {
                WriteTwoLogons(folder);
                FormHarness.Run(form =>
                {
                    FormHarness.RunQuery(form);
                    var tabs = FormHarness.Get<List<TabButton>>(form, "tabButtons");
                    // Tab selection goes through the private SelectTab with the button's Index,
                    // then DoEvents lets the statistics panel fill its lists.
                    FormHarness.Call(form, "SelectTab", tabs.Single(t => t.Text == "Statistics").Index);
                    Application.DoEvents();

                    var panel = FormHarness.Get<UI.StatsPanel>(form, "statsPanel");
                    // lvUsers is private to StatsPanel, so it is read by reflection.
                    var users = (ListView)typeof(UI.StatsPanel).GetField("lvUsers", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(panel);
                    ListViewItem alice = users.Items.Cast<ListViewItem>().Single(i => i.Text == "alice");
                    // Column 1 of the users list holds the count: one for alice after the query.
                    Assert.Equal("1", alice.SubItems[1].Text);

                    var bounds = alice.Bounds;
                    typeof(UI.StatsPanel).GetMethod("OnListMouseClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .Invoke(panel, new object[] { users, new MouseEventArgs(MouseButtons.Left, 1, bounds.X + 2, bounds.Y + 2, 0) });
                    // A click on an entry copies its text into the main filter box.
                    Assert.Equal("alice", FormHarness.Get<TextBox>(form, "txtFilter").Text);
                });
            }
        }

        [Fact]
        public void Export_WritesEachFormatWithItsSha256Sidecar()
        {
            using (var folder = new TestFolder())
            {
                WriteTwoLogons(folder);
                FormHarness.Run(form =>
                {
                    FormHarness.RunQuery(form);
                    var grid = FormHarness.Get<DataGridView>(form, "dgvRDP");
                    // The metadata built for the RDP tab is passed to all four exports, the HTML
                    // report of all tabs included.
                    var metadata = (TableExportMetadata)FormHarness.Call(form, "BuildExportMetadata", "RDP Sessions");
                    string csv = Path.Combine(folder.Root, "rdp.csv");
                    string json = Path.Combine(folder.Root, "rdp.json");
                    string xls = Path.Combine(folder.Root, "rdp.xls");
                    string html = Path.Combine(folder.Root, "all.html");

                    // Each export writes its file and a sidecar beside it named with ".sha256"
                    // appended.
                    FormHarness.Call(form, "ExportGridToCsv", grid, csv, metadata);
                    FormHarness.Call(form, "ExportActiveTabToJson", grid, json, metadata);
                    FormHarness.Call(form, "ExportActiveTabToExcelXml", grid, xls, metadata);
                    FormHarness.Call(form, "ExportTabsToHtml", html, metadata, "Tester");

                    foreach (string file in new[] { csv, json, xls, html })
                    {
                        string hash;
                        using (var sha = SHA256.Create())
                            hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
                        // The sidecar holds the lowercase hex SHA-256 of the file, a space, an
                        // asterisk and the bare file name, the binary-mode line that sha256sum
                        // writes and checks.
                        Assert.Equal(hash + " *" + Path.GetFileName(file), File.ReadAllText(file + ".sha256").Trim());
                        Assert.Contains("alice", File.ReadAllText(file));
                    }

                    // Each DateTime column is followed by its UTC twin, in the CSV as in the report.
                    string header = File.ReadAllLines(csv).First(l => l.StartsWith("User,"));
                    // The header is the first line starting with "User,", so any lines the CSV
                    // writes ahead of it are passed over; Session Start and Disconnect each sit
                    // right before their UTC columns.
                    Assert.Contains("Session Start,Session Start (UTC),Disconnect,Disconnect (UTC)", header);
                    Assert.Contains("<th>Session Start (UTC)</th>", File.ReadAllText(html));
                    // Load throws when the .xls is not well-formed XML, which fails the test.
                    new XmlDocument().Load(xls);
                    Assert.Contains("\"Session Start (UTC)\"", File.ReadAllText(json));
                });
            }
        }

        [Fact]
        public void Evidence_OpensTheRowsFileThroughExplorer()
        {
            using (var folder = new TestFolder())
            {
                DateTime t = DateTime.Now.AddHours(-1);
                // One timestamped connect line an hour old, which the query turns into a RustDesk
                // row whose Evidence File is this path.
                string log = folder.WriteAppDataFile(Path.Combine("RustDesk", "log", "server.log"),
                    t.ToString("yyyy-MM-dd HH:mm:ss") + " Connection from 10.0.0.7 user: carol\n");
                string oldPath = Environment.GetEnvironmentVariable("PATH");
                // Puts the repository's stubs/bin ahead of the rest of PATH so programs the form
                // starts are looked up there first; finally restores the old PATH for later tests.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot(), "stubs", "bin") + Path.PathSeparator + oldPath);
                try
                {
                    FormHarness.Run(form =>
                    {
                        FormHarness.RunQuery(form);
                        var tabs = FormHarness.Get<List<TabButton>>(form, "tabButtons");
                        // The lambda names its parameter t2 because t is already a local of the
                        // enclosing method, and C# does not let the lambda reuse it.
                        TabButton rustDesk = tabs.Single(t2 => t2.Text == "RustDesk");
                        FormHarness.Call(form, "SelectTab", rustDesk.Index);
                        Application.DoEvents();
                        // Making a cell of row 0 current gives the evidence button a selected row
                        // to read its Evidence File from.
                        rustDesk.GridView.CurrentCell = rustDesk.GridView.Rows[0].Cells["User"];
                        Assert.Equal(log, rustDesk.GridView.Rows[0].Cells["Evidence File"].Value);

                        FormHarness.Get<Button>(form, "btnOpenEvidence").PerformClick();
                        Assert.Equal("Opened evidence file location.", FormHarness.Get<Label>(form, "lblStatus").Text);
                    });
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", oldPath);
                }
            }
        }

        [Fact]
        public void EvidencePath_UnsafeOrRelativePathsAreRefused()
        {
            // Called with no form, so IsSafeEvidencePath is static; it accepts an absolute path
            // and refuses a relative one, one holding a double quote, one holding a newline, and
            // the empty string.
            Func<string, bool> isSafe = p => (bool)FormHarness.Call(null, "IsSafeEvidencePath", p);
            Assert.True(isSafe("/var/log/tool/server.log"));
            Assert.False(isSafe("logs/server.log"));
            Assert.False(isSafe("/var/log/a\" /other"));
            Assert.False(isSafe("/var/log/a\nb"));
            Assert.False(isSafe(""));
        }

        [Fact]
        public void DebugPanel_ShowsLoggerOutputButNotVerboseLinesByDefault()
        {
            using (new TestFolder())
            {
                FormHarness.Run(form =>
                {
                    // The debug text is read straight after logging, with no message pumping in
                    // between.
                    AppLogger.Info("probe info line");
                    AppLogger.Verbose("probe verbose line");
                    AppLogger.Warning("probe warning line");
                    string text = FormHarness.Get<RichTextBox>(form, "rtbDebug").Text;
                    Assert.Contains("probe info line", text);
                    // Warnings carry a ⚠ prefix, and verbose lines stay out of the panel at its
                    // default setting.
                    Assert.Contains("⚠ probe warning line", text);
                    Assert.DoesNotContain("probe verbose line", text);
                });
            }
        }

        /// <summary>
        /// Walks up from the test's base directory to the first folder that holds a stubs folder,
        /// and returns null when none does, since GetDirectoryName of a root is null; TrimEnd drops
        /// a trailing separator, without which GetDirectoryName would hand back the same folder.
        /// </summary>
        internal static string RepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }
}
