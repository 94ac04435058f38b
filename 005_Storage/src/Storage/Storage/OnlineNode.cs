/*
 * Extends a detected node into an online node. When built from a DetectedNode, it checks that the
 * serial number and the identity block agree. It also keeps a venue-data conflict counter that
 * expires after ten seconds. It builds a backslash path that places the node's venue segments
 * between its name's prefix and the name's final segment. A separate comparer orders online nodes
 * by node address.
 */
using System;
using System.Text;
using System.Collections.Generic;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.Storage
{
    public class OnlineNode : DetectedNode
    {
        #region constructors
        public OnlineNode(DetectedNode detectedNode) : base(detectedNode)
        {
            this.CheckConsistentGuid(); 
        }

        /// <summary>
        /// Copying an existing online node skips the identity check.
        /// </summary>
        public OnlineNode(OnlineNode oNode) : base(oNode) {}
        #endregion

        #region helpers
        private void CheckConsistentGuid()
        {
            // When no serial number is stored, SerialNumber returns Guid itself, so only a stored
            // serial can differ. The log entry changes neither value.
            if(this.SerialNumber != null && this.Guid != null)
            {
                if(!this.SerialNumber.Equals(this.Guid))
                {
                    RenriRa.Log(this.NodeAddress, logType.TELTANEX_PROTOCOL, logCategory.TELTANEX_NORMAL,
                                logPriority.MEDIUM, DateTime.Now, "OnlineNode", "Inconsistent Guid." +
                                "  guid=" + Guid + "\nSerialno=" + this.SerialNumber);   
                }
            }
            else if(this.SerialNumber != null)
                this.Guid = this.SerialNumber;
        }
        #endregion

        private int _autoPopulateVenueDataConflict = 0;
		private DateTime _lastAutoPopulateConflict = DateTime.MinValue;

		public int AutoPopulateVenueDataConflict
		{
			get
			{
				// Reading resets the count to 0 once more than 10 seconds have passed since the
				// last set; for example, after setting 3 at time t, a read at t+5 gives 3 and a
				// read at t+11 gives 0.
				if ( _lastAutoPopulateConflict.AddSeconds( 10 ) < DateTime.Now )
				{
					_autoPopulateVenueDataConflict = 0;
				}
				return _autoPopulateVenueDataConflict;
			}
			internal set
			{
				_autoPopulateVenueDataConflict = value;
                _lastAutoPopulateConflict = DateTime.Now;
			}
		}

        public string GetPath()
        {
            return GetPath(this.Name, this.VenueData.ToPath()); 
        }

        /// <summary>
        /// For example, name "\Site\Amp1" and venue path "Room\Rack" give "Site\Room\Rack\Amp1".
        /// The leading empty segment is dropped, the last name segment is held back, non-empty
        /// venue segments are appended, and then the held segment goes on the end. A null or empty
        /// name gives an empty string.
        /// </summary>
        private static string GetPath(string name, string venuePath)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            //Let's find out the parameters.
            string[] nameStr = StripBackslash(name).Split(new char[] { '\\' });
            List<string> nameList = new List<string>(nameStr);
            if (nameList[0] == string.Empty)
            {
                nameList.RemoveAt(0);
            }
            string nameString = nameList[nameList.Count - 1];
            nameList.RemoveAt(nameList.Count - 1);
            string[] venueGroupStr = venuePath.Split(new char[] { '\\' });
            for (int k = 0; k < venueGroupStr.Length; k++)
            {
                if (venueGroupStr[k] != string.Empty)
                {
                    nameList.Add(venueGroupStr[k]);
                }
            }
            nameList.Add(nameString);

            string nodeName = string.Join("\\", nameList.ToArray());
            return nodeName;
        }

        private static string StripBackslash(string nodeName)
        {
            StringBuilder modifiedName = new StringBuilder();

            // Drops a leading backslash only when it is the only one, so "\Amp1" becomes "Amp1"
            // while "\Site\Amp1" is passed through unchanged.
            if (nodeName.Length >= 2 && nodeName.StartsWith(@"\") && nodeName.IndexOf('\\', 1) == -1)
            {
                modifiedName.Append(nodeName.Substring(1));
            }
            else
            {
                modifiedName.Append(nodeName);
            }

            return modifiedName.ToString();
        }
    }

    public class OnlineNodeIdOrderClass : IComparer<OnlineNode>
    {
        #region IComparer<OnlineNode> Members

        int IComparer<OnlineNode>.Compare(OnlineNode x, OnlineNode y)
        {
            // Orders by ascending address; both values fit in a ushort, so the int difference
            // cannot overflow.
            int xAddr = (int)x.NodeAddress;
            int yAddr = (int)y.NodeAddress;
            return xAddr - yAddr;
        }

        #endregion
    }

}
