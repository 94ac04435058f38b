using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using NUnit.Framework;
using TELTANEX.VALRIBEX.SQLSrvrInstall;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.Tests
{
    /// <summary>
    /// A fresh SQL Server Compact log file (in a temporary folder) for each test.
    /// </summary>
    public abstract class EventLogFixture
    {
        protected string _dir;

        protected void NewLogFile()
        {
            _dir = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N"));
            EventLog.FileBaseDBPath = Path.Combine(_dir, "EventLogModel.sdf");
            // the writer's cache of the last identity and marker belongs to one database file
            foreach (string cached in new[] { "LastIdentityResult", "LastArchiveMarker" })
            {
                typeof(EventLogWriter).GetField(cached, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0L);
            }
        }

        protected void StartLog(ILogPrefs prefs, IApplicationFeedback feedback = null)
        {
            NewLogFile();
            RenriRa.Preferences = prefs;
            Assert.IsTrue(RenriRa.Start("System Architect", "1.0", feedback ?? new Feedback()));
            RenriRa.SystemArchitectAddress = 7;
        }

        protected void StopLog()
        {
            RenriRa.Stop();
            RenriRa.Preferences = new LogPrefs();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The log's entries (archive markers left out), newest first.
        /// </summary>
        internal static DataRowCollection Entries(string file)
        {
            DataSet ds = null;
            new EventLogReader().SqlCompactGetDataSource(file, ref ds);
            return ds.Tables["EventLog"].Rows;
        }

        protected static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return condition();
        }

        protected class Feedback : IApplicationFeedback
        {
            public string Shown;
            public void DisplayCatastrophic(string text, string caption) { Shown = caption; }
            public string GetDeviceName(ushort node) { return "Device " + node; }
            public void SetStatus(string text) { }
        }
    }

    [TestFixture, Apartment(ApartmentState.STA), NonParallelizable]
    public class EventLogTests : EventLogFixture
    {
        [TearDown]
        public void TearDown()
        {
            StopLog();
        }

        [Test]
        public void LoggedEntriesLandInTheDatabase()
        {
            StartLog(new LogPrefs());
            Assert.IsTrue(File.Exists(EventLog.FileBaseDBPath));
            DateTime when = new DateTime(2024, 5, 6, 7, 8, 9);
            RenriRa.Log(3, logType.Warning, logCategory.Device, logPriority.Medium, when, "Overheat", "Channel 2");

            Assert.IsTrue(WaitFor(() => RenriRa.GetLastEntry() != null && RenriRa.GetLastEntry().EventName == "Overheat"));
            LogEntry last = RenriRa.GetLastEntry();
            Assert.AreEqual(3, last.Node);
            Assert.AreEqual(logType.Warning, last.Type);
            Assert.AreEqual(logCategory.Device, last.Category);
            Assert.AreEqual(logPriority.Medium, last.Priority);
            Assert.AreEqual(when, last.DateTime);
            Assert.AreEqual("Channel 2", last.EventDetail);
            // "Log started" came first, stored with the program's own address
            DataRow started = Entries(null)[1];
            Assert.AreEqual("Event Log", started["Name"]);
            Assert.AreEqual(7, Convert.ToInt32(started["Address"]));
            Assert.AreEqual(2UL, RenriRa.GetRecordCount());
        }

        [Test]
        public void LogPrefsAreReadFromPreferencesXml()
        {
            string path = Path.Combine(Application.CommonAppDataPath, "Preferences.xml");
            File.WriteAllText(path, "<Preferences><NetworkPrefs/><LogPrefs><DiagnosticsLevel>5</DiagnosticsLevel>"
                + "<GrowthType>Continuous</GrowthType><EmailSubject>Alert</EmailSubject></LogPrefs></Preferences>");
            try
            {
                StartLog(new LogPrefs());
            }
            finally
            {
                File.Delete(path);
            }
            Assert.AreEqual(5, RenriRa.Preferences.DiagnosticsLevel);
            Assert.AreEqual(eLogGrowthType.Continuous, RenriRa.Preferences.GrowthType);
            Assert.AreEqual("Alert", RenriRa.Preferences.EmailSubject);
        }

        [Test]
        public void ExitStopsTheLog()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Show();
                StartLog(new LogPrefs());
                Assert.IsTrue(WaitFor(() => Entries(null).Count == 1));
                ToolStripMenuItem file = (ToolStripMenuItem)window.MainMenuStrip.Items[0];
                file.DropDownItems[file.DropDownItems.Count - 1].PerformClick();
            }
            RenriRa.Log(0, logType.Info, logCategory.Application, logPriority.Low, DateTime.Now, "After exit", "");
            Thread.Sleep(1500);
            Assert.AreEqual(1, Entries(null).Count);
        }

        [Test]
        public void AnEntryFromAVenueDeviceIsMailedWithTheDevicesName()
        {
            TcpListener smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            string mail = null;
            Thread server = new Thread(delegate()
            {
                // one SMTP session: every command accepted, the message's text kept
                using (TcpClient client = smtp.AcceptTcpClient())
                using (StreamReader r = new StreamReader(client.GetStream()))
                using (StreamWriter w = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    w.WriteLine("220 localhost");
                    StringBuilder data = null;
                    string line;
                    while ((line = r.ReadLine()) != null && !line.StartsWith("QUIT"))
                    {
                        if (data == null && line.StartsWith("DATA"))
                            data = new StringBuilder();
                        else if (data != null && line != ".")
                        {
                            data.AppendLine(line);
                            continue;
                        }
                        else if (data != null)
                            mail = data.ToString();
                        w.WriteLine(line.StartsWith("DATA") ? "354 go on" : "250 OK");
                    }
                    w.WriteLine("221 bye");
                }
            });
            server.Start();
            using (MainWindow window = new MainWindow())
            {
                window.Show();
                Storage.Node amp = (Storage.Node)window.AddDevice("StubAmp", @"\");
                StartLog(new LogPrefs
                {
                    SendEmail = true, EmailSendTypeWarning = true, EmailSendCategoryDevice = true, EmailSendPriorityHigh = true,
                    EmailAddress = "ops@example.org", EmailFrom = "sa", SMTPserver = "127.0.0.1",
                    UseAdvancedOptions = true, ServerPort = (uint)((IPEndPoint)smtp.LocalEndpoint).Port
                }, window);
                RenriRa.Log(amp.Address, logType.Warning, logCategory.Device, logPriority.High, DateTime.Now, "Overheat", "Channel 2");
                Assert.IsTrue(server.Join(10000));
                StringAssert.Contains("Device Name:" + amp.Name + Environment.NewLine, mail);
                StringAssert.Contains("Name:Overheat", mail);
                // a sender name without @ is sent from the machine's host (and domain, where it has one)
                string host = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().HostName;
                StringAssert.IsMatch("From: sa@" + Regex.Escape(host) + @"(\.[\w.-]+)?\r?\n", mail);
            }
            smtp.Stop();
        }

        [Test]
        public void DisabledLogKeepsNothing()
        {
            StartLog(new LogPrefs { Disable = true });
            RenriRa.Log(0, logType.Error, logCategory.Application, logPriority.High, DateTime.Now, "Lost", "");
            Thread.Sleep(1500);
            Assert.AreEqual(0, Entries(null).Count);
        }

        [Test]
        public void TraceHonoursTheDiagnosticsLevel()
        {
            StartLog(new LogPrefs { DiagnosticsLevel = 3 });
            RenriRa.Trace(3, "kept at 3");
            RenriRa.Trace(4, "dropped at 4");
            RenriRa.Trace(1, "Net", "named at 1");
            RenriRa.Preferences = new LogPrefs { DiagnosticsLevel = 12 };   // above 10: level 2, with the stack
            RenriRa.Trace(2, "kept at 2 with stack");
            RenriRa.Trace(3, "dropped at 3");
            RenriRa.Preferences = new LogPrefs();                            // 0: no tracing
            RenriRa.Trace(1, "dropped when off");

            Assert.IsTrue(WaitFor(() => Entries(null).Count >= 4));
            Thread.Sleep(1200);
            List<string> details = Entries(null).Cast<DataRow>().Select(r => (string)r["Details"]).ToList();
            Assert.AreEqual(4, details.Count);   // 3 traces and "Log started"
            Assert.IsTrue(details[0].Contains("(kept at 2 with stack)") && details[0].Contains("RenriRa.Trace"));
            Assert.IsTrue(details[1].Contains("(named at 1)"));
            Assert.IsTrue(details[2].Contains("(kept at 3)") && !details[2].Contains("RenriRa.Trace"));
            Assert.AreEqual("Net", Entries(null)[1]["Name"]);
            StringAssert.Contains("Diagnostics Level(3)", details[3]);
        }

        [Test]
        public void CatastrophicTellsTheMainWindow()
        {
            Feedback feedback = new Feedback();
            NewLogFile();
            RenriRa.Start("System Architect", "1.0", feedback);
            RenriRa.Catastrophic(new InvalidOperationException("boom"));
            Assert.IsTrue(RenriRa.CatastrophicOccured);
            Assert.AreEqual("Catastrophic Error", feedback.Shown);
            RenriRa.CatastrophicOccured = false;
        }

        [Test]
        public void CycledLogArchivesAtItsLimitAndGoesOn()
        {
            NewLogFile();
            Queue<LogEntry> queue = new Queue<LogEntry>();
            EventLogWriter writer = new EventLogWriter(queue);
            writer.Preferences = new LogPrefs { GrowthType = eLogGrowthType.Cycled };
            writer.SystemArchAddress = 7;
            bool? rolledOver = null;
            ArchivedLogFile archived = r => rolledOver = r;
            EventLogWriter.archivedLogFile += archived;
            for (int i = 1; i <= 10000; i++)
            {
                queue.Enqueue(new LogEntry(1, logType.Info, logCategory.Device, logPriority.Low, DateTime.Now, "Entry " + i, ""));
            }
            Thread thread = new Thread(writer.RenriRaEntryWriterThreadProc);
            thread.Start();
            try
            {
                Assert.IsTrue(WaitFor(() => queue.Count == 0));
                lock (queue)
                {
                    queue.Enqueue(new LogEntry(1, logType.Info, logCategory.Device, logPriority.Low, DateTime.Now, "After", ""));
                }
                Assert.IsTrue(WaitFor(() => rolledOver.HasValue && EventLogReader.GetRecordCount() == 1));
            }
            finally
            {
                writer.Stop();
                thread.Join();
                EventLogWriter.archivedLogFile -= archived;
            }
            Assert.IsTrue(rolledOver.Value);
            List<string> archives = EventLog.GetArchiveFiles(_dir);
            Assert.AreEqual(1, archives.Count);
            DataRowCollection full = Entries(archives[0]);
            Assert.AreEqual(10000, full.Count);
            Assert.AreEqual("Entry 10000", full[0]["Name"]);
            Assert.AreEqual("After", Entries(null)[0]["Name"]);
        }

        [Test]
        public void ContinuousLogDoesNotRollOver()
        {
            NewLogFile();
            EventLogWriter writer = new EventLogWriter(new Queue<LogEntry>());
            writer.Preferences = new LogPrefs { GrowthType = eLogGrowthType.Continuous };
            Assert.IsFalse(writer.SetDBInstance(true));
            Assert.AreEqual(0, EventLog.GetArchiveFiles(_dir).Count);
            writer.Preferences = new LogPrefs();
            Assert.IsTrue(writer.SetDBInstance(true));
            Assert.AreEqual(1, EventLog.GetArchiveFiles(_dir).Count);
            Assert.IsTrue(File.Exists(EventLog.FileBaseDBPath));
        }

        [Test]
        public void PurgeKeepsTheNewestArchives()
        {
            NewLogFile();
            EventLogWriter writer = new EventLogWriter(new Queue<LogEntry>());
            foreach (string stamp in new[] { "20240101000000000", "20240102000000000", "20240103000000000" })
            {
                File.WriteAllText(Path.Combine(_dir, "EventLogModel_" + stamp + ".sdf"), "");
            }
            writer.PurgeCompactDatabase(2, _dir);
            CollectionAssert.AreEqual(new[] { "EventLogModel_20240102000000000.sdf", "EventLogModel_20240103000000000.sdf" },
                EventLog.GetArchiveFiles(_dir).Select(Path.GetFileName).ToArray());
            Assert.IsTrue(File.Exists(EventLog.FileBaseDBPath));
        }
    }

    [TestFixture, Apartment(ApartmentState.STA), NonParallelizable]
    public class EventLogViewerTests : EventLogFixture
    {
        private MainWindow _window;
        private TeltaNexEventLogViewer _viewer;
        private UltraGrid _grid;

        [OneTimeSetUp]
        public void OpenViewerFromTheMainWindow()
        {
            _window = new MainWindow();
            _window.Show();
            StartLog(new LogPrefs());
            ((ToolStripMenuItem)_window.MainMenuStrip.Items[1]).DropDownItems[0].PerformClick();
            _viewer = TeltaNexEventLogViewer.Instance;
            _grid = ((Control)_viewer.LogViewCtrl).Controls.OfType<UltraGrid>().Single();
        }

        [OneTimeTearDown]
        public void Close()
        {
            _viewer.LogPresenter.LogView = null;
            _viewer.Hide();
            _window.Close();
            StopLog();
        }

        private string[] Column(string name)
        {
            return Enumerable.Range(0, _grid.DisplayLayout.Rows.Count).Select(i => _grid.DisplayLayout.Rows[i].Cells[name].Text).ToArray();
        }

        /// <summary>
        /// Runs action, which opens a modal form of type T; reads the open form with read, then closes it.
        /// </summary>
        private static TResult FromDialog<T, TResult>(Action action, Func<T, TResult> read) where T : Form
        {
            TResult result = default(TResult);
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault();
                if (form != null && form.Visible)
                {
                    timer.Stop();
                    result = read(form);
                    form.Close();
                }
            };
            timer.Start();
            action();
            return result;
        }

        private void Invoke(string method, EventArgs e)
        {
            typeof(DataGridView).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_grid, new object[] { e });
        }

        [Test, Order(1)]
        public void ViewerListsNewestFirstSortsByPriorityAndShowsDetails()
        {
            Assert.IsTrue(_viewer.Visible);
            Assert.AreEqual("Event Log Viewer", _viewer.Text);
            RenriRa.Log(2, logType.Info, logCategory.Device, logPriority.Low, DateTime.Now, "Low one", "l");
            RenriRa.Log(3, logType.Error, logCategory.Protocol, logPriority.High, DateTime.Now, "High one", "h");
            RenriRa.Log(4, logType.Warning, logCategory.Application, logPriority.Medium, DateTime.Now, "Medium one", "m");

            Assert.IsTrue(WaitFor(() => _grid.DisplayLayout.Rows.Count == 4));
            CollectionAssert.AreEqual(new[] { "Sequence", "DateTime", "Address", "Type", "Category", "Priority", "Name", "Details" },
                _grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.Name).ToArray());
            CollectionAssert.AreEqual(new[] { "Medium one", "High one", "Low one", "Event Log" }, Column("Name"));
            CollectionAssert.AreEqual(new[] { "4", "3", "2", "1" }, Column("Sequence"));
            CollectionAssert.AreEqual(new[] { "4", "3", "2", "7" }, Column("Address"));
            CollectionAssert.AreEqual(new[] { "Warning", "Error", "Info", "Info" }, Column("Type"));
            Assert.AreEqual("4 Entries", _grid.Text);
            Assert.IsTrue(_grid.DisplayLayout.Rows[1].Selected, "the error is highlighted");

            int priority = _grid.Columns["Priority"].Index;
            Invoke("OnColumnHeaderMouseClick", new DataGridViewCellMouseEventArgs(priority, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            CollectionAssert.AreEqual(new[] { "Low", "Low", "Medium", "High" }, Column("Priority"));
            Invoke("OnColumnHeaderMouseClick", new DataGridViewCellMouseEventArgs(priority, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            CollectionAssert.AreEqual(new[] { "High", "Medium", "Low", "Low" }, Column("Priority"));

            string detail = FromDialog<EventLogDetail, string>(
                () => Invoke("OnCellDoubleClick", new DataGridViewCellEventArgs(0, 0)),
                form => form.Controls.OfType<TextBox>().Single().Text);
            StringAssert.Contains("Priority: High", detail);
            StringAssert.Contains("Name: High one", detail);
            StringAssert.Contains("Details: h", detail);
        }

        [Test, Order(2)]
        public void ClearLogEmptiesTheViewAndViewArchiveShowsWhatWasCleared()
        {
            RenriRa.Log(5, logType.Info, logCategory.Device, logPriority.Low, DateTime.Now, "Before clear", "");
            Assert.IsTrue(WaitFor(() => Column("Name").Contains("Before clear")));

            Control view = (Control)_viewer.LogViewCtrl;
            Func<string, ToolStripMenuItem> item = name => (ToolStripMenuItem)view.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
            Assert.AreEqual("Clear Log", item("clearLogToolStripMenuItem").Text);
            item("clearLogToolStripMenuItem").PerformClick();
            Assert.AreEqual(0, _grid.DisplayLayout.Rows.Count);

            RenriRa.Log(6, logType.Info, logCategory.Device, logPriority.Low, DateTime.Now, "After clear", "");
            Assert.IsTrue(WaitFor(() => _grid.DisplayLayout.Rows.Count == 1));
            CollectionAssert.AreEqual(new[] { "After clear" }, Column("Name"));

            Assert.AreEqual("View Archive", item("viewArchiveToolStripMenuItem").Text);
            string[] archived = FromDialog<EventLogArchiveFormII, string[]>(
                () => item("viewArchiveToolStripMenuItem").PerformClick(),
                form => ((DataTable)form.Controls.OfType<DataGridView>().Single().DataSource).Rows.Cast<DataRow>().Select(r => (string)r["Name"]).ToArray());
            Assert.AreEqual("After clear", archived[0]);
            CollectionAssert.Contains(archived, "Before clear");
        }
    }

    [TestFixture]
    public class TextLogAndInstallerTests
    {
        [Test]
        public void LoggerAppendsErrorsToItsTextLog()
        {
            string marker = Guid.NewGuid().ToString("N");
            Logger.append("error " + marker, Logger.ERROR);
            Logger.append("info " + marker, Logger.INFO);   // above the default level ERROR
            string text = File.ReadAllText(Logger.filePath);
            StringAssert.Contains("error " + marker, text);
            StringAssert.DoesNotContain("info " + marker, text);
        }

        [Test]
        public void SqlExpressInstallWithoutSetupProgramReportsFileNotFound()
        {
            Assert.IsFalse(SQLInstaller.IsSqlServerInstalled());
            Assert.AreEqual((int)InstallErrors.ExeProcessFileNotFoundError, SQLInstaller.InstallSQLServer());
        }
    }
}
