namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class PositionsTableAdapter : SADatabaseTableAdapter
    {
        public PositionsTableAdapter()
            : base("Positions")
        {
        }
    }
}
