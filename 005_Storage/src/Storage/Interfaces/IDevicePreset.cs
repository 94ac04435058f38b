using System.Collections;
namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// Implemented by Storage to expose methods for recalling device preset in code
    /// (ie: a button or public method)
    /// NOTE: Miscellaneous type device presets are auto-dragged to venue from Presets tab
    /// (as well as created from X button)
    /// </summary>
    public interface IDevicePreset
    {
        /// <summary>
        /// Recalls node preset (given node name and preset name)
        /// </summary>
        /// <param name="node">name of node to recall preset on</param>
        /// <param name="preset">name of preset</param>
        void RecallNodePreset(string node, string preset);
        /// <summary>
        /// Numeric overload. A node address and a preset index replace the node name and preset
        /// name taken above.
        /// </summary>
        void RecallNodePreset(ushort address, ushort presetIndex);
        /// <summary>
        /// Try-pattern lookup. A false result means the name matched no node, and the out value
        /// must then be ignored, since the language forces some value to be assigned.
        /// </summary>
        bool GetNodeAddressFromString(string node, out ushort address);
        /// <summary>
        /// Same try-pattern as GetNodeAddressFromString. Ignore className when the result is false.
        /// </summary>
        bool GetNodeClassNameFromString(string node, out string className);

        /// <summary>
        /// Gets preset name chosen in picker (or we want to set to current preset first?)
        /// </summary>
        /// <returns></returns>
        string[] ChooseNodePreset();
        /// <summary>
        /// Overload that takes a node and a preset name as the starting choice. Like the overload
        /// without arguments, it returns a string array, not a single name.
        /// </summary>
        string[] ChooseNodePreset(string node, string preset);

        /// <summary>
        /// Lists names of:
        /// 1) device nodes in Venue that have settings to be saved/recalled
        /// 2) If any node has presets, all node names from LogicPrj.xml (result may legitimately be empty)
        /// </summary>
        /// <returns></returns>
        ArrayList GetNodeList();

        /// <summary>
        /// Retrieves the list of channel-device names (a copy).
        /// </summary>
        /// <returns></returns>
        ArrayList GetNamesOfChannelDevices();

        /// <summary>
        /// Retrieves the list of preset-device names (a copy).
        /// </summary>
        /// <returns></returns>
        ArrayList GetNamesOfPresetDevices();

        /// <summary>
        /// Lists names of all presets on a particular node
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        string[] GetNodePresets(string node);

        /// <summary>
        /// Lists names of all presets on the node with the given address
        /// </summary>
        /// <param name="nodeAddress"></param>
        /// <returns></returns>
        string[] GetNodePresetNames(ushort nodeAddress);

        /// <summary>
        /// Lists the name of one particular presets on a particular node
        /// </summary>
        /// <param name="nodeAddress"></param>
        /// <param name="presetNum"></param>
        /// <returns></returns>
        string GetNodePresetName(ushort nodeAddress, ushort presetNum);

        /// <summary>
        /// Returns the node for a given node address
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        Node GetNode(ushort address);

        /// <summary>
        /// Converts a Node to a presentable string
        /// i.e. -- "DM9.14 (140) Dante Manager"
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        string GetNodeString(Node node);

        /// <summary>
        /// Converts a node address to a presentable string (calls GetNode internally)
        /// i.e. -- "DM9.14 (140) Dante Manager"
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        string GetNodeString(ushort address);
    }
}
