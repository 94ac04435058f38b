namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// This interface is implemented by StorageProject to expose it's custom panel serializer
    /// functionality to other assemblies, such as CCP, that need to query Storage's for custom
    /// panel information at design time (such as populate a control's drop down list with a list
    /// of active custom panelwindows within a storage project).
    /// </summary>
    public interface IProvideCCPData
    {
        /// <summary>
        /// Get the form id of a panel given its name
        /// </summary>
        /// <param name="panelName"></param>
        FormId PanelIdFromName(string panelName);

        /// <summary>
        /// Get the customer panel name of a custom panel given its id
        /// </summary>
        /// <param name="panelId"></param>
        string PanelNameFromId(FormId panelId);

        /// <summary>
        /// Get the names of all custom panel names that are in the panel serializer list
        /// </summary>
        string[] GetCustomPanelNames();
    }
}
