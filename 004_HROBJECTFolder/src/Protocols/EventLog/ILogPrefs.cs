namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// The event log's preferences: diagnostics level, growth, the e-mail alerts and the SQL Server logins' passwords.
    /// </summary>
    public interface ILogPrefs
    {
        int DiagnosticsLevel { get; }
        bool Disable { get; }
        eLogGrowthType GrowthType { get; }

        bool SendEmail { get; set; }
        bool EmailSendTypeError { get; }
        bool EmailSendTypeWarning { get; }
        bool EmailSendTypeInfo { get; }
        bool EmailSendCategoryProtocol { get; }
        bool EmailSendCategoryApplication { get; }
        bool EmailSendCategoryDevice { get; }
        bool EmailSendPriorityHigh { get; }
        bool EmailSendPriorityMedium { get; }
        bool EmailSendPriorityLow { get; }
        string EmailAddress { get; }
        string EmailFrom { get; }
        string EmailSubject { get; }
        string SMTPserver { get; }
        bool UseAdvancedOptions { get; }
        uint ServerPort { get; }
        string UserName { get; }
        string Password { get; }

        string DatabaseReaderPassword { get; }
        string DatabaseWriterPassword { get; }
    }
}
