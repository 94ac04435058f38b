/*
 * Defines the kinds of scheduled action and the contract each action implements. An action reports
 * its type, a Guid id, its change and validity state with an error text, and runs through
 * PerformAction. It also persists itself as XML and copies from another action.
 */
using System;
using System.Threading;
using System.Xml;

namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// Types of scheduled actions
    /// </summary>
    public enum TeltaNexScheduledActionType
    {
        NONE = 0,
        DEVICE_PRESET = 1,
        VENUE_RECALL = 2,
        PANEL_PRESET = 3,
        PLAY_AUDIO = 4,
        RECORD_AUDIO = 5,
        STOP_AUDIO_PLAYBACK = 6
    }

    /// <summary>
    /// An action performed by a scheduled event
    /// </summary>
    public interface IAction
    {
        TeltaNexScheduledActionType ActionType { get; }
        Guid Id { get; }
        bool IsChanged { get; }
        bool IsValid { get; }
        string ErrorString { get; }
        SynchronizationContext UIContext { get; set; }

        void PerformAction();
        void ToXml(XmlTextWriter w);
        void FromXml(XmlTextReader r);
        string ToString();
        /// <summary>
        /// Its signature matches NodeAddressChangedHandler, so an implementation's method can be
        /// attached to such an event directly.
        /// </summary>
        void NodeAddressChanged(ushort oldAddress, ushort newAddress);
        void Copy(IAction inAction);
    }
}
