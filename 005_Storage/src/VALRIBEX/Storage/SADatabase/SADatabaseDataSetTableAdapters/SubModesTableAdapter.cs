namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class SubModesTableAdapter : SADatabaseTableAdapter
    {
        public SubModesTableAdapter()
            : base("SubModes")
        {
        }
    }
}
