namespace TELTANEX.VALRIBEX.Storage.eSetup
{
    using TELTANEX.VALRIBEX.Storage.Exceptions;
    using TELTANEX.VALRIBEX.TeltaNexEventLog;
}
