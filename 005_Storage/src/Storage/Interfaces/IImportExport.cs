/*
 * Describes venue file import and export, both as parameterless calls and as XML calls given a
 * file name.
 */
using System.Collections.Generic;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// Imports and exports venue files
    /// </summary>
    public interface IImportExport
    {
        string CurrentVenueFileName { get; }
        void ExportVenueFile();
        void ImportVenueFile();
        /// <summary>
        /// The three lists let a caller export only the chosen devices, collections and models.
        /// </summary>
        bool ExportXml(string venueFileName, List<IVenueDevice> devicesToExport, List<NodeCollection> collectionsToExport, List<IXmlSupport> modelsToExport);
        bool ImportXml(string venueFileName);
    }
}
