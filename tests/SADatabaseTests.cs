using System;
using System.Linq;
using NUnit.Framework;
using Storage.Database;
using Storage.Database.SADatabaseDataSetTableAdapters;

namespace TELTANEX.VALRIBEX.Tests
{
    public class SADatabaseTests
    {
        [TearDown]
        public void ForgetDatabase()
        {
            // Drops the singleton and the DataDirectory, so each test opens the database afresh.
            SADatabase.DestroyInstance();
            AppDomain.CurrentDomain.SetData("DataDirectory", null);
        }

        /// <summary>
        /// The shipped |DataDirectory|\Database\SADatabase.sdf fills the tables with the plug-in's rows; a row an adapter's Update adds,
        /// changes or deletes is so in the file when a new adapter fills a new DataSet (as ArrayLookupTable's updates do).
        /// </summary>
        [Test]
        public void ShippedDatabaseFillsAndUpdateWritesRows()
        {
            SADatabase db = SADatabase.Instance;
            CollectionAssert.Contains(db.DataSet.Devices.Select(device => device.Name).ToList(), "StubSpeaker");
            SADatabaseDataSet read = new SADatabaseDataSet();
            // A separate adapter and DataSet read the file itself, not the singleton's cached
            // rows.
            BandpassesTableAdapter adapter = new BandpassesTableAdapter();
            try
            {
                // RackId 99 marks the test row; the finally block removes it even when an
                // assertion fails.
                db.DataSet.Bandpasses.AddBandpassesRow("LF_MF_HF", 99);
                db.BandpassesAdapter.Update(db.DataSet.Bandpasses);
                adapter.Fill(read.Bandpasses);
                Assert.AreEqual("LF_MF_HF", read.Bandpasses.Single(bandpass => bandpass.RackId == 99).Label);

                read.Bandpasses.Single(bandpass => bandpass.RackId == 99).Label = "LF_HF";
                adapter.Update(read.Bandpasses);
                db.BandpassesAdapter.Fill(db.DataSet.Bandpasses);
                Assert.AreEqual("LF_HF", db.DataSet.Bandpasses.Single(bandpass => bandpass.RackId == 99).Label);
            }
            finally
            {
                // Refills first, so that the delete acts on the rows as the file now holds them,
                // including the label the other adapter changed.
                db.BandpassesAdapter.Fill(db.DataSet.Bandpasses);
                db.DataSet.Bandpasses.Where(bandpass => bandpass.RackId == 99).ToList().ForEach(bandpass => bandpass.Delete());
                db.BandpassesAdapter.Update(db.DataSet.Bandpasses);
            }
            adapter.Fill(read.Bandpasses);
            Assert.IsFalse(read.Bandpasses.Any(bandpass => bandpass.RackId == 99));
        }
    }
}
