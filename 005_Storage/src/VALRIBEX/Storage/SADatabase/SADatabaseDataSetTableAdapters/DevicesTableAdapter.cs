namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class DevicesTableAdapter : SADatabaseTableAdapter
    {
        public DevicesTableAdapter()
            : base("Devices")
        {
        }
    }
}
