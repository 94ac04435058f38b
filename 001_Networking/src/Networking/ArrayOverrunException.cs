using System;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// A message was read or written past the end of its byte array.
    /// </summary>
    public class ArrayOverrunException : Exception
    {
        public ArrayOverrunException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
