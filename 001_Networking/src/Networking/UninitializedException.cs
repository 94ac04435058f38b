using System;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// A value needed to build or read a message was not set.
    /// </summary>
    public class UninitializedException : Exception
    {
        public UninitializedException(string message) : base(message)
        {
        }
    }
}
