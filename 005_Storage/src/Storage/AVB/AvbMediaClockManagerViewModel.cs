/*
 * Exposes a media clock manager's global media clock id, clock rate, priority and master address
 * as bindable properties, each backed by a StateVariable, plus two byte sensors wrapped in
 * SensorViewModelBase. Reads return 0 or an empty string when a variable is missing or not
 * readable, and writes are ignored when it is missing or not writeable. The four variables are
 * watched only while at least one PropertyChanged handler is attached. The event accessors count
 * distinct handlers and call SetSvSubscriptions on the first add and the last remove, and each
 * Value change becomes a PropertyChanged.
 */
namespace TELTANEX.VALRIBEX.Storage.AVB
{
    using System;
    using System.ComponentModel;
    using System.Linq;

    /// <summary>
    /// Non-Visual Element in AVB Designer. This object is retrieved from the Grand-Master in an AVB Controller.
    /// </summary>
    public sealed class AvbMediaClockManagerViewModel : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Names passed to PropertyChangedEventArgs. Each equals the name of the property it
        /// announces, so bindings on GlobalMediaClockId, ClockRate, Priority and MasterAddress
        /// refresh.
        /// </summary>
        public static String PROPERTY_LABEL_GLOBAL_MEDIA_CLOCK_ID = "GlobalMediaClockId";
        public static String PROPERTY_LABEL_CLOCK_RATE = "ClockRate";
        public static String PROPERTY_LABEL_PRIORITY = "Priority";
        public static String PROPERTY_LABEL_MASTER_ADDRESS = "MasterAddress";

        /// <summary>
        /// Each state variable field may be null from construction, and it becomes null when its
        /// variable reports Disposed or when this object is disposed; every reader checks for null
        /// first.
        /// </summary>
        private StateVariable _globalMediaClockIdSv;
        private StateVariable _clockRateSv;
        private StateVariable _prioritySv;
        /// <summary>
        /// Created in the constructor, then disposed and nulled in Dispose.
        /// </summary>
        private SensorViewModelBase<byte> _mediaClockMaster;
        private SensorViewModelBase<byte> _mediaClockLocked;
        private StateVariable _masterAddressSv;

        private bool _disposed;
        

        /// <summary>
        /// Only stores references. No change subscription is made here, because SetSvSubscriptions
        /// runs only when the first PropertyChanged handler is added.
        /// </summary>
        public AvbMediaClockManagerViewModel(StateVariable globalMediaClockIdSv, StateVariable clockRateSv, StateVariable prioritySv, StateVariable mediaClockMasterSv, StateVariable mediaClockLockedSv,StateVariable masterAddressSv)
        {
            _globalMediaClockIdSv = globalMediaClockIdSv;
            _clockRateSv = clockRateSv;
            _prioritySv = prioritySv;

            _mediaClockMaster = new SensorViewModelBase<byte>(mediaClockMasterSv);
            _mediaClockLocked = new SensorViewModelBase<byte>(mediaClockLockedSv);
            _masterAddressSv = masterAddressSv;
        }

        /// <summary>
        /// Each handler is first removed and then re-added only for attach=true, so attaching twice
        /// still leaves one subscription and attach=false detaches. Null variables are skipped, and
        /// the sensors are not touched here.
        /// </summary>
        private void SetSvSubscriptions(bool attach)
        {
            if (_globalMediaClockIdSv != null)
            {
                _globalMediaClockIdSv.SvChanged -= new SvChangeHandler(_globalMediaClockIdSv_SvChanged);
                if (attach)
                {
                    _globalMediaClockIdSv.SvChanged += new SvChangeHandler(_globalMediaClockIdSv_SvChanged);
                }
            }

            if (_clockRateSv != null)
            {
                _clockRateSv.SvChanged -= new SvChangeHandler(_clockRateSv_SvChanged);
                if (attach)
                {
                    _clockRateSv.SvChanged += new SvChangeHandler(_clockRateSv_SvChanged);
                }
            }

            if (_prioritySv != null)
            {
                _prioritySv.SvChanged -= new SvChangeHandler(_prioritySv_SvChanged);
                if (attach)
                {
                    _prioritySv.SvChanged += new SvChangeHandler(_prioritySv_SvChanged);
                }
            }

            if (_masterAddressSv != null)
            {
                _masterAddressSv.SvChanged -= new SvChangeHandler(_masterAddressSv_SvChanged);
                if (attach)
                {
                    _masterAddressSv.SvChanged += new SvChangeHandler(_masterAddressSv_SvChanged);
                }
            }
        }

        /// <summary>
        /// Returns 0 when the variable is missing or not readable, so a caller without read access
        /// also sees 0.
        /// </summary>
        public byte GlobalMediaClockId 
        {
            get 
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }

