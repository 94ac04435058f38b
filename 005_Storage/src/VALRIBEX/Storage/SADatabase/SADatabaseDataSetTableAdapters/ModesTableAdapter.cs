namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class ModesTableAdapter : SADatabaseTableAdapter
    {
        public ModesTableAdapter()
            : base("Modes")
        {
        }
    }
}
