using System;
using System.ComponentModel;

namespace TELTANEX.VALRIBEX.Storage.AVB
{
    /// <summary>
    /// Base of the talker and listener streams the stream factories make: a stream is kept in the device's stream
    /// state variable as bytes; whenever that value changes (set here or by the device) the stream reads it again
    /// (FromByteArray) and tells its listeners.
    /// </summary>
    public abstract class AvbStreamBase : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Kept so the handler can be detached when the variable is replaced and on Dispose.
        /// </summary>
        private StateVariable _streamSv;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The state variable holding the stream's bytes; setting it reads them.
        /// </summary>
        public StateVariable StreamSv
        {
            get { return _streamSv; }
            protected set
            {
                // Detach from the old variable first, so its later changes no longer rewrite this
                // stream.
                if (_streamSv != null)
                    _streamSv.SvChanged -= StreamSv_SvChanged;
                _streamSv = value;
                if (_streamSv != null)
                {
                    _streamSv.SvChanged += StreamSv_SvChanged;
                    // Reads the current bytes at once, so the stream is filled before any change
                    // event. A value that is not a byte[] arrives as null, so FromByteArray must
                    // accept null.
                    FromByteArray(_streamSv.Value as byte[]);
                }
            }
        }

        public Interfaces.IAvbStreamState State { get; protected set; }

        protected abstract void FromByteArray(byte[] array);

        private void StreamSv_SvChanged(object Sender, StateVariable sv, eSvChangeType type)
        {
            switch (type)
            {
                case eSvChangeType.Value:
                    FromByteArray(sv.Value as byte[]);
                    break;

                case eSvChangeType.Disposed:
                    // Only the subscription goes; _streamSv still refers to the disposed variable.
                    sv.SvChanged -= StreamSv_SvChanged;
                    break;
            }
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            // Copied to a local so that a handler removed on another thread between the test and
            // the call cannot leave null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A stream ID (the talker's MAC address and a unique ID) as its eight bytes in network order.
        /// </summary>
        protected static string ConvertStreamIdToString(ulong streamId)
        {
            // BitConverter writes in host order, which is little-endian on x86 and x64. Reversing
            // gives network order: 0x0011223344556677 prints as "00-11-22-33-44-55-66-77".
            byte[] b = BitConverter.GetBytes(streamId);
            Array.Reverse(b);
            return BitConverter.ToString(b);
        }

        /// <summary>
        /// A stream destination address (a multicast MAC address) as its six bytes in network order.
        /// </summary>
        protected static string ConvertStreamDaToString(ulong streamDa)
        {
            byte[] b = BitConverter.GetBytes(streamDa);
            Array.Reverse(b);
            // After the reversal the two highest bytes come first and are skipped, whatever they
            // hold. 0x0000AABBCCDDEEFF prints as "AA-BB-CC-DD-EE-FF".
            return BitConverter.ToString(b, 2);
        }

        /// <summary>
        /// An override must call this, or the handler stays on the state variable and State is not
        /// disposed.
        /// </summary>
        public virtual void Dispose()
        {
            if (_streamSv != null)
                _streamSv.SvChanged -= StreamSv_SvChanged;
            if (State != null)
                State.Dispose();
        }
    }
}
