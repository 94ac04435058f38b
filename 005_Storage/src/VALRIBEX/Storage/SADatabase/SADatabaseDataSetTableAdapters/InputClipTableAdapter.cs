namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class InputClipTableAdapter : SADatabaseTableAdapter
    {
        public InputClipTableAdapter()
            : base("InputClip")
        {
        }
    }
}
