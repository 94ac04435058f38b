/*
 * A listener stream joins the shared stream, state, notifier, validator and venue element
 * contracts, and adds a settable link-down flag and its stream output.
 */
namespace TELTANEX.VALRIBEX.Storage.AVB
{
    using TELTANEX.VALRIBEX.Storage.Interfaces;
    using TELTANEX.VALRIBEX.TeltaNexApp;

    /// <summary>
    /// Listener AVB Stream Interface
    /// </summary>
    public interface IListener : IStream, IState, INotifier, IValidator, IVenueElement
    {
        bool LinkDown { get; set; }
        IStreamOutput StreamOutput { get; }
    }
}
