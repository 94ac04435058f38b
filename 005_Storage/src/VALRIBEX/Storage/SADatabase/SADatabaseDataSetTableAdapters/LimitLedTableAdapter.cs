namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class LimitLedTableAdapter : SADatabaseTableAdapter
    {
        public LimitLedTableAdapter()
            : base("LimitLed")
        {
        }
    }
}
