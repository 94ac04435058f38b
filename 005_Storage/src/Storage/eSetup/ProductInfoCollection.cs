namespace TELTANEX.VALRIBEX.Storage.eSetup
{
    using TELTANEX.VALRIBEX.Utils;
    using TELTANEX.VALRIBEX.Storage.Interfaces;
    using TELTANEX.VALRIBEX.Storage.Exceptions;
	using TELTANEX.VALRIBEX.TeltaNexEventLog;
}
