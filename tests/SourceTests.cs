/*
 * Calls each source's reader directly, as the query does, against input the test writes into a
 * TestFolder: channel files built with Evt, tool log files under the app-data folder, and HKCU
 * registry keys. Times come from three class-wide values, so events sit an hour (or twenty hours)
 * back inside a one-day range ending now. The assertions pin how events pair into sessions, which
 * events are dropped, how logged times are read, and how read failures and log lines reach the
 * callback a reader is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using WinLogAudit.Helpers;
using WinLogAudit.Models;
using Xunit;

namespace WinLogAudit.Tests
{
    /// <summary>
    /// Each source read as btnQuery_Click reads it, from channel files, log files and registry
    /// keys the test writes, and the rules the sources rest on.
    /// </summary>
    public class SourceTests
    {
        /// <summary>
        /// Evaluated once when the class is first used, so every test shares the same now; From, a
        /// day back, keeps events written at HourAgo or twenty hours back inside the range.
        /// </summary>
        private static readonly DateTime Now = DateTime.Now;
        private static readonly DateTime From = Now.AddDays(-1);
        private static readonly DateTime HourAgo = Now.AddHours(-1);

        [Fact]
        public void Rdp_SessionTakesItsDisconnectAndLogoffFromSecurity()
        {
            using (var folder = new TestFolder())
            {
                // The logon, the 4779 disconnect twenty minutes later and the 4634 logoff ten
                // minutes after that all carry logon id 0x1a2b, and together they make one
                // session.
                folder.WriteChannel("Security",
                    Evt.Logon(HourAgo, 10, "alice", "10.0.0.5", "0x1a2b"),
                    Evt.Security(4779, HourAgo.AddMinutes(20), "AccountName", "alice", "LogonID", "0x1a2b", "ClientAddress", "10.0.0.5"),
                    Evt.Security(4634, HourAgo.AddMinutes(30), "TargetUserName", "alice", "TargetLogonId", "0x1a2b", "LogonType", "10"));

                RDPSession session = Assert.Single(GetRDPSessions.GetSessions(From, Now));
                Assert.Equal("alice", session.UserName);
                Assert.Equal("10.0.0.5", session.ClientIpAddress);
                // The disconnect is compared within one second rather than exactly.
                Assert.Equal(HourAgo.AddMinutes(20), session.DisconnectTime.Value, TimeSpan.FromSeconds(1));
                Assert.NotNull(session.LogoffTime);
                // The status dgvRDP_CellFormatting styles for a session that ended.
                Assert.Equal("Closed", session.Status);
                // The display form puts the logon type's name before its number, 10 here.
                Assert.Equal("RemoteInteractive (10)", session.DisplayLogonType);
            }
        }

        [Fact]
        public void Rdp_ARecycledSessionIdGoesToTheSessionThatHeldItThen()
        {
            using (var folder = new TestFolder())
            {
                // Twenty hours back is still inside From, a day back, so alice's earlier session
                // is read along with bob's.
                DateTime earlier = Now.AddHours(-20);
                folder.WriteChannel("Security",
                    Evt.Logon(earlier, 10, "alice", "10.0.0.5", "0x1a2b"),
                    Evt.Security(4634, earlier.AddHours(2), "TargetUserName", "alice", "TargetLogonId", "0x1a2b", "LogonType", "10"),
                    Evt.Logon(HourAgo, 10, "bob", "10.0.0.6", "0x3c4d"));
                // Windows gives bob's later logon the session id alice's had.
                string lsm = "Microsoft-Windows-TerminalServices-LocalSessionManager/Operational";
                // Both users' LocalSessionManager events 21 and 24 carry session id 2 and a
                // domain-qualified user.
                Func<int, DateTime, string, string> sessionEvent = (id, time, user) =>
                    Evt.Make(lsm, "Microsoft-Windows-TerminalServices-LocalSessionManager", id, time, null, "User", "CORP\\" + user, "SessionID", "2");
                folder.WriteChannel(lsm,
                    sessionEvent(21, earlier.AddMinutes(1), "alice"), sessionEvent(24, earlier.AddHours(1), "alice"),
                    sessionEvent(21, HourAgo.AddMinutes(1), "bob"), sessionEvent(24, HourAgo.AddMinutes(30), "bob"));

                List<RDPSession> sessions = GetRDPSessions.GetSessions(From, Now);
                // alice's session ends at earlier + 1h from her own event 24, not at bob's HourAgo
                // + 30m, although both carry session id 2: each event goes to the session holding
                // that id at the event's time.
                Assert.Equal(earlier.AddHours(1), sessions.Single(s => s.UserName == "alice").DisconnectTime.Value, TimeSpan.FromSeconds(1));
                Assert.Equal(HourAgo.AddMinutes(30), sessions.Single(s => s.UserName == "bob").DisconnectTime.Value, TimeSpan.FromSeconds(1));
            }
        }

        [Fact]
        public void Network_KeepsRealUsersAndSkipsTechnicalAccountsAndLoopback()
        {
            using (var folder = new TestFolder())
            {
                folder.WriteChannel("Security",
                    Evt.Logon(HourAgo, 3, "bob", "10.0.0.9", "0x3c4d"),
                    Evt.Logon(HourAgo, 3, "SRV01$", "10.0.0.10", "0x3c4e"),
                    Evt.Logon(HourAgo, 3, "ANONYMOUS LOGON", "10.0.0.11", "0x3c4f"),
                    Evt.Logon(HourAgo, 3, "frank", "127.0.0.1", "0x3c50"),
                    Evt.Logon(HourAgo, 10, "alice", "10.0.0.5", "0x1a2b"));

                NetworkLogon logon = Assert.Single(GetNetworkLogons.GetLogons(From, Now));
                Assert.Equal("bob", logon.UserName);
                Assert.Equal("Network (3)", logon.DisplayLogonType);
            }
        }

        [Fact]
        public void Shares_ReadsShareAccessEvents()
        {
            using (var folder = new TestFolder())
            {
                // A 5140 share access with subject, share and client fields; the user comes from
                // SubjectUserName and the share name is kept as written.
                folder.WriteChannel("Security",
                    Evt.Security(5140, HourAgo, "SubjectUserSid", "S-1-5-21-1-2-3-1005", "SubjectUserName", "gina",
                        "SubjectDomainName", "CORP", "ShareName", "\\\\*\\Data", "ShareLocalPath", "D:\\Data",
                        "IpAddress", "10.4.4.4", "IpPort", "50400", "AccessMask", "0x1"));

                NetworkShareAccess access = Assert.Single(GetNetworkShareAccess.GetAccessEvents(From, Now));
                Assert.Equal("gina", access.UserName);
                Assert.Equal("\\\\*\\Data", access.ShareName);
                Assert.Equal("Share accessed (5140)", access.DisplayEventKind);
            }
        }

        [Fact]
        public void Local_ReadsInteractiveLogonsWithTheirFailedAttempts()
        {
            using (var folder = new TestFolder())
            {
                // hank's 4625 failure, two minutes before his type-2 logon with the same user and
                // logon type, is counted as one failed attempt; bob's type-3 logon is not local
                // and gives no row.
                folder.WriteChannel("Security",
                    Evt.Logon(HourAgo, 2, "hank", "-", "0x5e6f"),
                    Evt.Security(4625, HourAgo.AddMinutes(-2), "TargetUserName", "hank", "TargetDomainName", "CORP", "LogonType", "2"),
                    Evt.Logon(HourAgo, 3, "bob", "10.0.0.9", "0x3c4d"));

                LocalLogon logon = Assert.Single(GetLocalLogons.GetLogons(From, Now));
                Assert.Equal("hank", logon.UserName);
                Assert.Equal("Interactive (2)", logon.DisplayLogonType);
                Assert.Equal(1, logon.FailedLogonCount);
            }
        }

        [Fact]
        public void PsExec_GroupsServicePipeAccessIntoOneSessionAndKeepsTheServiceStart()
        {
            using (var folder = new TestFolder())
            {
                string[] pipe(string name, int minute) => new[] { "SubjectUserSid", "S-1-5-21-1-2-3-1006", "SubjectUserName", "eve",
                    "SubjectDomainName", "CORP", "SubjectLogonId", "0x99", "ShareName", "\\\\*\\IPC$",
                    "RelativeTargetName", name, "IpAddress", "10.3.3.3", "IpPort", "50500" };
                // The stdin pipe at HourAgo and the stdout pipe three minutes later share the
                // PSEXESVC-WS01-4242 prefix and form one three-minute session; the srvsvc access
                // adds no session.
                folder.WriteChannel("Security",
                    Evt.Security(5145, HourAgo, pipe("PSEXESVC-WS01-4242-stdin", 0)),
                    Evt.Security(5145, HourAgo.AddMinutes(3), pipe("PSEXESVC-WS01-4242-stdout", 3)),
                    Evt.Security(5145, HourAgo, "SubjectUserName", "eve", "ShareName", "\\\\*\\IPC$", "RelativeTargetName", "srvsvc", "IpAddress", "10.3.3.3"),
                    // The service control manager starts PSEXESVC.exe as SYSTEM, with no target user.
                    Evt.Security(4688, HourAgo.AddMinutes(1), "SubjectUserSid", "S-1-5-18", "SubjectUserName", "SRV01$",
                        "SubjectDomainName", "CORP", "SubjectLogonId", "0x3e7", "NewProcessName", "C:\\Windows\\PSEXESVC.exe",
                        "TargetUserSid", "S-1-0-0", "TargetUserName", "-", "TargetDomainName", "-", "TargetLogonId", "0x0"));

                List<RemoteAccessSession> sessions = GetPsExecSessions.GetSessions(From, Now, null);
                // Two results: the pipe session and the service start.
                Assert.Equal(2, sessions.Count);
                RemoteAccessSession service = sessions.Single(s => s.Details == "4688 C:\\Windows\\PSEXESVC.exe");
                // With the target fields all "-", the user is the subject's domain and name joined
                // by a backslash.
                Assert.Equal("CORP\\SRV01$", service.UserName);
                Assert.Equal(HourAgo.AddMinutes(1), service.StartTime.Value, TimeSpan.FromSeconds(1));

                RemoteAccessSession session = sessions.Single(s => s != service);
                // WS01 is the part of the pipe name between PSEXESVC- and the next dash.
                Assert.Equal("WS01", session.RemoteHostName);
                Assert.Equal("10.3.3.3", session.RemoteIpAddress);
                Assert.Contains("eve", session.UserName);
                Assert.Equal(TimeSpan.FromMinutes(3), session.Duration);
            }
        }

        [Fact]
        public void ToolLog_ConnectAndDisconnectLinesMakeOneSession()
        {
            using (var folder = new TestFolder())
            {
                // Three timestamped lines and one without a timestamp; the last gives nothing,
                // leaving the two connects as sessions.
                string log = folder.WriteAppDataFile(Path.Combine("RustDesk", "log", "server.log"),
                    HourAgo.ToString("yyyy-MM-dd HH:mm:ss") + " Connection from 10.0.0.7 user: carol\n" +
                    HourAgo.AddMinutes(10).ToString("yyyy-MM-dd HH:mm:ss") + " Connection from 10.0.0.8 user: dan\n" +
                    HourAgo.AddMinutes(15).ToString("yyyy-MM-dd HH:mm:ss") + " Peer 10.0.0.7 disconnected\n" +
                    "no timestamp on this connect line\n");

                List<RemoteAccessSession> sessions = GetRustDeskSessions.GetSessions(From, Now, null);
                Assert.Equal(2, sessions.Count);
                RemoteAccessSession carol = sessions.Single(s => s.UserName == "carol");
                Assert.Equal(TimeSpan.FromMinutes(15), carol.Duration);
                // Each session keeps the path of the log file it was read from.
                Assert.Equal(log, carol.EvidenceFilePath);
                Assert.Null(sessions.Single(s => s.UserName == "dan").EndTime);

                // A range ending before the disconnect still pairs it: trimming comes after pairing.
                Assert.Equal(TimeSpan.FromMinutes(15), GetRustDeskSessions.GetSessions(From, HourAgo.AddMinutes(12), null).Single(s => s.UserName == "carol").Duration);
            }
        }

        [Fact]
        public void Splashtop_ConnectInsideTheRangeKeepsADisconnectLoggedAfterIt()
        {
            using (var folder = new TestFolder())
            {
                // A connect at HourAgo and a disconnect for the same address thirty minutes later.
                folder.WriteAppDataFile(Path.Combine("Splashtop", "session.log"),
                    HourAgo.ToString("yyyy-MM-dd HH:mm:ss") + " Client connected from 10.3.3.3 user: bob\n" +
                    HourAgo.AddMinutes(30).ToString("yyyy-MM-dd HH:mm:ss") + " Client disconnected 10.3.3.3\n");

                // The range ends at HourAgo + 10m, before the disconnect; the session is kept
                // because it starts inside the range, and it still ends at the disconnect, giving
                // 30 minutes.
                RemoteAccessSession session = Assert.Single(GetSplashtopSessions.GetSessions(From, HourAgo.AddMinutes(10), null));
                Assert.Equal("bob", session.UserName);
                Assert.Equal(TimeSpan.FromMinutes(30), session.Duration);
            }
        }

        [Fact]
        public void MeshAgentLog_AColonInTheMessageAndAnEndAfterTheRangeKeepTheSession()
        {
            using (var folder = new TestFolder())
            {
                // The disconnect line has an "INFO:" prefix with a colon of its own and still ends
                // alice's session, which lies twenty minutes past the range's end.
                folder.WriteAppDataFile(Path.Combine("MeshCentral", "agent.log"),
                    HourAgo.ToString("yyyy-MM-dd HH:mm:ss") + " Desktop session started for user: alice 10.2.2.2\n" +
                    HourAgo.AddMinutes(30).ToString("yyyy-MM-dd HH:mm:ss") + " INFO: user alice disconnected 10.2.2.2\n");

                RemoteAccessSession session = Assert.Single(GetMeshCentralSessions.GetSessions(From, HourAgo.AddMinutes(10), null));
                Assert.Equal("alice", session.UserName);
                Assert.Equal(TimeSpan.FromMinutes(30), session.Duration);
            }
        }

        [Fact]
        public void ChromeRdp_ALogTimeMarkedZIsReadAsUtc()
        {
            // test.runsettings gives the test host a zone other than UTC.
            using (var folder = new TestFolder())
            {
                // The time is written in UTC with a Z and milliseconds; read as local, it would be
                // off by the host's offset from UTC.
                folder.WriteAppDataFile(Path.Combine("Google", "Chrome Remote Desktop", "host.log"),
                    HourAgo.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") + " client connected 10.4.4.4\n");

                RemoteAccessSession session = Assert.Single(GetChromeRemoteDesktopSessions.GetSessions(From, Now, null));
                // Read back, the start equals HourAgo in local time.
                Assert.Equal(HourAgo, session.StartTime.Value, TimeSpan.FromSeconds(1));
            }
        }

        [Fact]
        public void OpenSsh_ReadsSshdMessagesFromTheOperationalChannelWithOneRowPerConnection()
        {
            using (var folder = new TestFolder())
            {
                // Each OpenSSH event carries the process name and the sshd payload as data pairs.
                string[] sshd(string payload) => new[] { "process", "sshd", "payload", payload };
                folder.WriteChannel("OpenSSH/Operational",
                    Evt.Make("OpenSSH/Operational", "OpenSSH", 4, HourAgo, null, sshd("Accepted password for dave from 10.2.2.2 port 50022 ssh2")),
                    Evt.Make("OpenSSH/Operational", "OpenSSH", 4, HourAgo.AddMinutes(1), null, sshd("Failed password for invalid user root from 10.9.9.9 port 40000 ssh2")),
                    Evt.Make("OpenSSH/Operational", "OpenSSH", 4, HourAgo.AddMinutes(5), null, sshd("Received disconnect from 10.2.2.2 port 50022:11: disconnected by user")),
                    // sshd's second line for the same connection; it makes no row of its own.
                    Evt.Make("OpenSSH/Operational", "OpenSSH", 4, HourAgo.AddMinutes(5), null, sshd("Disconnected from user dave 10.2.2.2 port 50022")));

                List<RemoteAccessSession> sessions = GetOpenSSHSessions.Get(From, Now, null);
                // One row for dave's connection and one for the failed attempt; the second
                // disconnect line adds none.
                Assert.Equal(2, sessions.Count);
                RemoteAccessSession dave = sessions.Single(s => s.UserName == "dave");
                // Port and authentication method come from the Accepted line, the five-minute
                // duration from the Received disconnect on the same address and port.
                Assert.Equal("50022", dave.RemotePort);
                Assert.Equal("password", dave.AuthenticationType);
                Assert.Equal(TimeSpan.FromMinutes(5), dave.Duration);
                RemoteAccessSession failed = sessions.Single(s => s.IsFailedAttempt);
                Assert.Equal("Failed", failed.Status);
                Assert.Equal("10.9.9.9", failed.RemoteIpAddress);
            }
        }

        [Fact]
        public void ApplicationLog_GivesAnyDeskAndTeamViewerTheirSessions()
        {
            using (var folder = new TestFolder())
            {
                // Provider names tell the tools apart; OtherApp's event is taken by neither
                // reader.
                folder.WriteChannel("Application",
                    Evt.Make("Application", "AnyDesk", 100, HourAgo, "Incoming session from ID 123456789 (10.5.5.5) accepted"),
                    Evt.Make("Application", "AnyDesk", 101, HourAgo.AddMinutes(10), "Session ID 123456789 (10.5.5.5) closed"),
                    Evt.Make("Application", "TeamViewer", 1, HourAgo, "Incoming connection from ID 987654321 (10.6.6.6) connected"),
                    Evt.Make("Application", "TeamViewer", 2, HourAgo.AddMinutes(20), "Session with ID 987654321 (10.6.6.6) disconnected"),
                    Evt.Make("Application", "OtherApp", 1, HourAgo, "connected from 10.7.7.7"));

                // AnyDesk's 100 and 101 events share ID 123456789, so they make one session of 10
                // minutes.
                RemoteAccessSession anyDesk = Assert.Single(GetAnyDeskSessions.GetSessions(From, Now, null));
                Assert.Equal("123456789", anyDesk.RemoteId);
                Assert.Equal(TimeSpan.FromMinutes(10), anyDesk.Duration);

                // Registry rows are filtered out so only the session from the channel is counted;
                // TeamViewer's events 1 and 2 give 20 minutes.
                RemoteAccessSession teamViewer = Assert.Single(GetTeamViewerSessions.GetSessions(From, Now, null).Where(s => s.LogSource != "Registry"));
                Assert.Equal("987654321", teamViewer.RemoteId);
                Assert.Equal("10.6.6.6", teamViewer.RemoteIpAddress);
                Assert.Equal(TimeSpan.FromMinutes(20), teamViewer.Duration);
            }
        }

        [Fact]
        public void TeamViewer_ReadsEachConnectionListLineAsOneSession()
        {
            using (var folder = new TestFolder())
            {
                // The connection list writes times as day-month-year.
                string start = HourAgo.ToString("dd-MM-yyyy HH:mm:ss");
                string end = HourAgo.AddMinutes(30).ToString("dd-MM-yyyy HH:mm:ss");
                // One tab-separated line: partner ID, partner host, start, end, local user,
                // connection type and a GUID.
                string list = folder.WriteAppDataFile(Path.Combine("TeamViewer", "Connections_incoming.txt"),
                    "123456789\tPARTNER-PC\t" + start + "\t" + end + "\tivan\tRemoteControl\t{6f1c2d3e-0000-4000-8000-000000000001}\n");

                RemoteAccessSession session = Assert.Single(GetTeamViewerSessions.GetSessions(From, Now, null).Where(s => s.LogSource != "Registry"));
                Assert.Equal("123456789", session.RemoteId);
                Assert.Equal("PARTNER-PC", session.RemoteHostName);
                Assert.Equal("ivan", session.LocalUserName);
                // In this input the direction appears only in the file name,
                // Connections_incoming.txt.
                Assert.Equal("Incoming", session.Direction);
                Assert.Equal(TimeSpan.FromMinutes(30), session.Duration);
                Assert.Equal(list, session.EvidenceFilePath);
            }
        }

        [Fact]
        public void Registry_ToolKeyValuesShowUpAsEvidence()
        {
            // The test runner starts Mono with a HOME of its own (test.runsettings), so HKCU is
            // that folder's registry.
            using (new TestFolder())
            {
                // Creates Software\RustDesk under HKCU with a single value; this test writes no
                // RustDesk log, so the value is the reader's only input.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\RustDesk"))
                    key.SetValue("LastRemoteId", "555666777");
                try
                {
                    RemoteAccessSession evidence = Assert.Single(GetRustDeskSessions.GetSessions(From, Now, null));
                    // A registry value alone gives one row marked EvidenceOnly, with the value's
                    // name and data in Details.
                    Assert.Equal("EvidenceOnly", evidence.Status);
                    Assert.Equal("Registry", evidence.LogSource);
                    Assert.Equal("LastRemoteId: 555666777", evidence.Details);
                }
                finally
                {
                    // The key is removed even when an assertion fails, so other RustDesk tests
                    // never see this extra row.
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\RustDesk");
                }
            }
        }

        [Fact]
        public void Warnings_ReadFailuresAreKeptAndOnlyAccessDeniedIsAPermissionWarning()
        {
            using (var folder = new TestFolder())
            {
                // A channel file that even root may not read: a write-only kernel setting.
                string channel = Path.Combine(folder.Root, "events", "Security.xml");
                // ln -s makes Security.xml a symlink to the kernel setting; File.Exists follows
                // the link and finds the target, so the file is there but cannot be read.
                using (var ln = System.Diagnostics.Process.Start("ln", "-s /proc/sys/vm/drop_caches " + channel))
                    ln.WaitForExit();
                Assert.True(File.Exists(channel));
                var warnings = new List<string>();
                // Both readers get warnings.Add as their callback, so every message they report
                // lands in the list.
                GetNetworkLogons.GetLogons(From, Now, warnings.Add);
                // No OpenSSH/Operational channel is written in this test, so that read fails too.
                GetOpenSSHSessions.Get(From, Now, warnings.Add);

                Func<string, bool> isPermission = w => (bool)FormHarness.Call(null, "IsPermissionWarning", w);
                Func<string, bool> isWarning = w => (bool)FormHarness.Call(null, "IsReadWarning", w);
                // A read refused for access is both a permission warning and a read warning; the
                // OpenSSH failure is a read warning only.
                Assert.Contains(warnings, w => w.StartsWith("Access denied to channel 'Security'") && isPermission(w) && isWarning(w));
                Assert.Contains(warnings, w => w.Contains("OpenSSH/Operational") && !isPermission(w) && isWarning(w));
                // A "[Tool] ..." message about a failed registry read counts as a read warning; a
                // message about a locked file is not a permission warning.
                Assert.True(isWarning("[Splashtop] Erro ao ler Registry: boom"));
                Assert.False(isPermission("[AnyDesk] Error reading log files: C:\\Users\\Administrator\\ad.trace is locked"));

                // Log lines the sources send through the same callback are not warnings.
                var logLines = new List<string>();
                // With the link gone, Security is rewritten with a real RDP logon and both
                // TerminalServices channels are written empty, so the RDP read meets no read
                // failure.
                File.Delete(channel);
                folder.WriteChannel("Security", Evt.Logon(HourAgo, 10, "alice", "10.0.0.5", "0x1a2b"));
                folder.WriteChannel("Microsoft-Windows-TerminalServices-LocalSessionManager/Operational");
                folder.WriteChannel("Microsoft-Windows-TerminalServices-RemoteConnectionManager/Operational");
                // Called after the channels are rewritten and before they are read again.
                EventLogReaderHelper.ClearSnapshots();
                GetRDPSessions.GetSessions(From, Now, logLines.Add);
                // With no type-3 logon written, the RDP reader reports that as a log line, and
                // none of its lines counts as a warning.
                Assert.Contains(logLines, w => w.StartsWith("[RDP] No type-3 network logons found"));
                Assert.DoesNotContain(logLines, w => isWarning(w));
            }
        }
    }
}
