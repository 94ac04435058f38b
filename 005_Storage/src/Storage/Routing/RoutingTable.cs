namespace TELTANEX.VALRIBEX.Storage
{
	using TELTANEX.VALRIBEX.TeltaNexLib;
	using TELTANEX.VALRIBEX.Utils;
	using TELTANEX.VALRIBEX.Storage.Attributes;
	using nsoftware.IPWorks;
}
