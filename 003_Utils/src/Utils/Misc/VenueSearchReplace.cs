namespace TELTANEX.VALRIBEX.Utils.ImportExport
{
    /// <summary>
    /// Patterns and rewrites applied to venue files line by line.
    /// </summary>
    public static class VenueSearchReplace
    {
        // The device passwords a NodeManager writes: UserPasswordA..D and AdminPassword.
        public static string UserPasswords = "<(UserPassword[A-D]|AdminPassword)\\s+Len=";
    }
}
