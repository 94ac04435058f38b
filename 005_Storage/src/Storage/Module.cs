namespace TELTANEX.VALRIBEX.Storage
{
	using TELTANEX.VALRIBEX.Storage.Interfaces;
	using TELTANEX.VALRIBEX.Storage.Attributes;
	using TELTANEX.VALRIBEX.TeltaNexApp;
	using TELTANEX.VALRIBEX.TeltaNexLib;
	using Status = TELTANEX.VALRIBEX.Storage.Attributes.NoOpStatus;
    using TELTANEX.VALRIBEX.TeltaNexEventLog;
}
