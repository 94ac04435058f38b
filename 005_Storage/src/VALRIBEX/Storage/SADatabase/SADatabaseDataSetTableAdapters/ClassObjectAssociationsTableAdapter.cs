namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class ClassObjectAssociationsTableAdapter : SADatabaseTableAdapter
    {
        public ClassObjectAssociationsTableAdapter()
            : base("ClassObjectAssociations")
        {
        }
    }
}
