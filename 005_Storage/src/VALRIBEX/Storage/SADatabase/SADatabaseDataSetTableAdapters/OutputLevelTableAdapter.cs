namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class OutputLevelTableAdapter : SADatabaseTableAdapter
    {
        public OutputLevelTableAdapter()
            : base("OutputLevel")
        {
        }
    }
}
