/*
 * Keeps per-node session state for discovery and keepalive in a dictionary keyed by node ID, and
 * every method takes a lock on that dictionary before it reads or changes an entry. SetDiscoInfo
 * is the only path that creates an entry; the other setters update an existing entry and otherwise
 * do nothing or log an error. Getters report a missing node through a false return, 0 or -1.
 * SetLastDiscoSent counts the keepalives sent, and once the count reaches 3 it drops the whole
 * session, while GetLocalSessionNo can reset that count. GetKeepaliveList picks the sessions on
 * one protocol that are due for another keepalive.
 */
using System;
using System.Collections.Generic;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.Networking
{
    /************************************************************************
     * CLASS: SessionList
     * 
     * Everything relating to session management (eg. discovery, keepalive)
     * 
     ***********************************************************************/
    public class SessionList
    {
        /// <summary>
        /// This dictionary is also the lock object, so SessionItem fields are only read or written
        /// while that lock is held.
        /// </summary>
        private Dictionary<ushort, SessionItem> _sessionList = new Dictionary<ushort, SessionItem>();

        /// <summary>
        /// Copies the stored discovery frame, network info and receiving protocol into the ref
        /// arguments; for a node with no session it returns false and leaves them as the caller
        /// passed them.
        /// </summary>
        internal bool GetDiscoInfo(ushort nodeID, ref IQFRAME remoteDiscoFrame, ref INetInfo remoteNetInfo, ref Protocol discoReceivedProtocol)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (!_sessionList.TryGetValue(nodeID, out sessionItem))
                    return false;
                
                remoteDiscoFrame = sessionItem.RemoteDiscoFrame;
                remoteNetInfo = sessionItem.RemoteNetInfo;
                discoReceivedProtocol = sessionItem.DiscoReceivedProtocol;
                return true;
            }
        }

        /// <summary>
        /// Overwrites the three discovery values of an existing session and keeps its session
        /// numbers, counters and route count. Otherwise it creates a new session whose other fields
        /// start at zero, with the last disco sent at DateTime.MinValue.
        /// </summary>
        internal void SetDiscoInfo(ushort nodeID, IQFRAME remoteDiscoFrame, INetInfo remoteNetInfo, Protocol discoReceivedProtocol)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (_sessionList.TryGetValue(nodeID, out sessionItem))
                {
                    sessionItem.RemoteDiscoFrame = remoteDiscoFrame;
                    sessionItem.RemoteNetInfo = remoteNetInfo;
                    sessionItem.DiscoReceivedProtocol = discoReceivedProtocol;
                }
                else
                {
                    sessionItem = new SessionItem(nodeID, remoteDiscoFrame, remoteNetInfo, discoReceivedProtocol);
                    _sessionList.Add(nodeID, sessionItem);
                }
            }
        }

        /// <summary>
        /// Returns false for an unknown node and leaves both ref arguments unchanged.
        /// </summary>
        public bool GetLastDiscoSent(ushort nodeID, ref DateTime lastDiscoSent, ref int discoSentCount)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (!_sessionList.TryGetValue(nodeID, out sessionItem))
                    return false;

                lastDiscoSent = sessionItem.LastDiscoSent;
                discoSentCount = sessionItem.DiscoSentCount;
                return true;
            }
        }

        /// <summary>
        /// Records a keepalive send; passing -1 as discoSentCount increments the stored count
        /// instead of replacing it.
        /// </summary>
        public void SetLastDiscoSent(ushort nodeID, DateTime lastDiscoSent, int discoSentCount)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (_sessionList.TryGetValue(nodeID, out sessionItem))
                {
                    sessionItem.LastDiscoSent = lastDiscoSent;
                    if (discoSentCount == -1)
                        sessionItem.DiscoSentCount++;
                    else
                        sessionItem.DiscoSentCount = discoSentCount;

                    // Example: a count of 2 and a call with -1 makes 3, so the session is removed
                    // and later lookups treat the node as unknown; an explicit count of 3 or more
                    // removes it as well. RemoveSession takes the same lock again, which works
                    // because Monitor locks are reentrant on one thread.
                    if (sessionItem.DiscoSentCount >= 3)
                    {
                        // Keepalives unanswered, so clear everything
                        RemoveSession(nodeID);
                    }
                }
                else
                {
                    // Unlike SetRemoteSessionNo and SetRemoteFlagMask, which ignore a missing node
                    // silently, this method logs it.
                    RenriRa.Log(nodeID, logType.Error, logCategory.VM, logPriority.Medium, DateTime.Now, "SetLastDiscoSent", "Node not found.");
                }
            }
        }

        /// <summary>
        /// Returns 0 for an unknown node, which cannot be told apart from a stored session number
        /// of 0.
        /// </summary>
        public ushort GetLocalSessionNo(ushort nodeID, bool clearUnansweredKeepaliveCount)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (!_sessionList.TryGetValue(nodeID, out sessionItem))
                    return 0;
                
                // After this reset to 0, three more calls to SetLastDiscoSent with -1 are needed
                // before the session is dropped.
                if (clearUnansweredKeepaliveCount)
                    ClearUnansweredKeepaliveCount(sessionItem);
                return sessionItem.LocalSessionNo;
            }
        }

        private static void ClearUnansweredKeepaliveCount(SessionItem session)
        {
            // Clear the disco count
            session.DiscoSentCount = 0;
        }

        /// <summary>
        /// Does not create a session, so SetDiscoInfo must have run for this node first; otherwise
        /// only an error is logged.
        /// </summary>
        public void SetLocalSessionNo(ushort nodeID, ushort localSessionNo)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (_sessionList.TryGetValue(nodeID, out sessionItem))
                    sessionItem.LocalSessionNo = localSessionNo;
                else
                    RenriRa.Log(nodeID, logType.Error, logCategory.VM, logPriority.Medium, DateTime.Now, "SetLocalSessionNo", "Node not found.");
            }
        }

        public ushort GetRemoteSessionNo(ushort nodeID)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (!_sessionList.TryGetValue(nodeID, out sessionItem))
                    return 0;  // 0 means no session info
                
                return sessionItem.RemoteSessionNo;
            }
        }

        /// <summary>
        /// An unknown node is ignored, with no log entry and no return value.
        /// </summary>
        public void SetRemoteSessionNo(ushort nodeID, ushort remoteSessionNo)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (_sessionList.TryGetValue(nodeID, out sessionItem))
                    sessionItem.RemoteSessionNo = remoteSessionNo;
            }
        }

        public ushort GetRemoteFlagMask(ushort nodeID)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (!_sessionList.TryGetValue(nodeID, out sessionItem))
                    return 0;  // 0 means no session info

                return sessionItem.RemoteFlagMask;
            }
        }

        public void SetRemoteFlagMask(ushort nodeID, ushort remoteFlagMask)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (_sessionList.TryGetValue(nodeID, out sessionItem))
                    sessionItem.RemoteFlagMask = remoteFlagMask;
            }
        }

        /// <summary>
        /// Returns true only if an entry existed; SetLastDiscoSent also calls it when the keepalive
        /// count reaches 3.
        /// </summary>
        public bool RemoveSession(ushort nodeID)
        {
            lock (_sessionList)
            {
                return _sessionList.Remove(nodeID);
            }
        }

        /// <summary>
        /// Clears every session at once, including route counts and keepalive counters.
        /// </summary>
        internal void RemoveAllSessions()
        {
            lock (_sessionList)
            {
                _sessionList.Clear();
            }
        }

        /// <summary>
        /// Returns -1, not 0, for an unknown node, so callers can tell no session apart from a
        /// session with zero routes.
        /// </summary>
        public int GetNumberRoutesForSession(ushort nodeID)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (_sessionList.TryGetValue(nodeID, out sessionItem))
                    return sessionItem.NumberRoutes;
            }

            return -1;
        }

        /// <summary>
        /// None of the route-count updaters creates a session; each returns false when the node has
        /// none.
        /// </summary>
        public bool IncNumberRoutesForSession(ushort nodeID)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (_sessionList.TryGetValue(nodeID, out sessionItem))
                {
                    sessionItem.NumberRoutes++;
                    return true;
                }
            }

            return false;
        }

        public bool DecNumberRoutesForSession(ushort nodeID)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (_sessionList.TryGetValue(nodeID, out sessionItem))
                {
                    sessionItem.NumberRoutes--;
                    return true;
                }
            }

            return false;
        }

        public bool SetNumberRoutesForSession(ushort nodeID, int numberRoutes)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (_sessionList.TryGetValue(nodeID, out sessionItem))
                {
                    sessionItem.NumberRoutes = numberRoutes;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds numberRoutes to the current count, so a negative argument lowers it.
        /// </summary>
        public bool IncNumberRoutesForSession(ushort nodeID, int numberRoutes)
        {
            lock (_sessionList)
            {
                SessionItem sessionItem = null;
                if (_sessionList.TryGetValue(nodeID, out sessionItem))
                {
                    sessionItem.NumberRoutes += numberRoutes;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a new list of node IDs that need a keepalive on prot, so callers can use it after
        /// the lock is released.
        /// </summary>
        internal List<ushort> GetKeepaliveList(Protocol prot)
        {
            // Read once before locking so that every session is compared against the same instant.
            DateTime now = DateTime.Now;
            List<ushort> keepaliveList = new List<ushort>();
            
            lock (_sessionList)
            {
                foreach (SessionItem session in _sessionList.Values)
                {
                    // Casting to object forces a reference comparison, so only sessions whose
                    // discovery arrived through this exact protocol instance count; sessions with
                    // any routes are skipped.
                    if ((object)session.DiscoReceivedProtocol == (object)prot && session.NumberRoutes == 0)
                    {
                        // A session is due when more than 10 seconds have passed since the last
                        // send: sent at t, it is listed at t+11s but not at t+9s. A session never
                        // sent to still holds DateTime.MinValue and is listed at once.
                        if (session.LastDiscoSent.AddSeconds(10) < now)
                        {
                            keepaliveList.Add(session.NodeID);
                        }
                    }
                }
            }

            return keepaliveList;
        }

        #region Private Class
        /// <summary>
        /// Record for one node's session; it has no locking of its own and relies on the outer
        /// class holding the lock on _sessionList.
        /// </summary>
        private class SessionItem
        {
            private ushort _nodeID;
            private ushort _localSessionNo = 0;
            private ushort _remoteSessionNo = 0;
            private ushort _remoteFlagMask = 0;
            private IQFRAME _remoteDiscoFrame;
            private INetInfo _remoteNetInfo;
            /// <summary>
            /// MinValue marks that no keepalive has been sent yet, which makes GetKeepaliveList
            /// treat the session as due.
            /// </summary>
            private DateTime _lastDiscoSent = DateTime.MinValue;
            /// <summary>
            /// Count of unanswered keepalives, which SetLastDiscoSent compares with 3.
            /// </summary>
            private int _discoSentCount = 0;
            private Protocol _discoReceivedProtocol;
            /// <summary>
            /// Route count; GetKeepaliveList only considers sessions where this is 0.
            /// </summary>
            private int _numberRoutes = 0;

            internal SessionItem(ushort nodeID, IQFRAME remoteDiscoFrame, INetInfo remoteNetInfo, Protocol discoReceivedProtocol)
            {
                _nodeID = nodeID;
                _remoteDiscoFrame = remoteDiscoFrame;
                _remoteNetInfo = remoteNetInfo;
                _discoReceivedProtocol = discoReceivedProtocol;
            }
            
            #region Properties
            public ushort NodeID { get { return _nodeID; } }

            internal ushort LocalSessionNo { 
                get { return _localSessionNo; }
                set { _localSessionNo = value; }
            }

            internal ushort RemoteSessionNo {
                get { return _remoteSessionNo; }
                set { _remoteSessionNo = value; }
            }

            internal ushort RemoteFlagMask {
                get { return _remoteFlagMask; }
                set { _remoteFlagMask = value; }
            }

            internal IQFRAME RemoteDiscoFrame {
                get { return _remoteDiscoFrame; }
                set { _remoteDiscoFrame = value; }
            }

            internal INetInfo RemoteNetInfo {
                get { return _remoteNetInfo; }
                set { _remoteNetInfo = value; }
            }

            internal DateTime LastDiscoSent {
                get { return _lastDiscoSent; }
                set { _lastDiscoSent = value; }
            }

            internal int DiscoSentCount {
                get { return _discoSentCount; }
                set { _discoSentCount = value; }
            }

            internal Protocol DiscoReceivedProtocol {
                get { return _discoReceivedProtocol; }
                set { _discoReceivedProtocol = value; }
            }

            internal int NumberRoutes {
                get { return _numberRoutes; }
                set { _numberRoutes = value; }
            }
            #endregion
        }
        #endregion
    }
}
