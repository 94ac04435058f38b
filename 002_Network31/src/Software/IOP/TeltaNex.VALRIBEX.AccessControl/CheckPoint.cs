namespace TELTANEX.VALRIBEX.AccessControl
{
  /// <summary>
  /// The access checks Storage asks for, made against the current session: with access control off everything is
  /// allowed; with it on, the current user's role on the device decides, by AccessControlInfo's rules for that role.
  /// </summary>
  public static class CheckPoint
  {
    /// <summary>
    /// Until a session is set, access control counts as off and every check passes.
    /// </summary>
    private static SASession _currentSession;
    private static readonly AccessControlInfo _rules = new AccessControlInfo();

    public static SASession CurrentSession
    {
      set { _currentSession = value; }
    }

    public static bool IsAccessControlEnabled()
    {
      return _currentSession != null && _currentSession.AccessControlEnabled;
    }

    /// <summary>
    /// Whether the password hash opens the user's venue account.
    /// </summary>
    public static bool AuthenticateVenueUser(SAUser user, byte[] passwordHash)
    {
      // Compares hash contents through MD5HashPassword's == operator; a null user is never
      // authenticated.
      return user != null && user.UserPassword == new MD5HashPassword(passwordHash);
    }

    public static bool IsAllowedGuiFunction(GuiFunctionIndexes function)
    {
      if (!IsAccessControlEnabled())
        return true;
      // With access control on, a missing current user is denied every GUI function.
      SAUser user = _currentSession.CurrentUser;
      return user != null && user.CanUserDoGuiFunction(function);
    }

    public static bool IsReadable(ushort node, byte accessRights)
    {
      return !IsAccessControlEnabled() || _rules.IsReadable(RoleFor(node), accessRights);
    }

    public static bool IsWritable(ushort node, byte accessRights)
    {
      return !IsAccessControlEnabled() || _rules.IsWritable(RoleFor(node), accessRights);
    }

    /// <summary>
    /// Whether the device is closed to the user: an unauthenticated user, or a role whose permissions disable all access.
    /// </summary>
    public static bool IsDisabled(ushort node, eNmPermissions[] devicePermissions)
    {
      if (!IsAccessControlEnabled())
        return false;
      // RoleInvalid is decided here, before it reaches the rules.
      AccessControlInfo.RoleIndex role = RoleFor(node);
      return role == AccessControlInfo.RoleIndex.RoleInvalid || _rules.IsDisabled(role, devicePermissions);
    }

    public static bool IsDoable(ushort node, eNmPermissions wanted, eNmPermissions[] devicePermissions)
    {
      return !IsAccessControlEnabled() || _rules.IsDoable(RoleFor(node), wanted, devicePermissions);
    }

    /// <summary>
    /// Admin overrides any per-node role; other users get only the role authenticated on that node,
    /// or RoleInvalid if there is none. Every caller has already checked IsAccessControlEnabled, so
    /// the session is set.
    /// </summary>
    private static AccessControlInfo.RoleIndex RoleFor(ushort node)
    {
      SAUser user = _currentSession.CurrentUser;
      if (user == null)
        return AccessControlInfo.RoleIndex.RoleInvalid;
      if (user.IsAdmin())
        return AccessControlInfo.RoleIndex.RoleAdmin;
      return user.GetAuthenticatedRoleIndex(node);
    }
  }
}
