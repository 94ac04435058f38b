using System;

namespace TELTANEX.VALRIBEX.AccessControl
{
  /// <summary>
  /// Determines if a device can use a function depending upon
  /// the user logged in
  /// </summary>
  public enum GuiFunctionIndexes : int
  {
    /// <summary>
    /// Values count up from 0 and index SAUser's bool array, which is sized by GuiFunctionNames, so
    /// inserting or reordering members shifts the rights stored for every later one.
    /// </summary>
    Open_Venue_File,
    Close_Venue_File,
    Save_Venue_File,
    Print_Venue,
    Change_Online_Offline_State,
    Exit_System_Architect,
    Set_Startup_Control_Panel,
    Export_Custom_Panel,
    Access_Network_Wizard,
    Access_Venue_Recalls,
    Modify_Personal_Preferences_Options,
    Modify_Network_Settings_Options,
    Modify_Event_Logging_Options,
    Access_Grouping_Wizard,
    Add_Nodes_To_Venue,
    Access_System_Architect,
    Area_Panel_Access,
    Rack_Panel_Access,
    Array_Panel_Access,
    AVB_Panels_Access,
    Device_Access,
    Close_Venue_View,

    // Storage's name: the venue view's menu that fills the venue with the devices found online.
    VenueViewContextMenu = Add_Nodes_To_Venue,

    // AccessControlManager asks it before adding or deleting users: the function "Add/Remove Users" that
    // AccessControlInfo.GuiFunctionNames lists after Close Venue View, held per user like the others.
    IsAdmin = Close_Venue_View + 1
  };

  /// <summary>
  /// Denotes a situation in which to show a login dialog
  /// </summary>
  public enum AuthenticationMode
  {
    /// No Authentication is necessary
    NoMode,
    /// Switch the current user from the tool bar GUI
    SwitchUserMode,
    /// Forced authentication on load because venue file was loaded from menu
    FileMenuLoad,
    /// Forced authentication on load because venue file was loaded from command line
    CmdLineLoad,
    /// Reauthentication on load forced by system architect logout
    Logout,
  };

  /// <summary>
  /// These values should only be changed via access control on the
  /// configuration side
  /// </summary>
  public enum acConfigMode : uint
  {
    /// <summary>
    /// The later members count up from here: RemoveMode 1, SingleUserMode 2, FiveUserMode 3,
    /// MultiUserMode 4, and venue is 2.
    /// </summary>
    None = 0,
    RemoveMode,
    SingleUserMode,
    FiveUserMode,
    MultiUserMode,

    // AccessControlManager's names: no access control, and the venue-password mode (one user).
    none = None, venue = SingleUserMode
  };

  /// <summary>
  /// These are the definitions that exist in the AccessControl
  /// mode of the NMP software
  /// </summary>
  [Flags]
  public enum eNmPermissions : uint
  {
    /// No Access
    No_Permssion = 0,
    /// All configuration params
    EditConfig = 0x0001,
    /// Can load node presets
    LoadPreset = 0x0002,
    /// Can store node presets 
    StorePreset = 0x0004,
    /// Can alter IO routing
    EditIORouting = 0x0008,
    /// Can change device index
    EditAddressing = 0x0010,
    /// Can change device description
    EditNodeName = 0x0020,
    /// Rename and resave venue
    SetVenueTable = 0x0040,
    /// Read device's venue table
    GetVenueTable = 0x0080,
    /// Reset the node
    ResetNode = 0x0100,
    /// Update the firmware on a device
    UpdateFirmware = 0x0200,
    /// Store Mothers current design file to scratch pad memory
    UploadDesignFile = 0x0400,
    /// Get Mothers alternate design file
    DownloadDesignFile = 0x0800,
    ///That arn't defined in the Device.H file.
    DisableAllAccess = 0x1000,
    /// <summary>
    /// EnableAllAccess is the twelve bits 0x0001 to 0x0800; DisableAllAccess lies outside it, so
    /// the two can be set together.
    /// </summary>
    EnableAllAccess = 0x0FFF,

    // The device functions Storage names (NodeManager's access-control page, Node, NodeCollectionManager): those the
    // HiQnet bits above cover, and three the program keeps in the role masks it writes to the device.
    Edit = EditConfig, RemoteModification = EditConfig, DevRecall = LoadPreset, DeviceRename = EditNodeName,
    /// <summary>
    /// Aliases share values: Edit and RemoteModification equal EditConfig, and Lock equals
    /// DisableAllAccess. FileIO is two bits at once.
    /// </summary>
    EditVenueRecall = SetVenueTable, FileIO = UploadDesignFile | DownloadDesignFile, Lock = DisableAllAccess,
    /// <summary>
    /// These three lie above 0x1000 and so outside EnableAllAccess; they still fit the uint role
    /// mask.
    /// </summary>
    DevView = 0x2000, Online = 0x4000, ChangePassword = 0x8000
  };


}
