/*
 * Models one bandpass of a speaker array as a leaf in a composite tree, tracking its channel type,
 * selection state and an optional link to another IBandpass. Four public events wrap private
 * lock-free events and ignore a handler that is already subscribed. Every state change raises
 * BandpassChanged, and Select, Unselect and UnassociateNotify then raise their own event.
 * Associating subscribes this instance to the partner's BandpassUnassociated, so a partner that
 * calls UnassociateNotify clears the link here as well. Associating with a RackBandpass also
 * pushes EQ data to the SpeakerArray found by ContainerPath, and Copy captures the state,
 * including the partner's identity, in a BandpassCopy.
 */
namespace TELTANEX.VALRIBEX.Storage
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using Utils;

    public class ArrayBandpass : IBandpass, ICompositable, IDisposable
    {
        /// <summary>
        /// Backing delegates for the four events; the public add/remove accessors check these
        /// directly for duplicates, and the raise sites invoke them with this instance as the
        /// argument.
        /// </summary>
        private BandpassStateChangedDelegate _bandpassChanged;
        private BandpassStateChangedDelegate _bandpassUnassociated;
        private BandpassStateChangedDelegate _bandpassSelected;
        private BandpassStateChangedDelegate _bandpassUnselected;
        /// <summary>
        /// Converts between BandpassChannelTypes and strings; it is built in the private
        /// constructor, so it exists before the string constructor parses its type argument, and
        /// ToString and Copy use it in the other direction.
        /// </summary>
        private EnumDescConverter _converter;
        
        /// <summary>
        /// Lock-free subscription: the accessor reads the current delegate, builds a combined one
        /// and swaps it in with CompareExchange only if the field still holds what was read; if
        /// another thread changed it meanwhile, the loop retries with the newer value so no
        /// concurrent subscription is lost. The other three private events use the same pattern.
        /// </summary>
        private event BandpassStateChangedDelegate _BandpassChanged
        {
            add
            {
                BandpassStateChangedDelegate handler = _bandpassChanged;
                BandpassStateChangedDelegate oldHandler;
                do
                {
                    oldHandler = handler;
                    BandpassStateChangedDelegate newHandler = (BandpassStateChangedDelegate)Delegate.Combine(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<BandpassStateChangedDelegate>(ref _bandpassChanged, newHandler, oldHandler);
                } while (handler != oldHandler);
            }

            // Same retry loop using Delegate.Remove; removing a handler that is not in the list
            // leaves the delegate unchanged.
            remove
            {
                BandpassStateChangedDelegate handler = _bandpassChanged;
                BandpassStateChangedDelegate oldHandler;
                do
                {
                    oldHandler = handler;
                    BandpassStateChangedDelegate newHandler = (BandpassStateChangedDelegate)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<BandpassStateChangedDelegate>(ref _bandpassChanged, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
        }

        private event BandpassStateChangedDelegate _BandpassUnassociated
        {
            add
            {
                BandpassStateChangedDelegate handler = _bandpassUnassociated;
                BandpassStateChangedDelegate oldHandler;
                do
                {
                    oldHandler = handler;
                    BandpassStateChangedDelegate newHandler = (BandpassStateChangedDelegate)Delegate.Combine(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<BandpassStateChangedDelegate>(ref _bandpassUnassociated, newHandler, oldHandler);
                } while (handler != oldHandler);
            }

            remove
            {
                BandpassStateChangedDelegate handler = _bandpassUnassociated;
                BandpassStateChangedDelegate oldHandler;
                do
                {
                    oldHandler = handler;
                    BandpassStateChangedDelegate newHandler = (BandpassStateChangedDelegate)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<BandpassStateChangedDelegate>(ref _bandpassUnassociated, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
        }

        private event BandpassStateChangedDelegate _BandpassSelected
        {
            add
            {
                BandpassStateChangedDelegate handler = _bandpassSelected;
                BandpassStateChangedDelegate oldHandler;
                do
                {
                    oldHandler = handler;
                    BandpassStateChangedDelegate newHandler = (BandpassStateChangedDelegate)Delegate.Combine(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<BandpassStateChangedDelegate>(ref _bandpassSelected, newHandler, oldHandler);
                } while (handler != oldHandler);
            }

            remove
            {
                BandpassStateChangedDelegate handler = _bandpassSelected;
                BandpassStateChangedDelegate oldHandler;
                do
                {
                    oldHandler = handler;
                    BandpassStateChangedDelegate newHandler = (BandpassStateChangedDelegate)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<BandpassStateChangedDelegate>(ref _bandpassSelected, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
        }

        private event BandpassStateChangedDelegate _BandpassUnselected
        {
            add
            {
                BandpassStateChangedDelegate handler = _bandpassUnselected;
                BandpassStateChangedDelegate oldHandler;
                do
                {
                    oldHandler = handler;
                    BandpassStateChangedDelegate newHandler = (BandpassStateChangedDelegate)Delegate.Combine(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<BandpassStateChangedDelegate>(ref _bandpassUnselected, newHandler, oldHandler);
                } while (handler != oldHandler);
            }

            remove
            {
                BandpassStateChangedDelegate handler = _bandpassUnselected;
                BandpassStateChangedDelegate oldHandler;
                do
                {
                    oldHandler = handler;
                    BandpassStateChangedDelegate newHandler = (BandpassStateChangedDelegate)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<BandpassStateChangedDelegate>(ref _bandpassUnselected, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
        }

        /// <summary>
        /// Shared setup for the public constructors: each instance gets a fresh CompositeGuid, and
        /// Type keeps its default until the calling constructor sets it.
        /// </summary>
        private ArrayBandpass(string arrayPath, int circuitId, int bandpassIndex)
        {
            this._converter = new EnumDescConverter(typeof(BandpassChannelTypes));
            this.ContainerPath = arrayPath;
            this.Index = bandpassIndex;
            this.CircuitId = circuitId;
            this.CompositeGuid = Guid.NewGuid();
        }

        public ArrayBandpass(string arrayPath, int circuitId, int bandpassIndex, BandpassChannelTypes type)
            : this(arrayPath, circuitId, bandpassIndex)
        {
            this.Type = type;
        }

        public ArrayBandpass(string arrayPath, int circuitId, int bandpassIndex, string type)
            : this(arrayPath, circuitId, bandpassIndex)
        {
            // Copy and ToString write the type as text with this same converter's ConvertToString.
            this.Type = (BandpassChannelTypes)this._converter.ConvertFromString(type);
        }

        /// <summary>
        /// Disposal only calls Composite.RemoveFromVisibleComposites; it does not change
        /// AssociatedBandpass, IsSelected or any event handlers.
        /// </summary>
        public void Dispose()
        {
            Composite.RemoveFromVisibleComposites(this);
        }

        /// <summary>
        /// Set only by Associate and cleared only by Unassociate; HasAssociation and Copy read it.
        /// </summary>
        public IBandpass AssociatedBandpass { get; private set; }

        /// <summary>
        /// Subscribing the same handler twice is ignored: the add accessor checks the invocation
        /// list, where delegates match on target and method, before forwarding to the lock-free
        /// private event. Remove forwards only when the handler is present.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "_bandpassChanged", Justification = "Review")]
        public event BandpassStateChangedDelegate BandpassChanged
        {
            add
            {
                if(this._bandpassChanged == null || !this._bandpassChanged.GetInvocationList().Contains(value))
                {
                    this._BandpassChanged += value;
                }
            }

            remove
            {
                if(this._bandpassChanged != null && this._bandpassChanged.GetInvocationList().Contains(value))
                {
                    this._BandpassChanged -= value;
                }
            }
        }

        /// <summary>
        /// Raised only by UnassociateNotify. Its subscribers are the bandpasses that called
        /// Associate with this instance, because Associate subscribes their
        /// AssociatedBandpass_Unassociated here.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "_bandpassUnassociated", Justification = "Review")]
        public event BandpassStateChangedDelegate BandpassUnassociated
        {
            add
            {
                if(this._bandpassUnassociated == null || !this._bandpassUnassociated.GetInvocationList().Contains(value))
                {
                   this._BandpassUnassociated += value;
                }
            }

            remove
            {
                if(this._bandpassUnassociated != null && this._bandpassUnassociated.GetInvocationList().Contains(value))
                {
                    this._BandpassUnassociated -= value;
                }
            }
        }

        /// <summary>
        /// Fires when the bandpass is selected.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "_bandpassSelected", Justification = "Review")]
        public event BandpassStateChangedDelegate BandpassSelected
        {
            // Select raises this after BandpassChanged, and only when the bandpass was not already
            // selected.
            add
            {
                if(this._bandpassSelected == null || !this._bandpassSelected.GetInvocationList().Contains(value))
                {
                    this._BandpassSelected += value;
                }
            }

            remove
            {
                if(this._bandpassSelected != null && this._bandpassSelected.GetInvocationList().Contains(value))
                {
                    this._BandpassSelected -= value;
                }
            }
        }

        /// <summary>
        /// Fires when the bandpass is deselected.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "_bandpassUnselected", Justification = "Review")]
        public event BandpassStateChangedDelegate BandpassUnselected
        {
            // Unselect raises this after BandpassChanged, and only on a change from selected to
            // unselected.
            add
            {
                if(this._bandpassUnselected == null || !this._bandpassUnselected.GetInvocationList().Contains(value))
                {
                    this._BandpassUnselected += value;
                }
            }

            remove
            {
                if(this._bandpassUnselected != null && this._bandpassUnselected.GetInvocationList().Contains(value))
                {
                    this._BandpassUnselected -= value;
                }
            }
        }
                
        /// <summary>
        /// Passed to PushLAC_EQSettings as the circuit id and copied into BandpassCopy.
        /// </summary>
        public int CircuitId { get; private set; }

        /// <summary>
        /// SetLACData uses this path to look up the owning SpeakerArray; it is publicly settable,
        /// so changing it redirects later LAC pushes.
        /// </summary>
        public string ContainerPath { get; set; }

        public bool HasAssociation
        {
            get
            {
                return this.AssociatedBandpass != null;
            }
        }

        public int Index { get; private set; }

        public bool IsSelected { get; private set; }

        public BandpassChannelTypes Type { get; private set; }

        /// <summary>
        /// Two distinct instances compare equal here whenever their Type matches, whatever their
        /// circuit, index or container; Equals uses reference identity instead.
        /// </summary>
        public static bool operator ==(ArrayBandpass b1, ArrayBandpass b2)
        {
            // if both reference the same bandpass.
            if (ReferenceEquals(b1, b2))
            {
                return true;
            }

            // If one or the other is null then false since pass1 and pass2 didnt reference the same bandpass.
            if (((object)b1 == null) || ((object)b2 == null))
            {
                return false;
            }

            // Example: two bandpasses of the same Type on circuits 1 and 2 are equal under this
            // operator.
            return b1.Type == b2.Type;
        }

        /// <summary>
        /// Mirror of ==; the null check goes through the == operator, which with one null operand
        /// returns false, and the both-null case has already returned through ReferenceEquals.
        /// </summary>
        public static bool operator !=(ArrayBandpass b1, ArrayBandpass b2)
        {
            // if both reference the same bandpass.
            if (ReferenceEquals(b1, b2))
            {
                return false;
            }

            // If one or the other is null then false since pass1 and pass2 didnt reference the same bandpass.
            if (b1 == null || b2 == null)
            {
                return true;
            }

            return b1.Type != b2.Type;
        }

        /// <summary>
        /// A null argument is ignored. Otherwise the link is recorded, this instance subscribes to
        /// the partner's BandpassUnassociated, LAC settings are pushed when the partner is a
        /// RackBandpass, and BandpassChanged fires last.
        /// </summary>
        public void Associate(IBandpass bandpass)
        {
            if (bandpass != null)
            {
                this.AssociatedBandpass = bandpass;
                this.AssociatedBandpass.BandpassUnassociated += this.AssociatedBandpass_Unassociated;
                this.SetLACData(bandpass);

                // Need to let everybody know if we're able to link to a rack bandpass.
                if (this._bandpassChanged != null)
                {
                    this._bandpassChanged(this);
                }
            }
        }

        /// <summary>
        /// Sets LAC device id, circuit number, and bandpass index to be used in The Line Array Controller
        /// </summary>
        /// <param name="bandpass">Bandpass to select LAC device Id and index from.</param>
        private void SetLACData(IBandpass bandpass)
        {
            // Finds the node collection that owns this bandpass by ContainerPath; nothing is
            // pushed unless it is a SpeakerArray and the partner is a RackBandpass.
            var obj = NodeCollectionManager.Instance.FindNodeCollectionByPath(this.ContainerPath);
            var array = obj as SpeakerArray;
            var rackBand = bandpass as RackBandpass;

            if (array != null && rackBand != null) // a ground stack's bandpass: it has no LAC data to push
            {
                // Sends the rack channel's device id and channel number together with this
                // bandpass's own CircuitId.
                array.PushLAC_EQSettings(rackBand.ChannelData.DeviceId, this.CircuitId, rackBand.ChannelData.Number);
            }
        }

        /// <summary>
        /// Helper method to copy info from this bandpass to another
        /// </summary>
        /// <returns>BandpassCopy object to generate a new bandpass.</returns>
        public BandpassCopy Copy()
        {
            // With a partner, the copy also records the partner's Index, CircuitId and
            // ContainerPath; without one, only this bandpass's circuit, index, type text and
            // CompositeGuid are kept.
            if (this.HasAssociation)
            {
                return new BandpassCopy(this.CircuitId, this.Index, this._converter.ConvertToString(this.Type), this.AssociatedBandpass.Index,
                    this.AssociatedBandpass.CircuitId, this.AssociatedBandpass.ContainerPath, this.CompositeGuid);
            }

            return new BandpassCopy(this.CircuitId, this.Index, this._converter.ConvertToString(this.Type), this.CompositeGuid);
        }

        /// <summary>
        /// Identity-only equality, matching the base GetHashCode below, so instances behave as
        /// distinct hash keys even when their Type matches.
        /// </summary>
        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Does nothing if already selected, so BandpassSelected fires only on a real change; the
        /// order is IsSelected set, BandpassChanged, then BandpassSelected.
        /// </summary>
        public void Select()
        {
            if(!this.IsSelected)
            {
                this.SelectNoEvent();

                if (this._bandpassSelected != null)
                {
                    this._bandpassSelected(this);
                }
            }
        }

        /// <summary>
        /// Sets the flag and raises BandpassChanged but never BandpassSelected; unlike Select it
        /// raises BandpassChanged even when already selected.
        /// </summary>
        public void SelectNoEvent()
        {
            this.IsSelected = true;

            if (this._bandpassChanged != null)
            {
                this._bandpassChanged(this);
            }
        }

        public override string ToString()
        {
            // Returns the channel type as text via the converter, the same text Copy stores.
            return this._converter.ConvertToString(this.Type);
        }

        /// <summary>
        /// Unsubscribes from the partner before dropping the reference, so a later
        /// UnassociateNotify on the old partner no longer reaches this instance. BandpassChanged
        /// fires only when a link existed; with no partner the call does nothing.
        /// </summary>
        public void Unassociate()
        {
            if (this.AssociatedBandpass != null)
            {
                this.AssociatedBandpass.BandpassUnassociated -= this.AssociatedBandpass_Unassociated;
                this.AssociatedBandpass = null;

                if (this._bandpassChanged != null)
                {
                    this._bandpassChanged(this);
                }
            }
        }

        /// <summary>
        /// Clears this side, then raises BandpassUnassociated so partners that subscribed through
        /// Associate clear their side too. Example: after A.Associate(B), B.UnassociateNotify()
        /// clears B's own link, then A.AssociatedBandpass_Unassociated calls A.Unassociate. The
        /// event fires even when this instance had no partner.
        /// </summary>
        public void UnassociateNotify()
        {
            this.Unassociate();

            if (this._bandpassUnassociated != null)
            {
                this._bandpassUnassociated(this);
            }
        }

        /// <summary>
        /// Mirror of Select: acts only when currently selected, raising BandpassChanged and then
        /// BandpassUnselected.
        /// </summary>
        public void Unselect()
        {
            if (this.IsSelected)
            {
                this.UnselectNoEvent();

                if (this._bandpassUnselected != null)
                {
                    this._bandpassUnselected(this);
                }
            }
        }

        /// <summary>
        /// Clears the flag and raises BandpassChanged even when already unselected;
        /// BandpassUnselected is left to Unselect.
        /// </summary>
        public void UnselectNoEvent()
        {
            this.IsSelected = false;

            if (this._bandpassChanged != null)
            {
                this._bandpassChanged(this);
            }
        }

        /// <summary>
        /// Called once the associated rackbandpass is unassociated to update it's current state.
        /// </summary>
        /// <param name="bandpass">The bandpass that has been unassociated with this one.</param>
        private void AssociatedBandpass_Unassociated(IBandpass bandpass)
        {
            // The sender argument is not checked; whichever partner raised the event, this
            // instance drops its current link.
            this.Unassociate();
        }
        /// <summary>
        /// As a leaf of the composite this bandpass takes no children, so every call throws
        /// NotSupportedException.
        /// </summary>
        public void Add(ICompositable addTo)
        {
            throw new NotSupportedException("Cannot add a composite to a leaf node");
        }

        /// <summary>
        /// Yields a one-element sequence holding this instance, so code walking composites can
        /// treat a leaf like a group of one.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ICompositable> GetItems()
        {
            return new ICompositable[] { this };
        }

        /// <summary>
        /// A leaf is never locked; the getter always returns false.
        /// </summary>
        public bool IsLocked { get { return false; } }
        /// <summary>
        /// Created fresh in the private constructor and copied into BandpassCopy; the internal
        /// setter lets code in the same assembly assign a different value after construction.
        /// </summary>
        public Guid CompositeGuid { get; internal set; }
    }
}
