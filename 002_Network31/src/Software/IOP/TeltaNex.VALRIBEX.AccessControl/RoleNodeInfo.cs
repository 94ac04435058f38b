/*
 * Pairs a node id with the role a user holds on it. The default is node 0 with RoleInvalid.
 */
namespace TELTANEX.VALRIBEX.AccessControl
{
	using System;

	[Serializable]
	public class RoleNodeInfo
	{
		public AccessControlInfo.RoleIndex role;
		public ushort node;

		public RoleNodeInfo()
		{
			role = AccessControlInfo.RoleIndex.RoleInvalid;
			node = 0;
		}
		public RoleNodeInfo(ushort node, AccessControlInfo.RoleIndex role)
		{
			this.role = role;
			this.node = node;
		}		
	}
}
