namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class LookupTableTableAdapter : SADatabaseTableAdapter
    {
        public LookupTableTableAdapter()
            : base("LookupTable")
        {
        }
    }
}
