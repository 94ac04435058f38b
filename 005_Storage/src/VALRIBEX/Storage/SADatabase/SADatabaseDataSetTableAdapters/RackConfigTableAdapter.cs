namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class RackConfigTableAdapter : SADatabaseTableAdapter
    {
        public RackConfigTableAdapter()
            : base("RackConfig")
        {
        }
    }
}
