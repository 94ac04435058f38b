namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// A venue item that says whether it goes into an exported venue.
    /// </summary>
    public interface ICanBeExported
    {
        bool CanBeExported { get; }
    }
}
