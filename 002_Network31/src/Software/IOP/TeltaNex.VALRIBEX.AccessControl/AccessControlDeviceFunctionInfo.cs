namespace TELTANEX.VALRIBEX.AccessControl
{
  /// <summary>
  /// One device function (a permission bit) and, for each of the four device roles, whether the role's
  /// permission mask (NodeManager DevFuncPermsA..D) has it.
  /// </summary>
  public class AccessControlDeviceFunctionInfo
  {
    public eNmPermissions tag;
    public bool isAccessRole1;
    public bool isAccessRole2;
    public bool isAccessRole3;
    public bool isAccessRole4;

    /// <summary>
    /// A role's flag is set when its mask shares any bit with tag, so for a tag of several bits one
    /// shared bit is enough.
    /// </summary>
    public AccessControlDeviceFunctionInfo(eNmPermissions tag, uint permsA, uint permsB, uint permsC, uint permsD)
    {
      this.tag = tag;
      isAccessRole1 = (permsA & (uint)tag) != 0;
      isAccessRole2 = (permsB & (uint)tag) != 0;
      isAccessRole3 = (permsC & (uint)tag) != 0;
      isAccessRole4 = (permsD & (uint)tag) != 0;
    }
  }
}
