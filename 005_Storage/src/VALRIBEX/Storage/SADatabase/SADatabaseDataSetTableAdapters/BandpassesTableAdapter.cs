namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class BandpassesTableAdapter : SADatabaseTableAdapter
    {
        public BandpassesTableAdapter()
            : base("Bandpasses")
        {
        }
    }
}
