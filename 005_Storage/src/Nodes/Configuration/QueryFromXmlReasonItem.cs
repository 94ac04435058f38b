using System;

namespace TELTANEX.VALRIBEX.Storage
{
	/// <summary>
	/// Class for attaching a Value to an ArrayList Item
	/// </summary>
	public class QueryFromXmlReasonItem : IQueryFromXmlReason
	{
		private UInt16 _nodeID;
		private SyncReasonType _fromXmlReason;
		private FileLoadReasonSubtype _fromXmlReasonSubtype;
		
		/// <summary>
		/// Constructor that takes a NodeId, SyncReasonType, and FileLoadReasonSubtype
		/// </summary>
		/// <param name="nodeID">NodeID</param>
		/// <param name="syncReason">Why it is issuing the query</param>
		/// <param name="fileLoadReason">If the fromXMLReason is FILELOAD then this is used to specify SCENEFILELOAD or TEMPLATEFILELOAD</param>
		public QueryFromXmlReasonItem(UInt16 nodeID, SyncReasonType syncReason
			, FileLoadReasonSubtype fileLoadReason)	{ 
			_nodeID = nodeID;
			_fromXmlReason = syncReason;
			_fromXmlReasonSubtype = fileLoadReason;
		}

		/// <summary>
		/// Provides the Reason behind the request
		/// </summary>
		public SyncReasonType FromXmlReason	{ get { return _fromXmlReason; } }

		/// <summary>
		/// Provides the sub reason if the FromXmlReason is loading a file
		/// </summary>
		public FileLoadReasonSubtype FromXmlReasonSubtype { get { return _fromXmlReasonSubtype; } }
	}
}
