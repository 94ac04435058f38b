namespace TELTANEX.VALRIBEX.Storage
{
	using TELTANEX.VALRIBEX.Utils;
	using nsoftware.IPWorks;
}
