namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Identifies the source of a request
    /// </summary>
    public enum RequestSourceType
    {
        /// <summary>
        /// None is 0, the value of an unset field.
        /// </summary>
        None = 0,
        User = 1,
        Network = 2
    }
}
