namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class TempLedTableAdapter : SADatabaseTableAdapter
    {
        public TempLedTableAdapter()
            : base("TempLed")
        {
        }
    }
}
