namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class ObjectsTableAdapter : SADatabaseTableAdapter
    {
        public ObjectsTableAdapter()
            : base("Objects")
        {
        }
    }
}
