namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class OutputClipTableAdapter : SADatabaseTableAdapter
    {
        public OutputClipTableAdapter()
            : base("OutputClip")
        {
        }
    }
}
