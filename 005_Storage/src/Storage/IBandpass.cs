/*
 * Describes a bandpass channel of a circuit that is identified by index, circuit id and container
 * path, can be linked to one other bandpass, and can be selected. Associate, AssociatedBandpass
 * and HasAssociation cover the link. Unlinking and selection each come in a plain form and a
 * Notify or NoEvent form, and all four events use BandpassStateChangedDelegate.
 */
using System;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Defines a bandpass channel that can be associated with another bandpass within a circuit.
    /// </summary>
    public interface IBandpass
    {
        IBandpass AssociatedBandpass { get; }

        string ContainerPath { get; }

        int CircuitId { get; }

        bool HasAssociation { get; }

        int Index { get; }

        bool IsSelected { get; }

        BandpassChannelTypes Type { get; }

        void Associate(IBandpass bandpass);

        BandpassCopy Copy();

        void Select();

        void SelectNoEvent();

        void Unassociate();

        void UnassociateNotify();

        void Unselect();

        void UnselectNoEvent();

        string ToString();

        event BandpassStateChangedDelegate BandpassChanged;

        event BandpassStateChangedDelegate BandpassUnassociated;

        event BandpassStateChangedDelegate BandpassSelected;

        event BandpassStateChangedDelegate BandpassUnselected;
    }
}
