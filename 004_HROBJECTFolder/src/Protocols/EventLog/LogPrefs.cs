namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// The event log's preferences, read from the &lt;LogPrefs&gt; element of Preferences.xml; the defaults
    /// log without diagnostics, cycle the log and send no e-mail.
    /// </summary>
    public class LogPrefs : ILogPrefs
    {
        public LogPrefs()
        {
            GrowthType = eLogGrowthType.Cycled;
            EmailSubject = "System Architect event";
            ServerPort = 25;
        }

        public int DiagnosticsLevel { get; set; }
        public bool Disable { get; set; }
        public eLogGrowthType GrowthType { get; set; }

        public bool SendEmail { get; set; }
        public bool EmailSendTypeError { get; set; }
        public bool EmailSendTypeWarning { get; set; }
        public bool EmailSendTypeInfo { get; set; }
        public bool EmailSendCategoryProtocol { get; set; }
        public bool EmailSendCategoryApplication { get; set; }
        public bool EmailSendCategoryDevice { get; set; }
        public bool EmailSendPriorityHigh { get; set; }
        public bool EmailSendPriorityMedium { get; set; }
        public bool EmailSendPriorityLow { get; set; }
        public string EmailAddress { get; set; }
        public string EmailFrom { get; set; }
        public string EmailSubject { get; set; }
        public string SMTPserver { get; set; }
        public bool UseAdvancedOptions { get; set; }
        public uint ServerPort { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public string DatabaseReaderPassword { get; set; }
        public string DatabaseWriterPassword { get; set; }
    }
}
