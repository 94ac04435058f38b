/*
 * Describes a disposable circuit that owns a list of bandpasses and tracks which of them are
 * associated. Bandpasses are reached by index, or by channel type for the unassociated ones.
 */
using System;
using System.Collections.Generic;

namespace TELTANEX.VALRIBEX.Storage
{
    public interface ICircuit : IDisposable
    {
        List<IBandpass> Bandpasses { get; }

        bool HasAssociatedBandpasses { get; }

        bool HasUnassociatedBandpasses { get; }

        int Id { get; }

        bool IsSelected { get; set; }

        int NumberOfBandpasses { get; }

        List<IBandpass> UnassociatedBandpasses { get; }

        IBandpass Associate(IBandpass bandpass);

        IBandpass Associate(int index, IBandpass bandpass);

        /// <summary>
        /// The two overloads above return an IBandpass; this one links two given bandpasses and
        /// reports success as a bool.
        /// </summary>
        bool Associate(IBandpass bandpass, IBandpass assocBandpass);

        bool ContainsBandpass(IBandpass bandpass);

        IBandpass GetBandpass(int index);

        IBandpass GetUnassociatedBandpass(BandpassChannelTypes type);

        bool HasAssociation(int index);

        bool HasUnassociatedType(BandpassChannelTypes type);

        void RemoveAllAssociations();

        void RemoveAssociation(int index);

        void Select();

        void Unselect();

        event CircuitStateChangedDelegate CircuitChanged;
    }
}
