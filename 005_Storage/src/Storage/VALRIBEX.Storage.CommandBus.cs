/*
 * Holds a value pairing of an object ID with an SVID, plus a single lazily created command bus
 * that forwards a named command and its arguments to root nodes, skipping the node at the sender's
 * address and any node that does not accept messages from the sender's class name.
 */
namespace TELTANEX.VALRIBEX.Storage
{
    #region imports

    using System;

    #endregion

    public struct BuddyInfo
    {
        #region Members

        public int SVID;
        public uint ObjectID;

        #endregion

        #region Constructors

        public BuddyInfo(uint objectID, int svID)
        {
            SVID = svID; ObjectID = objectID;
        }

        #endregion
    }

    class CommandBus
    {
        #region Members

        private static CommandBus _instance = null;

        #endregion

        #region Properties

        internal static CommandBus Instance
        {
            get
            {
                // The bus is created on first access and reused for every later call.
                if (_instance == null) _instance = new CommandBus();
                return _instance;
            }
        }

        #endregion

        #region Methods

        internal void SendCommand(ushort senderAddress, String senderClassName, string cmd, params object[] args)
        {
            foreach (Node node in NodeCollectionManager.Instance.RootNodeCollection)
            {
                // Nodes are visited in collection order, and each node is checked on its own.
                if (node.Address != senderAddress && node.AcceptsMessagesFrom(senderClassName))
                {
                    node.Execute(cmd, args);
                }
            }
        }

        #endregion
    }
}
