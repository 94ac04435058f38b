namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// A model exported with the venue's devices and groups (IImportExport.ExportXml).
    /// </summary>
    public interface IXmlSupport
    {
    }
}
