using System;
using System.Collections.Generic;

using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Storage.Interfaces;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Queue item that removes the listed presets from one device. Its Operation is always Delete.
    /// </summary>
    public class DeletePPOperation : IPPQueueItem
    {
        #region Members
        //////////////////////////////////////////////////////////////////////////
        private List<PresetDescriptor> _presetsToRemove;
        #endregion

        #region Constructors
        //////////////////////////////////////////////////////////////////////////
        public DeletePPOperation(UInt16 device, List<PresetDescriptor> removePresets)
        {
            DeviceId = device;
            // Only this constructor sets Operation, so it stays Delete for the lifetime of the
            // object.
            Operation = OperatorType.Delete;
            // The caller's list is stored as is, so AddOperands appends to that same list.
            _presetsToRemove = removePresets;
        }
        #endregion

        #region IPPQueueItem Members

        /// <summary>
        /// Delete operation type.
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
        /// List of PresetDescriptor objects to perfrom operation on.
        /// </summary>
        public object Operand // System.Object, as IPPQueueItem has it
        {
            get { return _presetsToRemove; }
        }

        /// <summary>
        /// Method allows you to add additional operands to the operation.
        /// </summary>
        /// <param name="operands">
        /// PresetDescriptor objects to add to this operation.
        /// </param>
        public void AddOperands(object operands) // System.Object, as IPPQueueItem has it
        {
            // Must cast to derived object
            List<PresetDescriptor> operandPresets =
                (operands as List<PresetDescriptor>);
            // A null argument, or anything that is not a List<PresetDescriptor>, is ignored
            // without error.
            if (operandPresets != null)
            {
                // Copy and add new preset descriptors to verified list.
                foreach (PresetDescriptor descriptor in operandPresets)
                {
                    // New descriptors go after the existing ones. Duplicates are not filtered out.
                    _presetsToRemove.Add(descriptor);
                }
            }
        }
        #endregion
    }
}
