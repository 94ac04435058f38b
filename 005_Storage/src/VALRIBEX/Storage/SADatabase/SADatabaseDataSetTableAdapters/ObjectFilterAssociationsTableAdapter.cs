namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class ObjectFilterAssociationsTableAdapter : SADatabaseTableAdapter
    {
        public ObjectFilterAssociationsTableAdapter()
            : base("ObjectFilterAssociations")
        {
        }
    }
}
