using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace TELTANEX.VALRIBEX.Utils
{
    /// <summary>
    /// Venue files and the event log are written in one culture whatever the user's culture is:
    /// Push switches the calling thread to it, Pop gives the thread back the culture it had.
    /// </summary>
    public static class TeltaNexCulture
    {
        [System.ThreadStatic]
        private static Stack<CultureInfo> _pushed;

        public static void PushSerializationVenueCulture()
        {
            if (_pushed == null)
            {
                _pushed = new Stack<CultureInfo>();
            }
            _pushed.Push(Thread.CurrentThread.CurrentCulture);
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public static void PopVenueCulture()
        {
            if (_pushed != null && _pushed.Count > 0)
            {
                Thread.CurrentThread.CurrentCulture = _pushed.Pop();
            }
        }
    }
}
