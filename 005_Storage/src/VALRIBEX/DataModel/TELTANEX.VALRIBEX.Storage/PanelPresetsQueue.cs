using System;
using System.Collections.Generic;
using System.Linq;
using TELTANEX.VALRIBEX.Storage.Interfaces;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Represents the current state of the panel preset queue.
    /// </summary>
    public class PanelPresetQueue
    {
        private Queue<IPPQueueItem> _queue;

        /// <summary>
        /// Initializes a new instance of the <see cref="PanelPresetQueue"/> class.
        /// </summary>
        public PanelPresetQueue()
        {
            _queue = new Queue<IPPQueueItem>();
        }

        /// <summary>
        /// Gets the count of the queue
        /// </summary>
        public int Count
        {
            get { return _queue.Count; }
        }

        /// <summary>
        /// Adds an operation to the Queue
        /// If possible, merges the incoming operation into the existing operand set for preceeding operations.
        /// </summary>
        /// <param name="newOp"></param>
        public void Enqueue(IPPQueueItem newOp)
        {
            List<IPPQueueItem> localQueue = new List<IPPQueueItem>(_queue.ToArray());

            // Since newOp will go to the end of the queue, the newOp operand set
            // can potentially absorb preceeding ops of the same type.

            IEnumerable<IPPQueueItem> targetOps = from opr in _queue
                                                  where opr.DeviceId.Equals(newOp.DeviceId) &&
                                                    opr.Operation.Equals(newOp.Operation)
                                                  select opr;
            foreach(IPPQueueItem preceeder in targetOps)
            {
                newOp.AddOperands(preceeder.Operand);
                localQueue.Remove(preceeder);
            }

            // Replace queue with updated queue
            if (localQueue.Count != _queue.Count)
            {
                _queue.Clear();
                _queue = new Queue<IPPQueueItem>(localQueue);
            }
            _queue.Enqueue(newOp);
        }

        /// <summary>
        /// Gets the item that is next to be dequeued.
        /// </summary>
        /// <returns>The first item on the queue.</returns>
        public IPPQueueItem Dequeue()
        {
            return _queue.Dequeue();
        }

        /// <summary>
        /// Predicates whether the preset queue has operations pending for the device with the argued Id
        /// </summary>
        /// <param name="deviceId">The device Id to check for</param>
        /// <returns>True if there are presets queued for the device, false otherwise.</returns>
        internal bool HasOperationsForId(ushort deviceId)
        {
            List<IPPQueueItem> queue = new List<IPPQueueItem>(_queue.ToArray());
            return queue.Exists(op => (op.DeviceId.Equals(deviceId)));
        }

        /// <summary>
        /// Clears the queue.  This drains the _queue contents.
        /// </summary>
        internal void Clear()
        {
            _queue.Clear();
        }
    }
}
