using System;
using System.Linq;
using System.ComponentModel;

namespace TELTANEX.VALRIBEX.Storage.AVB
{
    /// <summary>
    /// This class is intended to be used as a state variable wrapper to be used within
    /// the various sensor View Models. No functionality will be added directly to this
    /// class as it will not be used in its pure form. The only class that should be using
    /// will be any class that derives from this one.
    /// </summary>
    public class SensorViewModelBase<Type> : INotifyPropertyChanged
    {
        private const string CLASS_NAME = "SensorViewModelBase";
        private StateVariable _sensorSv;
        private PropertyChangedEventHandler _propertyChanged;
        private int _propertyChangedCounter;
        private bool _disposed;

        public SensorViewModelBase(StateVariable sensorSv)
        {
            this._sensorSv = sensorSv;
        }

        private void SensorSv_SvChanged(object Sender, StateVariable sv, eSvChangeType type)
        {
            switch(type) {
                case eSvChangeType.Disposed:
                    this._sensorSv.SvChanged -= this.SensorSv_SvChanged;
                    this._sensorSv = null;
                    break;
                case eSvChangeType.Value:
                    this.NotifyPropertyChanged("Value");
                    break;
            }
        }

        private void UpdateSensorSubscription(bool attach)
        {
            if (this._sensorSv != null)
            {
                this._sensorSv.SvChanged -= this.SensorSv_SvChanged;
                if (attach)
                {
                    this._sensorSv.SvChanged += this.SensorSv_SvChanged;
                }
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if(_propertyChanged != null) {
                this._propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Gets the value for this sensor.
        /// </summary>
        public Type Value
        {
            get {
                Type newValue = default(Type);
                try {
                    if(this._sensorSv.AccessControlIsReadable) {
                        newValue = (Type)this._sensorSv.Value;
                    }
                    else {
                        newValue = (Type)this._sensorSv.DefaultValue;
                    }
                }
                catch {
                }
                return newValue;
            }
        }

        /// <summary>
        /// Returns if this value can be written to
        /// </summary>
        public bool IsWriteable {
            get {
                return this._sensorSv.AccessControlIsWriteable;
            }
        }

        /// <summary>
        /// Returns if this value can be read from
        /// </summary>
        public bool IsReadable {
            get {
                return this._sensorSv.AccessControlIsReadable;
            }
        }
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged
        {
            add 
            { 
                if((this._propertyChanged == null || !this._propertyChanged.GetInvocationList().Contains(value)))
                {
                    this._propertyChangedCounter++;
                    this._propertyChanged += value;

                    // Just added the first listener, so start listening to the sensor.
                    if(this._propertyChangedCounter == 1)
                    {
                        this.UpdateSensorSubscription(true);
                    }
                }
            }
            remove 
            { 
                if(this._propertyChanged != null && this._propertyChanged.GetInvocationList().Contains(value)) {
                    this._propertyChanged -= value;
                    this._propertyChangedCounter--;

                    if (this._propertyChangedCounter == 0)
                    {
                        this.UpdateSensorSubscription(false);
                    }
                }
            }
        }

        #endregion

        #region IDispoable Implementation
        /// <summary>
        /// Dispose all internal state for this sensor
        /// </summary>
        public virtual void Dispose() {
            if(this._disposed) {
                return;
            }
            this.UpdateSensorSubscription(false);
            this._disposed = true;
        }
        #endregion
    }
}
