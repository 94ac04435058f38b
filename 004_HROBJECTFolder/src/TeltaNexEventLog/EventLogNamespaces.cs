// EventLogWriter imports these two namespaces of the program; it uses nothing from them.
namespace TELTANEX.VALRIBEX.CCIRLib
{
}

namespace TELTANEX.VALRIBEX.SimGlobals
{
}
