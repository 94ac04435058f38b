namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class FiltersTableAdapter : SADatabaseTableAdapter
    {
        public FiltersTableAdapter()
            : base("Filters")
        {
        }
    }
}
