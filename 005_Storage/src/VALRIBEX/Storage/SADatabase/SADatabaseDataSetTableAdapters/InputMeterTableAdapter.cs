namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    public class InputMeterTableAdapter : SADatabaseTableAdapter
    {
        public InputMeterTableAdapter()
            : base("InputMeter")
        {
        }
    }
}
