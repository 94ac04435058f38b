namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class OutputPeakMeterTableAdapter : SADatabaseTableAdapter
    {
        public OutputPeakMeterTableAdapter()
            : base("OutputPeakMeter")
        {
        }
    }
}
