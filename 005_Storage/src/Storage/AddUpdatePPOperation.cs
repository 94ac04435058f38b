using System;
using System.Collections.Generic;

using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Storage.Interfaces;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// This class represents an object that can be put on the queue for
    /// addition or updating of presets on a device.
    /// </summary>
    public class AddUpdatePPOperation : IPPQueueItem
    {
        #region Members
        //////////////////////////////////////////////////////////////////////////
        private List<PanelPreset> _presets;
        /// <summary>
        /// Counts the presets taken in through AddOperands, which is also the index where the next
        /// absorbed preset is inserted.
        /// </summary>
        private int _absorbed; // operands of preceding operations go before this operation's own
        #endregion

        #region Constructors
        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Constructor for queueing up operations to perform on shared memory
        /// panel presets for a device.
        /// </summary>
        /// <param name="type">eQOpType 
        /// (could be either update or add) </param>
        /// <param name="device">uint device</param>
        /// <param name="presets">list of PanelPreset objects</param>
        public AddUpdatePPOperation(OperatorType type, UInt16 device, List<PanelPreset> presets)
        {
            DeviceId = device;
            // The caller's list is stored as is, not copied, so AddOperands inserts into that same
            // list.
            _presets = presets;
            Operation = type;
        }

        /// <summary>
        /// Constructor for queueing up operations to perform on shared memory
        /// panel presets for a device. This constructor takes a single preset.
        /// </summary>
        /// <param name="type">eQOpType 
        /// (could be either update or add) </param>
        /// <param name="device">uint device</param>
        /// <param name="preset">panel preset</param>
        public AddUpdatePPOperation(OperatorType type, UInt16 device, PanelPreset preset)
            : this(type, device, new List<PanelPreset>() { preset })
        {
        }
        #endregion

        #region IPPQueueItem Members

        /// <summary>
        /// Update or Add operation type.
        /// </summary>
        public OperatorType Operation
        {
            get;
            private set;
        }

        /// <summary>
        /// Numeric value for HiQnet address of device to perform operation on.
        /// </summary>
        public UInt16 DeviceId
        {
            get;
            private set;
        }

        /// <summary>
        /// List of PanelPreset objects to perfrom operation on.
        /// </summary>
        public object Operand
        {
            get { return _presets; }
        }

        /// <summary>
        /// Method allows you to add additional operands to the operation.
        /// </summary>
        /// <param name="operands">
        /// PanelPreset objects to add to this operation.
        /// </param>
        public void AddOperands(object operands) // System.Object, as IPPQueueItem has it
        {
            // Must cast to derived object
            List<PanelPreset> operandPresets = (operands as List<PanelPreset>);
            // A null argument, or anything that is not a List<PanelPreset>, is ignored without
            // error. Passing this operation's own Operand would change the list while it is being
            // enumerated, and List throws on that.
            if (operandPresets != null)
            {
                // Copy and add new panel presets to verified list.
                foreach (PanelPreset newPreset in operandPresets)
                {
                    // Absorbed presets keep their order and stay ahead of this operation's own.
                    // Starting from [A,B], adding [X,Y] gives [X,Y,A,B], and adding [Z] after that
                    // gives [X,Y,Z,A,B].
                    _presets.Insert(_absorbed++, newPreset);
                }
            }
        }
        #endregion
    }
}
