namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class ReadyLedTableAdapter : SADatabaseTableAdapter
    {
        public ReadyLedTableAdapter()
            : base("ReadyLed")
        {
        }
    }
}
