namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class RacksTableAdapter : SADatabaseTableAdapter
    {
        public RacksTableAdapter()
            : base("Racks")
        {
        }
    }
}
