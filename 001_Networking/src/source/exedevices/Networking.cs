/*
 * Records which address first claimed each node id, so a later claim of that id from another
 * address is reported as a duplicate.
 */
using System;
using System.Windows.Forms;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
	public class NodeIdIpAddress
	{
		public ushort NodeId;
		public GUID_BLOCK_TYPE NodeIpAddress;
		public NodeIdIpAddress(ushort nodeId, GUID_BLOCK_TYPE nodeIpAddress)
		{
			NodeId	= nodeId;
			NodeIpAddress = new GUID_BLOCK_TYPE(nodeIpAddress.Guid);
		}
	}

	public class NodeIdIpAddressCollection
	{
		private Hashtable nodesByNodeAddr = new Hashtable();
			
		/// <summary>
		/// An unseen id is stored with addr and reported as not duplicate; a known id counts as
		/// duplicate only when its stored address differs.
		/// </summary>
		public bool IsDuplicate(ushort id, GUID_BLOCK_TYPE addr)
		{
			lock(this)
			{
				NodeIdIpAddress tmpNodeIdIp = (NodeIdIpAddress) nodesByNodeAddr[id];
				if(tmpNodeIdIp != null)
				{
					return (!tmpNodeIdIp.NodeIpAddress.Equals(addr));
				}
				else
				{
					// Add re-enters the same lock, which Monitor allows.
					Add(id, addr);
					return false;
				}
			}
		}	
		private void Add(ushort nAddrNew, GUID_BLOCK_TYPE addr)
		{
			lock(this)
			{
				nodesByNodeAddr[nAddrNew] = new NodeIdIpAddress(nAddrNew, addr);
			}
		}	

		/// <summary>
		/// After removal, the next IsDuplicate call registers the id anew.
		/// </summary>
		public void Remove(ushort id)
		{
			lock(this)
			{
				NodeIdIpAddress tmpNodeIdIp = (NodeIdIpAddress) nodesByNodeAddr[id];
				if(tmpNodeIdIp != null)
				{
					nodesByNodeAddr.Remove(id);
				}
			}
		}
	}
}
