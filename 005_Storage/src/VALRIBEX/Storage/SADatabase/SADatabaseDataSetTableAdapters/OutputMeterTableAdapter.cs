namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class OutputMeterTableAdapter : SADatabaseTableAdapter
    {
        public OutputMeterTableAdapter()
            : base("OutputMeter")
        {
        }
    }
}
