/*
 * Defines AVB talker and listener streams and their state. Both stream kinds share an id, a
 * destination address, a format and a clock domain, each with a readable string form. Both also
 * carry a name, a slot map, a backing state variable, Set and Clear, and an IAvbStreamState. All
 * three interfaces raise property change notifications and are disposable.
 */
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Storage.AVB;
using System;


namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    public interface IAvbStreamState : IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        byte Value { get; }
        string Readable { get; }
        AvbConstants.StreamState Visible { get; }
    }

    public interface IAvbTalkerStream : IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        bool IsConfigured { get; }
        ulong StreamId { get; }
        string StreamIdReadable { get; }
        ulong StreamDa { get; }
        string StreamDaReadable { get; }
        ulong PresentationOffset { get; }
        ushort ListenerNodeId { get; }
        string ListenerNodeIdReadable { get; }
        byte TrafficClass { get; }
        byte Ranking { get; }
        byte AudioVideoFormat { get; }
        string AudioVideoFormatReadable { get; }
        byte MediaClockDomainId { get; }
        string Name { get; set; }
        ushort[] SlotMap { get; }
        string[] SlotMapSignalNames { get; }

        StateVariable StreamSv { get; }

        /// <summary>
        /// Set takes the id, name and slot map together; on a listener the matching Set also takes
        /// the talker node id.
        /// </summary>
        void Set(ulong streamId, string streamName, ushort[] slotMap);
        void Clear();

        IAvbStreamState State { get; }
    }

    public interface IAvbListenerStream : IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        bool IsConfigured { get; }
        ulong StreamId { get; }
        string StreamIdReadable { get; }
        ulong StreamDa { get; }
        string StreamDaReadable { get; }
        /// <summary>
        /// Unlike the talker side, a listener's talker node id and slot map can also be set outside
        /// Set.
        /// </summary>
        ushort TalkerNodeId { get; set; }
        string TalkerNodeIdReadable { get; }
        byte AudioVideoFormat { get; }
        string AudioVideoFormatReadable { get; }
        byte MediaClockDomainId { get; }
        string Name { get; set; }
        ushort[] SlotMap { get; set; }
        string[] SlotMapSignalNames { get; }

        void Set(ulong streamId, ushort talkerNodeId, string name, ushort[] slotMap);
        void Clear();

        StateVariable StreamSv { get; }

        IAvbStreamState State { get; }
    }

    
}
