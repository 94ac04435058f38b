/*
 * Base for transports that move IQFRAME objects through two FIFO queues. InboundPut and InboundGet
 * serve frames arriving for this node, while SendFrame, OutboundPut and OutboundGet serve frames
 * leaving it. Each queue is guarded by a lock on the queue object itself, and each has a
 * ManualResetEvent that is set when a frame is enqueued and reset when the queue empties. Consumer
 * threads can therefore wait on the event and then drain the queue with the Get methods, which
 * return null rather than block. Setting _Stopping makes both Put methods drop frames, and
 * subclasses supply start, stop and network queries.
 */
using System;
using System.Collections;
using System.Threading;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Protocol provides the neccessary methods for sending and receiving
    /// raw IQFRAMEs.  Extending classes should provide more robust methods
    /// for communicating directly with an iQ Edison device.  
    /// </summary>
    public abstract class Protocol
    {
        #region Event Declarations

        public delegate void NetworkMessageHandler(NetMsgTypes MsgType, string s);

        public delegate void DuplicateConnectionDetectedHandler(ushort nodeId);
        /// <summary>
        /// Backing delegate for DuplicateConnectionDetected; the event accessors change it only
        /// through the compare-and-swap loops below.
        /// </summary>
        private DuplicateConnectionDetectedHandler l;
        public virtual event DuplicateConnectionDetectedHandler DuplicateConnectionDetected
        {
            // Lock-free subscribe: the handler is combined with a snapshot of the field, and the
            // loop retries if another thread changed the field before CompareExchange stored the
            // result, so no concurrent add or remove is lost.
            add
            {
                DuplicateConnectionDetectedHandler prior;
                DuplicateConnectionDetectedHandler updated;
                do
                {
                    prior = l;
                    updated = (DuplicateConnectionDetectedHandler)System.Delegate.Combine(prior, value);
                } while ((object)prior != (object)System.Threading.Interlocked.CompareExchange
                            <DuplicateConnectionDetectedHandler>(ref l, updated, prior));
            }
            remove
            {
                DuplicateConnectionDetectedHandler prior;
                DuplicateConnectionDetectedHandler updated;
                do
                {
                    prior = l;
                    updated = (DuplicateConnectionDetectedHandler)System.Delegate.Remove(prior, value);
                } while ((object)prior != (object)System.Threading.Interlocked.CompareExchange
                            <DuplicateConnectionDetectedHandler>(ref l, updated, prior));
            }
        }

        #endregion

        #region Attributes

        protected IPhyStream _PhyStream;
        protected IPhy _Phy;
        /// <summary>
        /// While true, InboundPut and OutboundPut return without queuing anything.
        /// </summary>
        protected bool _Stopping = false;

        protected System.Collections.Queue _InboundQ = new System.Collections.Queue();
        protected System.Collections.Queue _OutboundQ = new System.Collections.Queue();
        /// <summary>
        /// The methods here keep this event set while its queue holds frames and reset once the
        /// queue is empty, because every change to the queue and its event happens under the
        /// queue's lock.
        /// </summary>
        private System.Threading.ManualResetEvent _inboundAddedEvent = new ManualResetEvent(false);
        private System.Threading.ManualResetEvent _outboundAddedEvent = new ManualResetEvent(false);
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public Protocol()
        {
        }
        #endregion

        //Event that is signaled when an inbound frame is added to the queue
        public ManualResetEvent InboundAddedEvent
        {
            get
            {
                return _inboundAddedEvent;
            }
        }

        //Event that is signaled when an outbound frame is added to the queue
        public ManualResetEvent OutboundAddedEvent
        {
            get
            {
                return _outboundAddedEvent;
            }
        }

        #region Properties

        public IPhyStream PhyStream {
            get { return _PhyStream; }
            set { _PhyStream = value; }
                                    }
        public IPhy Phy {
            get { return _Phy; }
            set { _Phy = value; }
                        }
        #endregion

        #region Public Methods

        public void SendFrame(IQFRAME Frame)
        {
            OutboundPut(Frame);
        }

        /// <summary>
        /// Non-blocking; returns null when the inbound queue is empty.
        /// </summary>
        public IQFRAME ReceiveFrame()
        {
            return this.InboundGet();
        }

        public abstract bool Start(Hashtable startupParams);

        public abstract bool Stop();

        public abstract INetInfo GetNetInfo(ushort nodeAddr);

        public abstract NETWORK_ID GetNetworkType();

		public abstract UInt32 GetMaxPayload(UInt16 nodeAddress);

        public abstract GUID_BLOCK_TYPE GetGuidForNode(UInt16 nodeAddress);

        public abstract void SetDeviceNoOffline(bool enabled);
        #endregion

        #region Private Methods

        /// <summary>
        /// Clears each queue and resets its event under that queue's lock, so the events again
        /// match the now-empty queues.
        /// </summary>
        protected void FreeAllQueues()
        {
            lock (_InboundQ)
            {
                _InboundQ.Clear();
                _inboundAddedEvent.Reset();
            }
            lock (_OutboundQ)
            {
                _OutboundQ.Clear();
                _outboundAddedEvent.Reset();
            }
        }

        //Inbound queue is a queue of IQFRAMEs that are destined for this
        //node.
        protected int InboundCount
        {
            get
            {
                int result;
                lock (_InboundQ)
                {
                    result = _InboundQ.Count;
                }
                return result;
            }
        }

        public void InboundPut(IQFRAME Frame)
        {
            if (_Stopping)
                return;

            // A hop count of zero is replaced with 5 before queuing; any other value passes
            // through unchanged.
            if (Frame.Header.HopCount == 0)
            {
                Frame.Header.HopCount = 5;
            }

            // Frames put through a GUIProtocol are always marked routable; for every other
            // protocol, Router decides.
            if (this is GUIProtocol)
            {
                Frame.doNotRoute = false;
            }
            else
            {
                Frame.doNotRoute = !Router.isFrameRoutable(Frame);
            }

            lock (_InboundQ)
            {
                _InboundQ.Enqueue(Frame);
                _inboundAddedEvent.Set();
            }
        }

        protected IQFRAME InboundGet()
        {
            IQFRAME result;
            lock (_InboundQ)
            {
                if (_InboundQ.Count <= 0)
                    return null;
                else
                {
                    result = (IQFRAME)_InboundQ.Dequeue();
                    // Resets only when the last frame leaves, so the event stays signaled while
                    // frames remain and a waiter woken once can keep draining.
                    if (_InboundQ.Count == 0)
                    {
                        _inboundAddedEvent.Reset();                        
                    }
                    return result;
                }                
            }
        }

        //Outbound queue is queue of IQFRAMEs that are destined for other
        //nodes.  These will be handled by the Messaging routines.
        protected int OutboundCount
        {
            get
            {
                int result;
                lock (_OutboundQ)
                {
                    result = _OutboundQ.Count;
                }
                return result;
            }
        }

        /// <summary>
        /// Virtual so subclasses can change how outbound frames are queued; SendFrame reaches the
        /// queue through this method.
        /// </summary>
        protected virtual void OutboundPut(IQFRAME Frame)
        {
            if (_Stopping)
                return;

            lock (_OutboundQ)
            {
                _OutboundQ.Enqueue(Frame);
                _outboundAddedEvent.Set();
            }
        }

        /// <summary>
        /// Same pattern as InboundGet: returns null when empty, and resets the event after the last
        /// frame is removed.
        /// </summary>
        public virtual IQFRAME OutboundGet()
        {
            IQFRAME result;
            lock (_OutboundQ)
            {
                if (_OutboundQ.Count <= 0)
                    return null;
                else
                {
                    result = (IQFRAME)_OutboundQ.Dequeue();
                    if (_OutboundQ.Count == 0)
                    {
                        _outboundAddedEvent.Reset();
                    }
                    return result;
                }                

            }
        }
        #endregion
    }
}
