namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class ACTableAdapter : SADatabaseTableAdapter
    {
        public ACTableAdapter()
            : base("AC")
        {
        }
    }
}
