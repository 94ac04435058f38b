using System;
using System.Collections.Generic;
using System.Linq;
using TELTANEX.VALRIBEX.Storage.Interfaces;

namespace TELTANEX.VALRIBEX.Storage.AVB
{
    /// <summary>
    /// Contains utility functions that operate over or with objects that
    /// implement Ethernet AV services/interfaces
    /// </summary>
    public class EthernetAVUtilities
    {
        /// <summary>
        /// Tears all the strems and dependent channel streams down.
        /// </summary>
        /// <param name="avbNodeList">The AVB node list - this comes from the node collection manager.</param>
        /// <param name="stream">The stream that will be used to root the teardown.</param>
        public static void TearDownStreamAndDependents(List<IEthernetAVB> avbNodeList,IAvbListenerStream stream)
        {
            if(avbNodeList == null || avbNodeList.Count == 0 ||
                  stream == null || !stream.IsConfigured)
            {
                return;
            }

            // We need to find the AVB object that contains this
            // listener stream.  Remove the stream and dependent channel streams
            ushort talkerNodeId = stream.TalkerNodeId;
            ulong streamId = stream.StreamId;


            IEthernetAVB parentAVB = (from x in avbNodeList
                                      where x.ListenerStreams.Contains(stream)
                                      select x).FirstOrDefault();
            if(parentAVB != null)
            {
                // clear the (dependent channel stream) group containing stream
                // NOTE:  It is OK to call ClearStreamAndDependentChannels with a
                // stream that has not been configured - it returns immediately if the stream
                // is not configured.
                parentAVB.ClearStreamAndDependentChannels(stream);
            }
            // we need to locate the talker node & listener stream
            ClearTalkerStreamIfNoListeners(avbNodeList,talkerNodeId,streamId);

        }

        public static void ClearTalkerStreamIfNoListeners(List<IEthernetAVB> avbNodeList, ushort nodeId, ulong streamId)
        {
            // if there are no listening nodes remaining with this
            // streamId, we need to reset the talker node as well --
            // otherwise it will assume the state of a listener the
            // next time it is used or rebooted.

            // check for listener stream
            bool listenerStreamFound = avbNodeList.Exists(x =>
                (x.ListenerStreams.FirstOrDefault(y => y.StreamId == streamId) != null));

            if(listenerStreamFound == false)
            {
                // no listener found - we need to locate the talker and
                // clear it.
                IEthernetAVB talker = avbNodeList.FirstOrDefault(x =>
                    (x.TalkerStreams.FirstOrDefault(y => (y.IsConfigured && y.StreamId == streamId)) != null));

                if(talker != null)
                {
                    // talker found
                    IAvbTalkerStream talkerStream = talker.TalkerStreams.FirstOrDefault(y =>
                        y.IsConfigured && y.StreamId == streamId);
                    if (talkerStream != null)
                    {
                        talkerStream.Clear();
                    }
                }

            }

        }

        /// <summary>
        /// Tears all the strems and dependent channel streams down.
        /// </summary>
        /// <param name="avbNodeList">The AVB node list - this comes from the node collection manager.</param>
        /// <param name="talkerStream">The stream that will be used to root the teardown.</param>
        public static void TearDownStreamAndDependents(List<IEthernetAVB> avbNodeList, IAvbTalkerStream talkerStream)
        {
            if (avbNodeList == null || avbNodeList.Count == 0 ||
                  talkerStream == null || !talkerStream.IsConfigured)
            {
                return;
            }

            foreach (IEthernetAVB node in avbNodeList)
            {
                foreach (IAvbListenerStream stream in
                    node.ListenerStreams.Where(x=>(x.IsConfigured && x.StreamId == talkerStream.StreamId)))
                {
                    node.ClearStreamAndDependentChannels(stream);
                }
            }

            // Wipe out the talker stream tells its dependents to wipe
            // their configuration as well right now.
            talkerStream.Clear();
        }

        /// <summary>
        /// Resolves the AVB stream, and signal detemined by the arguements,
        /// if not able to resolve the signal it returns Routed Signal.
        /// </summary>
        /// <param name="nodeAddress">The address of the device that houses the AVB signal.</param>
        /// <param name="streamId">The stream Id of the stream.</param>
        /// <param name="slotIndex">The slotindex of the signal within the stream.</param>
        /// <returns>The string name of the AVB signal.</returns>
        public static string GetSignalName(ushort nodeAddress, ulong streamId, ushort slotIndex)
        {
            Node node = NodeCollectionManager.Instance.GetNodeByAddress(nodeAddress);
            IEthernetAVBSignal signal;
            if (node != null && !node.Busy)
            {
                IEthernetAVB avb = node.EthernetAVB;
                if(avb != null)
                {
                    foreach(IAvbTalkerStream stream in avb.ConfiguredTalkerStreams)
                    {
                        if(stream.StreamId == streamId)
                        {
                            if(slotIndex < stream.SlotMap.Length)
                            {
                                signal = null;
                                if(avb.Signals.TryGetValue(stream.SlotMap[slotIndex], out signal))
                                {
                                    return node.Address + " : " + node.Name + " : " + signal.FullName;
                                }
                            }
                        }
                    }
                }
            }
            return "<Routed Signal - Unable to resolve Signal Name from device " + nodeAddress + ">";
        }

