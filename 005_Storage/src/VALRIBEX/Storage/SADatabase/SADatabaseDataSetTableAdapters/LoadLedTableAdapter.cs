namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class LoadLedTableAdapter : SADatabaseTableAdapter
    {
        public LoadLedTableAdapter()
            : base("LoadLed")
        {
        }
    }
}
