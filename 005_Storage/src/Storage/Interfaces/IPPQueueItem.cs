namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// Queue operations
    /// </summary>
    public enum OperatorType : uint
    {
        /// <summary>
        /// None is 0, so an unset OperatorType field reads as no operation.
        /// </summary>
        None = 0,
        Add = 1,
        Update = 2,
        Delete = 3
    }

    /// <summary>
    /// An item in the panel preset queue
    /// </summary>
    public interface IPPQueueItem
    {
        OperatorType Operation { get; }
        ushort DeviceId { get; }
        /// <summary>
        /// Typed as object. What it holds depends on Operation.
        /// </summary>
        object Operand { get; }
        void AddOperands(object operands);
    }
}