        /// <summary>
        /// Gets the nodes that have at least one talnker stream that has been configured.
        /// </summary>
        /// <param name="addresses">The list of node addresses to search through.</param>
        /// <returns>The list of node addresses that have at least 1 configured talker.</returns>
        public static List<ushort> GetAddressesOfConfiguredTalkers(List<ushort> addresses)
        {
            List<ushort> ret = new List<ushort>();
            foreach(ushort address in addresses)
            {
                Node node = NodeCollectionManager.Instance.GetNodeByAddress(address);
                if(node != null && node.EthernetAVB != null)
                {
                    foreach(IAvbTalkerStream stream in node.EthernetAVB.ConfiguredTalkerStreams)
                    {
                        if (!ret.Contains(address))
                        {
                            ret.Add(address);
                        }
                    }
                }
            }
            return ret;
        }

        public static int GetVenueTalkerStreamCount()
        {
            int count = 0;
            foreach(IEthernetAVB node in NodeCollectionManager.Instance.AvbNodeList)
            {
                count += node.ConfiguredTalkerStreams.Count();
            }
            return count;
        }


        public static IEthernetAVBSignal GetSignal(ushort nodeAddress, ushort slot)
        {
            Node node = NodeCollectionManager.Instance.GetNodeByAddress(nodeAddress);
            IEthernetAVB avb = node != null ? node.EthernetAVB : null;

            IEthernetAVBSignal result = null;

            if (avb != null)
            {
                avb.Signals.TryGetValue(slot, out result);
            }

            return result;
        }

        /// <summary>
        /// Gets whether the specified node has configured talker streams.
        /// </summary>
        /// <param name="node">The node to query for configured talker streams.</param>
        /// <returns>True if the node has configured talkers, false otherwise.</returns>
        public static bool NodeHasConfiguredTalkerStreams(Node node)
        {
            return node != null && node.EthernetAVB != null &&
                node.EthernetAVB.ConfiguredTalkerStreams.Count() != 0;
        }

        /// <summary>
        /// Gets whether the node with the specified old or new address has configured
        /// talker streams.
        /// </summary>
        /// <param name="oldNodeAddress">The old node address that the node was at prior to addressing.</param>
        /// <param name="newNodeAddress">The new node address of the device (post addressing)</param>
        /// <returns>True if the node has configured talker streams, false otherwise.</returns>
        public static bool NodeHasConfiguredTalkerStreams(ushort oldNodeAddress, ushort newNodeAddress)
        {
            Node node = NodeCollectionManager.Instance.GetNodeByAddress(oldNodeAddress);
            if(node == null)
            {
                node = NodeCollectionManager.Instance.GetNodeByAddress(newNodeAddress);
            }

            return NodeHasConfiguredTalkerStreams(node);
        }
        /// <summary>
        /// Gets whether the specified node has configured listener streams.
        /// </summary>
        /// <param name="node">The node to query for configured listener streams.</param>
        /// <returns>True if the node has configured listeners, false otherwise.</returns>
        public static bool NodeHasConfiguredListenerStreams(Node node)
        {
            return node != null && node.EthernetAVB != null &&
                node.EthernetAVB.ConfiguredListenerStreams.Count() > 0;
        }

        public static List<T> ConvertToGenericList<T>(System.Collections.IList listObjects)
        {
            List<T> result = new List<T>(listObjects.Count);
            foreach (object item in listObjects) // System.Object: the items are cast to T
            {
                result.Add((T)item);
            }

            return result;
        }
        public static void NodeReaddressed(ushort oldNodeAddress, ushort newNodeAddress)
        {
            if(NodeHasConfiguredTalkerStreams(oldNodeAddress,newNodeAddress))
            {
                // All listeners that reference the olderNodeAddress are referencing the old talker.
                // We need to reset their configured talker id to the new address.
                NodeCollection buildingCollection = NodeCollectionManager.Instance.RootNodeCollection;
                foreach (Node node in buildingCollection.AllNodesList)
                {
                    if (node.EthernetAVB != null)
                    {
                        IEthernetAVB avb = node.EthernetAVB;
                        foreach (IAvbListenerStream listener in
                          avb.ListenerStreams.Where(stream =>
                          stream.IsConfigured && stream.TalkerNodeId == oldNodeAddress))
                        {
                            listener.TalkerNodeId = newNodeAddress;
                        }
                    }
                }
            }
        }
    }
}
