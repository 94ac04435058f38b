/*
 * Models one bandpass channel of a rack device that can be linked to one other bandpass and
 * selected or unselected, reporting each change through four events. The constructor and
 * Reconfigure parse the channel type from text with an EnumDescConverter, and Copy and ToString
 * turn it back into text with the same converter. Association clears on both sides: Associate
 * subscribes to the partner's BandpassUnassociated, so when the partner calls UnassociateNotify
 * this instance drops its own link through Bandpass_BandpassUnassociated. Every state change
 * raises BandpassChanged, and Select, Unselect and UnassociateNotify also raise their own specific
 * event.
 */
namespace TELTANEX.VALRIBEX.Storage
{
    #region Includes and NameSpaces

    using System;
    using TELTANEX.VALRIBEX.TeltaNexApp;
    using TELTANEX.VALRIBEX.Utils;
    using System.Linq;

    #endregion Includes and Namespaces

    /// <summary>
    /// Methodology for reducing the number of public methods and promote data encapsulation while retaining Name-space level encapsulation.
    /// 1)	Create an interface which will be implemented by all underlying classes and that supports just the ops provided to the parent nameSpace.
    /// 2)	Define event delegates with the same data sets as the above.
    ///     Private add and remove event handlers.
    /// 3)	Define private counters as necessary.
    /// 4)	Within your property add/remove handlers check for reference equality and add/subtract and return (not throw exceptions).
    /// 5)	In your opperations raise your private delegates only in the case where they are not null..
    /// </summary>
    public class RackBandpass : IBandpass
    {
        #region Instance Variables

        /// <summary>
        /// Backing delegates for the public events; each is null until its first handler is added,
        /// which is why every raise site checks for null first.
        /// </summary>
        private event BandpassStateChangedDelegate _bandpassChanged;
        private event BandpassStateChangedDelegate _bandpassUnassociated;
        private event BandpassStateChangedDelegate _bandpassSelected;
        private event BandpassStateChangedDelegate _bandpassUnselected;
        /// <summary>
        /// Converter between BandpassChannelTypes values and their text, built once per instance
        /// and shared by the constructor, Reconfigure, Copy and ToString.
        /// </summary>
        private EnumDescConverter _converter;
        #endregion Instance variables

        #region Constructors

        public RackBandpass(string containerPath, ChannelData channelData, int index, string type)
        {
            _converter = new EnumDescConverter(typeof(BandpassChannelTypes));
            ContainerPath = containerPath;
            ChannelData = channelData;
            Index = index;
            // The converter's result is cast to BandpassChannelTypes, so the type string must be
            // text this converter recognises.
            Type = (BandpassChannelTypes)_converter.ConvertFromString(type);
        }

        #endregion Constructors

        #region IBandpass Implementation

        /// <summary>
        /// Assigning this directly changes HasAssociation but neither subscribes to the partner's
        /// event nor raises BandpassChanged, unlike Associate and Unassociate.
        /// </summary>
        public IBandpass AssociatedBandpass { get; set; }
        /// <summary>
        /// Unlike the three events below, this adds every handler without a duplicate check, so a
        /// handler added twice runs twice per change.
        /// </summary>
        public event BandpassStateChangedDelegate BandpassChanged
        {
            add { _bandpassChanged += value; }
            remove { _bandpassChanged -= value; }
        }

        // We don't want multiple invocation of an event to throw exceptions. These checks are a bit clunky and we may want
        //to consider a better encapsulation approach but this is a start.
        public event BandpassStateChangedDelegate BandpassUnassociated
        {
            add 
            {
                // GetInvocationList compares by delegate equality, meaning the same target and
                // method, so re-adding an equal handler is ignored and removing one that is absent
                // does nothing.
                if (_bandpassUnassociated == null || !_bandpassUnassociated.GetInvocationList().Contains(value))
                {
                    _bandpassUnassociated += value;
                }
            }
            remove
            {
                if (_bandpassUnassociated != null && _bandpassUnassociated.GetInvocationList().Contains(value))
                {
                    _bandpassUnassociated -= value;
                }
            }
        }
        public event BandpassStateChangedDelegate BandpassSelected
        {
            add
            {
                if (_bandpassSelected == null || !_bandpassSelected.GetInvocationList().Contains(value))
                {
                    _bandpassSelected += value;
                }
            } 
            remove
            {
                if (_bandpassSelected != null && _bandpassSelected.GetInvocationList().Contains(value))
                {
                    _bandpassSelected -= value;
                }
            }
        }
        public event BandpassStateChangedDelegate BandpassUnselected
        {
            add
            {
                if (_bandpassUnselected == null || !_bandpassUnselected.GetInvocationList().Contains(value))
                {
                    _bandpassUnselected += value;
                }
            }
            remove
            {
                if (_bandpassUnselected != null && _bandpassUnselected.GetInvocationList().Contains(value))
                {
                    _bandpassUnselected -= value;
                }
            }
        }
        public ChannelData ChannelData { get; private set; }
        /// <summary>
        /// Reads through ChannelData, so it throws NullReferenceException while ChannelData is
        /// null.
        /// </summary>
        public int CircuitId { get { return ChannelData.DeviceId; } }
        public string ContainerPath { get; private set; }
        public bool HasAssociation { get { return (AssociatedBandpass != null); } } 
        public int Index { get; private set; }
        public bool IsSelected { get; private set; }
        public BandpassChannelTypes Type { get; internal set; }
        #endregion IBandpass Implementation

