namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    public class EventLogDBPathInfo
    {

        /// <summary>
        /// Path to the DB file e.g. "|DataDirectory|..\\EventLogModel.sdf"
        /// </summary>
        private string _fileBaseDBPath = string.Empty;

        /// <summary>
        /// Path to the DB file, e.g. "|DataDirectory|..\\RenriRa.dlp"
        /// </summary>
        public string FileBaseDBPath
        {
            // Getter and setter lock the same instance, so a value set on one thread is seen by
            // readers on other threads.
            get { lock (this) return _fileBaseDBPath; }
            set { lock (this) _fileBaseDBPath = value; }
        }

    }
}
