using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WinLogAudit.Helpers;
using Xunit;

// The event-log folder, the user folders and the form are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinLogAudit.Tests
{
    /// <summary>
    /// A folder of its own for one test: event-log channels (EVENTLOG_DIR) and the user's
    /// application data (XDG_CONFIG_HOME), both restored on Dispose.
    /// </summary>
    internal sealed class TestFolder : IDisposable
    {
        private readonly string _oldEventLogDir = Environment.GetEnvironmentVariable("EVENTLOG_DIR");
        private readonly string _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public TestFolder()
        {
            Root = Path.Combine(Path.GetTempPath(), "wla-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "events"));
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("EVENTLOG_DIR", Path.Combine(Root, "events"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            EventLogReaderHelper.ClearSnapshots();
        }

        public string Root { get; }

        /// <summary>%AppData% of the test (Mono maps ApplicationData to XDG_CONFIG_HOME).</summary>
        public string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>Writes channel NAME as the stand-in reads it, '/' written '%4'.</summary>
        public void WriteChannel(string channel, params string[] events)
        {
            string path = Path.Combine(Root, "events", channel.Replace("/", "%4") + ".xml");
            File.WriteAllText(path, "<Events>" + string.Concat(events) + "</Events>", Encoding.UTF8);
        }

        /// <summary>Writes a file under %AppData% and returns its full path.</summary>
        public string WriteAppDataFile(string relativePath, string text)
        {
            string path = Path.Combine(AppData, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, Encoding.UTF8);
            return path;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("EVENTLOG_DIR", _oldEventLogDir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
            EventLogReaderHelper.ClearSnapshots();
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>Builds events in the form `wevtutil qe /f:RenderedXml` prints them.</summary>
    internal static class Evt
    {
        private static long _recordId = 1000;

        public static string Make(string channel, string provider, int id, DateTime local, string message, params string[] data)
        {
            var sb = new StringBuilder();
            sb.Append("<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System>");
            sb.Append("<Provider Name='" + SecurityElement.Escape(provider) + "'/>");
            sb.Append("<EventID>" + id + "</EventID>");
            sb.Append("<TimeCreated SystemTime='" + local.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture) + "'/>");
            sb.Append("<EventRecordID>" + Interlocked.Increment(ref _recordId) + "</EventRecordID>");
            sb.Append("<Channel>" + SecurityElement.Escape(channel) + "</Channel><Computer>SRV01</Computer></System><EventData>");
            for (int i = 0; i + 1 < data.Length; i += 2)
                sb.Append("<Data Name='" + data[i] + "'>" + SecurityElement.Escape(data[i + 1]) + "</Data>");
            sb.Append("</EventData>");
            if (message != null)
                sb.Append("<RenderingInfo Culture='en-US'><Message>" + SecurityElement.Escape(message) + "</Message></RenderingInfo>");
            sb.Append("</Event>");
            return sb.ToString();
        }

        public static string Security(int id, DateTime local, params string[] data)
        {
            return Make("Security", "Microsoft-Windows-Security-Auditing", id, local, "Security event " + id, data);
        }

        public static string Logon(DateTime local, int logonType, string user, string ip, string logonId)
        {
            return Security(4624, local, "TargetUserSid", "S-1-5-21-1-2-3-1001", "TargetUserName", user,
                "TargetDomainName", "CORP", "TargetLogonId", logonId, "LogonType", logonType.ToString(),
                "LogonProcessName", "User32", "AuthenticationPackageName", "Negotiate",
                "WorkstationName", "CLIENT7", "IpAddress", ip, "IpPort", "50123", "ProcessName", "C:\\Windows\\System32\\svchost.exe");
        }
    }

    /// <summary>
    /// Runs a test against a shown FrmMain on a thread of its own, as the program runs it, and
    /// reaches the form's private members by name.
    /// </summary>
    internal static class FormHarness
    {
        // Mono's WinForms marshals every BeginInvoke and await through controls of the first
        // thread that made one, so all form tests share one UI thread, as the program has one.
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public static void Run(Action<FrmMain> test)
        {
            Exception failure = null;
            var done = new ManualResetEventSlim();
            UiWork.Add(() =>
            {
                try
                {
                    using (var form = new FrmMain())
                    {
                        // As Application.Run does, so the query's awaits resume on this thread.
                        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                        form.Show();
                        Application.DoEvents();
                        try { test(form); }
                        finally { form.Close(); }
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                finally
                {
                    done.Set();
                }
            });
            Assert.True(done.Wait(TimeSpan.FromMinutes(3)), "the form test did not finish");
            if (failure != null)
                throw new Exception("Form test failed: " + failure.Message, failure);
        }

        public static T Get<T>(FrmMain form, string name)
        {
            return (T)typeof(FrmMain).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        public static object Call(FrmMain form, string name, params object[] args)
        {
            return typeof(FrmMain).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).Invoke(form, args);
        }

        /// <summary>Pumps the form's messages until the condition holds or 60 s pass.</summary>
        public static void PumpUntil(Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the form");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>Clicks Query and waits until the query has finished.</summary>
        public static void RunQuery(FrmMain form)
        {
            Get<Button>(form, "btnQuery").PerformClick();
            PumpUntil(() => !Get<bool>(form, "_isQueryRunning"));
            // Lets the last bindings and repaints run.
            for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(5); }
        }

        public static System.Data.DataTable Table(FrmMain form, string tabText)
        {
            var tabs = Get<List<TabButton>>(form, "tabButtons");
            var tab = tabs.Find(t => t.Text == tabText);
            return (System.Data.DataTable)((BindingSource)tab.GridView.DataSource).DataSource;
        }
    }
}