                if (_globalMediaClockIdSv != null && _globalMediaClockIdSv.AccessControlIsReadable)
                {
                    return (byte)_globalMediaClockIdSv.Value;
                }

                return 0;
            }

            set
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }

                // Writes are dropped silently when the variable is missing or not writeable.
                // SetValue receives this object as the source of the change.
                if (_globalMediaClockIdSv != null && GlobalMediaClockIdIsWriteable)
                {
                    _globalMediaClockIdSv.SetValue(this, value);
                }
            }
        }

        /// <summary>
        /// Throws ObjectDisposedException after Dispose, as every member here does except the two
        /// sensor properties.
        /// </summary>
        public bool GlobalMediaClockIdIsWriteable 
        {
            get 
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }
                if (_globalMediaClockIdSv == null)
                {
                    return false; 
                }
                return _globalMediaClockIdSv.AccessControlIsWriteable; 
            }
        }

        public bool GlobalMediaClockIdIsReadable
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }
                if (_globalMediaClockIdSv == null)
                {
                    return false;
                }
                return _globalMediaClockIdSv.AccessControlIsReadable;
            }
        }

        /// <summary>
        /// Disposed nulls the field, so later reads fall back to defaults and Dispose skips it.
        /// Value raises PropertyChanged for GlobalMediaClockId, and any other change type is
        /// ignored.
        /// </summary>
        private void _globalMediaClockIdSv_SvChanged(object Sender, StateVariable sv, eSvChangeType type)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
            }

            switch (type)
            {
                case eSvChangeType.Disposed:
                    _globalMediaClockIdSv = null;
                    break;

                case eSvChangeType.Value:
                    NotifyPropertyChanged(PROPERTY_LABEL_GLOBAL_MEDIA_CLOCK_ID);
                    break;
            }
        }

        public string ClockRate
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }

                if (_clockRateSv != null && _clockRateSv.AccessControlIsReadable)
                {
                    // Formats the value in Hz with the "#.0" pattern, which gives one decimal
                    // place. When the variable is unreadable the property yields an empty string
                    // instead.
                    return _clockRateSv.GetUnitString(eSvUnits.Hz, "#.0", true);
                }

                return String.Empty;
            }

            set
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }

                if (_clockRateSv != null && ClockRateIsWriteable)
                {
                    // The string is passed unchanged to SetValue, which does any conversion to a
                    // rate.
                    _clockRateSv.SetValue(this, value);
                }
            }
        }

        public bool ClockRateIsWriteable
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }
                if (_clockRateSv == null)
                {
                    return false;
                }
                return _clockRateSv.AccessControlIsWriteable;
            }
        }

        public bool ClockRateIsReadable
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }
                if (_clockRateSv == null)
                {
                    return false;
                }
                return _clockRateSv.AccessControlIsReadable;
            }
        }

        /// <summary>
        /// Same handling as the global media clock id handler: Disposed nulls the field and Value
        /// announces ClockRate.
        /// </summary>
        private void _clockRateSv_SvChanged(object Sender, StateVariable sv, eSvChangeType type)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
            }

            switch (type)
            {
                case eSvChangeType.Disposed:
                    _clockRateSv = null;
                    break;

                case eSvChangeType.Value:
                    NotifyPropertyChanged(PROPERTY_LABEL_CLOCK_RATE);
                    break;
            }
        }

        public byte Priority
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }

                if (_prioritySv != null && _prioritySv.AccessControlIsReadable)
                {
                    return (byte)_prioritySv.Value;
                }

                return 0;
            }

            set
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }

                if (_prioritySv != null && PriorityIsWriteable)
                {
                    _prioritySv.SetValue(this, value);
                }
            }
        }

        public bool PriorityIsWriteable 
        {
            get 
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }
                if (_prioritySv == null)
                {
                    return false;
                }
                return _prioritySv.AccessControlIsWriteable; 
            }
        }

        public bool PriorityIsReadable
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }
                if (_prioritySv == null)
                {
                    return false;
                }
                return _prioritySv.AccessControlIsReadable;
            }
        }

        /// <summary>
        /// Disposed nulls the field and Value announces Priority; other change types are ignored.
        /// </summary>
        private void _prioritySv_SvChanged(object Sender, StateVariable sv, eSvChangeType type)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
            }

            switch (type)
            {
                case eSvChangeType.Disposed:
                    _prioritySv = null;
                    break;

                case eSvChangeType.Value:
                    NotifyPropertyChanged(PROPERTY_LABEL_PRIORITY);
                    break;
            }
        }

        /// <summary>
        /// Has no disposed check, so after Dispose this returns null instead of throwing.
        /// </summary>
        public SensorViewModelBase<byte> MediaClockMaster
        {
            get
            {
                return _mediaClockMaster;
            }
        }

        public SensorViewModelBase<byte> MediaClockLocked
        {
            get
            {
                return _mediaClockLocked;
            }
        }


        public ushort MasterAddress
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }

                if (_masterAddressSv != null && _masterAddressSv.AccessControlIsReadable)
                {
                    return (ushort)_masterAddressSv.Value;
                }

                return 0;
            }

            set
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }

                if (_masterAddressSv != null && MasterAddressIsWriteable)
                {
                    _masterAddressSv.SetValue(this, value);
                }
            }
        }

        public bool MasterAddressIsWriteable
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }
                if (_masterAddressSv == null)
                {
                    return false;
                }
                return _masterAddressSv.AccessControlIsWriteable;
            }
        }

        public bool MasterAddressIsReadable
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
                }
                if (_masterAddressSv == null)
                {
                    return false;
                }
                return _masterAddressSv.AccessControlIsReadable;
            }
        }

        /// <summary>
        /// Disposed nulls the field and Value announces MasterAddress; other change types are
        /// ignored.
        /// </summary>
        private void _masterAddressSv_SvChanged(object Sender, StateVariable sv, eSvChangeType type)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("AvbMediaClockManagerViewModel");
            }

            switch (type)
            {
                case eSvChangeType.Disposed:
                    _masterAddressSv = null;
                    break;

                case eSvChangeType.Value:
                    NotifyPropertyChanged(PROPERTY_LABEL_MASTER_ADDRESS);
                    break;
            }
        }

        /// <summary>
        /// Second and later calls return at once. Unsubscribes and releases each variable and
        /// disposes both sensors, then sets the flag. PropertyChanged handlers stay attached, but
        /// with the variables unsubscribed nothing raises them.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            if (_globalMediaClockIdSv != null)
            {
                _globalMediaClockIdSv.SvChanged -= new SvChangeHandler(_globalMediaClockIdSv_SvChanged);
                _globalMediaClockIdSv = null;
            }

            if (_clockRateSv != null)
            {
                _clockRateSv.SvChanged -= new SvChangeHandler(_clockRateSv_SvChanged);
                _clockRateSv = null;
            }

            if (_prioritySv != null)
            {
                _prioritySv.SvChanged -= new SvChangeHandler(_prioritySv_SvChanged);
                _prioritySv = null;
            }

            if (_mediaClockMaster != null)
            {
                _mediaClockMaster.Dispose();
                _mediaClockMaster = null;
            }

            if (_mediaClockLocked != null)
            {
                _mediaClockLocked.Dispose();
                _mediaClockLocked = null;
            }

            if (_masterAddressSv != null)
            {
                _masterAddressSv.SvChanged -= new SvChangeHandler(_masterAddressSv_SvChanged);
                _masterAddressSv = null;
            }

            _disposed = true;
        }

        /// <summary>
        /// Backing delegate and count of distinct handlers; the count decides when state variable
        /// subscriptions exist.
        /// </summary>
        private PropertyChangedEventHandler _propertyChanged;
        private int _propertyChangedCounter;

        /// <summary>
        /// Example: adding h1 makes the count 1 and subscribes; adding h1 again is ignored; adding
        /// h2 makes it 2; removing h1 makes it 1; removing h2 makes it 0 and unsubscribes. After
        /// Dispose, adding a first handler finds every variable null, so nothing is subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                if (_propertyChanged == null  || !_propertyChanged.GetInvocationList().Contains(value)) 
                {
                    _propertyChangedCounter++;
                    _propertyChanged += value; 
                    // Only the 0-to-1 transition attaches; later handlers share the existing
                    // subscriptions.
                    if (_propertyChangedCounter == 1)
                    {
                        SetSvSubscriptions(true);
                    }
                }
            }
            remove
            {
                if (_propertyChanged != null && _propertyChanged.GetInvocationList().Contains(value))
                {
                    _propertyChanged -= value;
                    _propertyChangedCounter--;
                    // Dropping the last handler detaches, so with no listeners this view model
                    // receives no state variable changes.
                    if (_propertyChangedCounter == 0)
                    {
                        SetSvSubscriptions(false);
                    }
                }
            }

        }

        /// <summary>
        /// Does nothing while nobody listens; otherwise raises the event with this object as
        /// sender.
        /// </summary>
        private void NotifyPropertyChanged(String propertyLabel)
        {
            if (_propertyChanged != null)
            {
                _propertyChanged(this, new PropertyChangedEventArgs(propertyLabel));

            }
        }
    }
}
