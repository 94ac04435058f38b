namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Node manager's change type
    /// </summary>
    public enum eNodeManagerChangeType : ulong
    {
        /// <summary>
        /// Change due to access right name addition
        /// </summary>
        AccessRightsNames = 400,

        /// <summary>
        /// Change due to change in access right function call count
        /// </summary>
        AccessRightsFunctions = 401,

        /// <summary>
        /// Change due to access password list being updated
        /// </summary>
        AccessRightsPasswords = 402,

        /// <summary>
        /// Change due to config state change.
        /// </summary>
        ConfigState = 403,

        /// <summary>
        /// Change due to saveable state change.
        /// </summary>
        SaveableState = 404,

        /// <summary>
        /// Change due to configuration
        /// </summary>
        Configuration = 405

    } // end enum eNodeManagerChangeType

}
