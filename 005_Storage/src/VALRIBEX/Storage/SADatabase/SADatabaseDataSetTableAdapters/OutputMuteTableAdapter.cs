namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class OutputMuteTableAdapter : SADatabaseTableAdapter
    {
        public OutputMuteTableAdapter()
            : base("OutputMute")
        {
        }
    }
}
