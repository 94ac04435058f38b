using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;
using NUnit.Framework;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.Tests
{
    [TestFixture, NonParallelizable]
    public class EventLogTests
    {
        private string _dir;

        private class Feedback : IApplicationFeedback
        {
            public string Shown;
            public void DisplayCatastrophic(string text, string caption) { Shown = caption + ": " + text; }
            public string GetDeviceName(ushort node) { return "Device " + node; }
        }

        [SetUp]
        public void SetUp()
        {
            _dir = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N"));
            EventLog.FileBaseDBPath = Path.Combine(_dir, "EventLogModel.sdf");
            // the writer's cache of the last identity and marker belongs to one database file
            foreach (string cached in new[] { "LastIdentityResult", "LastArchiveMarker" })
            {
                typeof(EventLogWriter).GetField(cached, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0L);
            }
        }

        [TearDown]
        public void TearDown()
        {
            RenriRa.Stop();
            Directory.Delete(_dir, true);
        }

        private static LogEntry WaitForLastEntry(string name)
        {
            for (int i = 0; i < 100; i++)
            {
                LogEntry last = RenriRa.GetLastEntry();
                if (last != null && last.EventName == name)
                {
                    return last;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        [Test]
        public void LoggedEntriesLandInTheDatabase()
        {
            Assert.IsTrue(RenriRa.Start("System Architect", "1.0", new Feedback()));
            Assert.IsTrue(File.Exists(EventLog.FileBaseDBPath));
            RenriRa.SystemArchitectAddress = 7;
            DateTime when = new DateTime(2024, 5, 6, 7, 8, 9);
            RenriRa.Log(3, logType.Warning, logCategory.Device, logPriority.Medium, when, "Overheat", "Channel 2");

            LogEntry last = WaitForLastEntry("Overheat");
            Assert.IsNotNull(last);
            Assert.AreEqual(3, last.Node);
            Assert.AreEqual(logType.Warning, last.Type);
            Assert.AreEqual(logCategory.Device, last.Category);
            Assert.AreEqual(logPriority.Medium, last.Priority);
            Assert.AreEqual(when, last.DateTime);
            Assert.AreEqual("Channel 2", last.EventDetail);
            Assert.AreEqual(2UL, RenriRa.GetRecordCount());
        }
    }
}
