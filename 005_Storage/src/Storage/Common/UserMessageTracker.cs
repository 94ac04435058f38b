using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// 
    /// This class tracks wether a particular type of message has been shown to the user during
    /// the life of a Storage context instance.
    /// 
    /// To add new user messages, add bools to the array in UMT_Messages and modify
    /// WasMessageShown() and SetShownMessageState() for any additional constraints (node address, user preferences, etc)
    /// 
    /// </summary>
    public class UserMessageTracker
    {
        /// <summary>
        /// ADD NEW USER MESSAGES HERE
        /// </summary>
        public enum UMT_Messages 
        {
            MESSAGE_FLASH,
            MESSAGE_REBOOT,
            MESSAGE_END
        }

        /// <summary>
        /// Hold info for each node that flags what user messages have been shown
        /// </summary>
        private Hashtable messageHash;

        #region Public Methods
        public UserMessageTracker()
        {
            messageHash = new Hashtable();
        }

        /// <summary>
        /// Checks if a particular message has or has not been shown to the user.
        /// </summary>
        public bool WasMessageShown(UInt16 node, UserMessageTracker.UMT_Messages message)
        {
            bool[] nodeMessageState = (bool[])messageHash[node.ToString()];
            if (nodeMessageState != null)
                return nodeMessageState[(int)message];

            return false;
        }

        /// <summary>
        /// Sets wether a particular message has been shown to the user during the life of the context instance.
        /// </summary>
        public void SetShownMessageState(UInt16 node, UMT_Messages message, bool newState )
        {
            bool[] nodeMessageState = (bool[])messageHash[node.ToString()];

            if (nodeMessageState == null)
            {
                nodeMessageState = new bool[(int)UserMessageTracker.UMT_Messages.MESSAGE_END];
                messageHash.Add(node.ToString(), nodeMessageState);
            }

            nodeMessageState[(int)message] = newState;

            return;
        }

        #endregion
    }
}
