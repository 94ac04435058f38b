namespace TELTANEX.VALRIBEX.Storage.AVB
{
    /// <summary>
    /// A stream that sends metadata beside its audio (a talker); no member of it is used.
    /// </summary>
    public interface IMetadataEmitter
    {
    }
}
