using System;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// A value's type does not fit the HiQnet data type it is read or written as.
    /// </summary>
    public class InvalidTypeException : Exception
    {
        /// <summary>
        /// Carries only the message; no inner exception is kept.
        /// </summary>
        public InvalidTypeException(string message) : base(message)
        {
        }
    }
}
