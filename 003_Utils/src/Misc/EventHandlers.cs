using System;
using System.Reflection;

namespace TELTANEX.VALRIBEX.Utils
{
    public delegate void ReaddressAllowedDelegate(bool isAllowed);
    public delegate void PropertyAttributesProvider(PropertyAttributes propertyAttributes);

    /// <summary>
    /// Event to call when node selection method has changed how to convert the QBandwidth.
    /// </summary>
    /// <param name="sender"></param>
    public delegate void QBandwidthConvertHandler(object sender);

    /// <summary>
    /// Enum provides selected form for user who wished to view the MTBA tool options.
    /// </summary>
    public enum OptionsForms
    {
        ShowGeneralSettingsFirst, /// < Display general settings tab.
        ShowNetworkOptionsFirst, /// < Display network settings tab.
        ShowEventLogFirst /// < Display event log tab.
    }
}