        #region Public Operations        

        /// <summary>
        /// The argument must not be null, because its event is accessed right after assignment.
        /// Subscribing to the partner's BandpassUnassociated is what lets the partner's
        /// UnassociateNotify clear this side. BandpassChanged is raised only after the link is in
        /// place.
        /// </summary>
        public void Associate(IBandpass bandpass)
        {
            AssociatedBandpass = bandpass;
            AssociatedBandpass.BandpassUnassociated += Bandpass_BandpassUnassociated;
            if (_bandpassChanged != null)
            {
                _bandpassChanged(this);
            }
        }
        /// <summary>
        /// Builds the copy form of this bandpass, with the type turned back into text; when linked,
        /// the partner's Index, CircuitId and ContainerPath are included as well.
        /// </summary>
        public BandpassCopy Copy() 
        {
            if (HasAssociation)
            {
                return new BandpassCopy(CircuitId, Index, _converter.ConvertToString(Type), AssociatedBandpass.Index, AssociatedBandpass.CircuitId, AssociatedBandpass.ContainerPath, Guid.Empty);
            }
            else
            {
                return new BandpassCopy(CircuitId, Index, _converter.ConvertToString(Type), Guid.Empty);
            }
        }
        /// <summary>
        /// Replaces the channel data and type in place and keeps Index, ContainerPath, selection
        /// and association, then raises BandpassChanged.
        /// </summary>
        public void Reconfigure(ChannelData channelData, string type)
        {
            this.ChannelData = channelData;
            Type = (BandpassChannelTypes)_converter.ConvertFromString(type);
            if (_bandpassChanged != null)
            {
                _bandpassChanged(this);
            }
        }
        /// <summary>
        /// Raises BandpassSelected only on an unselected-to-selected transition. SelectNoEvent runs
        /// first, so BandpassChanged handlers already see IsSelected true before BandpassSelected
        /// fires.
        /// </summary>
        public void Select() 
        {
            if (!IsSelected)
            {
                SelectNoEvent();
                if (_bandpassSelected != null)
                {
                    _bandpassSelected(this);
                }
            }
        }
        /// <summary>
        /// Sets the flag and raises BandpassChanged even when the bandpass is already selected, and
        /// never raises BandpassSelected.
        /// </summary>
        public void SelectNoEvent()
        {
            IsSelected = true; 
            if (_bandpassChanged != null)
            {
                _bandpassChanged(this);
            }
        }
        public override string ToString()
        {
            return _converter.ConvertToString(Type);
        }
        /// <summary>
        /// Does nothing when no partner is linked. This instance's handler is removed from the
        /// partner before the reference is cleared, because afterwards the partner's event can no
        /// longer be reached. It does not tell the partner; UnassociateNotify does that.
        /// </summary>
        public void Unassociate() 
        {
            if (AssociatedBandpass != null)
            {
                AssociatedBandpass.BandpassUnassociated -= Bandpass_BandpassUnassociated;
                AssociatedBandpass = null;
                if (_bandpassChanged != null)
                {
                    _bandpassChanged(this);
                }
            }
        }
        /// <summary>
        /// Unlinks this side first, then raises BandpassUnassociated. A partner that subscribed in
        /// its own Associate receives it and runs Unassociate, so both sides end unlinked. Example:
        /// A is linked to B and B to A; A.UnassociateNotify clears A, then B's handler on A's event
        /// clears B.
        /// </summary>
        public void UnassociateNotify()
        {
            Unassociate();
            if (_bandpassUnassociated != null)
            {
                _bandpassUnassociated(this);
            }
        }
        /// <summary>
        /// Mirror of Select: BandpassUnselected fires only on a selected-to-unselected transition,
        /// after BandpassChanged.
        /// </summary>
        public void Unselect() 
        {
            if (IsSelected)
            {
                UnselectNoEvent();
                if (_bandpassUnselected != null)
                {
                    _bandpassUnselected(this);
                }
            }
        }
        public void UnselectNoEvent()
        {
            IsSelected = false;
            if (_bandpassChanged != null)
            {
                _bandpassChanged(this);
            }
        }
        #endregion Public Operations

        #region Event Handlers

        /// <summary>
        /// Runs when the partner announces it has unassociated. The argument is not used, because
        /// Unassociate acts on AssociatedBandpass.
        /// </summary>
        private void Bandpass_BandpassUnassociated(IBandpass bandpass)
        {
            Unassociate();
        }

        #endregion Event Handlers

    } // end.class RackBandpass
}// end.namespace
