/*
 * Wraps one stream-state variable and exposes its raw byte as Value and its text as Readable,
 * returning 0 or "FAILED" when the variable is gone or a read throws. Change notifications from
 * the variable are forwarded as PropertyChanged for Value, Readable and Visible, with Visible
 * supplied by the derived class. The variable's change event is only subscribed while at least one
 * PropertyChanged handler is registered. It is detached again when the last handler leaves, when
 * the object is disposed, or when the variable reports its own disposal.
 */
using System;
using System.ComponentModel;
using System.Linq;
using TELTANEX.VALRIBEX.Storage.Interfaces;

namespace TELTANEX.VALRIBEX.Storage.AVB
{
    /// <summary>
    /// Base class for AvbStreamStateBase and its derivatives.
    /// This baseclass contains the cached value
    /// </summary>
    internal abstract class AvbStreamStateBase : IAvbStreamState, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Dispose State will be set in Dispose
        /// </summary>
        private bool _disposed;

        public AvbStreamStateBase(StateVariable streamState)
        {
            this._streamStateSv = streamState;
        }

        #region IDisposable
        public virtual void Dispose()
        {
            // Repeated Dispose calls do nothing; the first call detaches from the variable before
            // marking the object disposed.
            if (this._disposed)
            {
                return;
            }

            this.UpdateStreamStateMeterSubscription(false);
            this._disposed = true;
        }

        #endregion

        #region IAvbStreamState
        /// <summary>
        /// Gets the raw value of the state variable or 0 on error or if it's not availble
        /// </summary>
        public byte Value
        {
            get
            {
                // After Dispose every accessor throws instead of reading a variable it no longer
                // listens to.
                if (this._disposed) throw new ObjectDisposedException("AvbStreamStateBase");

                byte retVal = 0;
                if (this._streamStateSv != null)
                {
                    // Any exception from the read or the byte cast is swallowed, so callers get 0.
                    try
                    {
                        retVal = (byte)this._streamStateSv.Value;
                    }
                    catch { }
                }

                return retVal;
            }
        }

        /// <summary>
        /// Gets the readable value of the state variable or "FAILED" on error
        /// </summary>
        public string Readable
        {
            get
            {
                if (this._disposed) throw new ObjectDisposedException("AvbStreamStateBase");

                string retVal = "FAILED";

                if (this._streamStateSv != null)
                {
                    try
                    {
                        // Formats the value as text with no unit.
                        retVal = this._streamStateSv.GetUnitString(eSvUnits.none, null, false);
                    }
                    catch { }
                }

                return retVal;
            }
        }
        #endregion

        #region INotifyPropertyChanged
        private PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// Counts distinct registered handlers, so the first add can attach to the variable and the
        /// last remove can detach.
        /// </summary>
        private int _propertyChangedCounter = 0;

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // A handler already in the invocation list is ignored, so the count never rises
                // twice for one delegate.
                if (this._propertyChanged == null || !this._propertyChanged.GetInvocationList().Contains(value))
                {
                    this._propertyChangedCounter++;
                    this._propertyChanged += value;

                    // Going from 0 to 1 handlers starts listening to the variable.
                    if (this._propertyChangedCounter == 1)
                    {
                        this.UpdateStreamStateMeterSubscription(true);
                    }
                }
            }

            remove
            {
                // Removing a handler that was never added leaves the counter untouched.
                if (this._propertyChanged != null && this._propertyChanged.GetInvocationList().Contains(value))
                {
                    this._propertyChanged -= value;
                    this._propertyChangedCounter--;

                    // Going from 1 to 0 handlers stops listening, so an unobserved instance gets
                    // no change events.
                    if (this._propertyChangedCounter == 0)
                    {
                        this.UpdateStreamStateMeterSubscription(false);
                    }
                }
            }
        }
        #endregion

        #region Private and Protected members
        /// <summary>
        /// The state variable for the stream state associated with this CurrentStreamState
        /// </summary>
        private StateVariable _streamStateSv;
        protected StateVariable StreamStateSv
        {
            get
            {
                if (this._disposed) throw new ObjectDisposedException("AvbStreamStateBase");
                return this._streamStateSv;
            }
        }

        private void StreamStateSv_SvChanged(object Sender, StateVariable sv, eSvChangeType type)
        {
            switch (type)
            {
                case eSvChangeType.Value:
                    this.NotifyPropertyChanged("Value");
                    this.NotifyPropertyChanged("Readable");
                    // Visible is raised with the others because derived classes compute it from
                    // the same state value.
                    this.NotifyPropertyChanged("Visible");
                    break;

                case eSvChangeType.Disposed:
                    // The variable reports that it is being disposed, so we detach and drop it.
                    // Afterwards Value yields 0, Readable yields "FAILED" and StreamStateSv
                    // returns null.
                    this.UpdateStreamStateMeterSubscription(false);
                    this._streamStateSv = null;
                    break;
            }
        }

        private void UpdateStreamStateMeterSubscription(bool attach)
        {
            if (this._streamStateSv != null)
            {
                // Detaching first means repeated attach calls leave a single subscription and a
                // detach call needs no extra check.
                this._streamStateSv.SvChanged -= this.StreamStateSv_SvChanged;

                if (attach)
                {
                    this._streamStateSv.SvChanged += this.StreamStateSv_SvChanged;
                }
            }
        }
        #endregion

        protected void NotifyPropertyChanged(string propertyName)
        {
            // Reading the delegate into a local keeps a concurrent remove from nulling it between
            // the check and the call.
            PropertyChangedEventHandler handler = this._propertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public abstract AvbConstants.StreamState Visible { get; }
    }
}
