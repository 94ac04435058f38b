/*
 * A talker stream adds an observable slot map of signals, a destination address and four
 * reservation limits, all uint and so never negative, to the shared stream, state, notifier,
 * validator and venue element contracts.
 */
namespace TELTANEX.VALRIBEX.Storage.AVB
{
    using System.Collections.ObjectModel;
    
    using TELTANEX.VALRIBEX.Storage.Interfaces;
    using TELTANEX.VALRIBEX.TeltaNexApp;

    /// <summary>
    /// Talker AVB Stream Interface
    /// </summary>
    public interface ITalker : IStream, IState, INotifier, IValidator, IVenueElement, IMetadataEmitter
    {
        ObservableCollection<SlotMapEntry> SignalMap { get; }
        uint MaxTransitTime { get; set; }
        uint MaxFrameSize { get; set; }
        uint MaxFramesPerInterval { get; set; }
        uint MaxIntervalsPerSecond { get; set; }
        string DestinationAddress { get; set; }
    }
}
