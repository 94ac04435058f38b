namespace TELTANEX.VALRIBEX.Storage
{
	using TELTANEX.VALRIBEX.Storage.Interfaces;
	using TELTANEX.VALRIBEX.TeltaNexApp;
    using TELTANEX.VALRIBEX.TeltaNexEventLog;
}
