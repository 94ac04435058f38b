using System.Collections.Generic;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Implemented by business objects to query the application's Master Device List
    /// ( See TELTANEX.VALRIBEX.Storage.Data  :NodeCollection for details on usage. )
    /// </summary>
    public interface IQueryDeviceInfo
    {
        /// <summary>
        /// Check on level of compatibility between given class name and class version number.
        /// </summary>
        /// <param name="className">Class name of of venue data to transform.</param>
        /// <param name="currentVersion">Current product type string</param>
        /// <returns>Returns true if of level compatibility is sufficient for processing 3.x device in next gen data strucuters.</returns>
        bool ImplementsVenueData(string className, string currentVersion);

        /// <summary>
        /// Check for v3 venue data
        /// </summary>
        /// <remarks>ImplementsVenueData now returns true from the transformer when it is a v3 venue data.  This method continues
        /// to return false when it is a v3.  This is used by the venue data to know now to handle a v3 object.</remarks>
        /// <param name="className"></param>
        /// <param name="currentVersion"></param>
        /// <returns></returns>
        bool ImplementsVenueDataV3(string className, string currentVersion);
    }
} // end namespace
