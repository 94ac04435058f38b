using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Simple class to store an address, old position, and new position
    /// </summary>
    public class AddressAndPositions
    {
        public AddressAndPositions(IVenueElementKey address, Point oldPosition, Point newPosition)
        {
            Address = address;
            OldPosition = oldPosition;
            NewPosition = newPosition;
        }
        public IVenueElementKey Address { get; set; }
        public Point OldPosition {get; set;}
        public Point NewPosition {get; set;}
    }
    
    /// <summary>
    /// Container for all the different data that is passed in a container event
    /// </summary>
    public class ContainerEventArgs : EventArgs
    {
        /// <summary>
        /// Table that contains the addressw and position mappings for any move events
        /// </summary>
        private List<AddressAndPositions> _addressPositionTable = new List<AddressAndPositions>();

        //---------------------------------------------------------------------
        public ContainerEventArgs(ContainerAction action)
        {
            this.ActionType = action;
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Action requested to be preformed
        /// </summary>
        public ContainerAction ActionType { get; set; }
        
        //---------------------------------------------------------------------
        /// <summary>
        /// Path that was moved from
        /// </summary>
        public string Path { get; set; }

        //--------------------------------------------------------------------
        /// <summary>
        /// Starting positions for moving or adding
        /// </summary>
        public Point StartPosition { get; set; }

        //--------------------------------------------------------------------
        /// <summary>
        /// Amount of space needed is expanding container
        /// </summary>
        public int NumSpacesNeeded { get; set; }

        //--------------------------------------------------------------------
        /// <summary>
        /// Enumeration of the positions 
        /// </summary>
        public IEnumerable<AddressAndPositions> AddressPositionTable
        {
            get
            {
                foreach(AddressAndPositions tuple in this._addressPositionTable)
                {
                    yield return tuple;
                }
            }
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Add a new row to the address position table
        /// </summary>
        /// <param name="address">Address being moved</param>
        /// <param name="oldPosition">Old position in the address position table</param>
        /// <param name="newPosition">New position in the address position table</param>
        public void Add(IVenueElementKey address, Point oldPosition, Point newPosition)
        {
            this._addressPositionTable.Add( new AddressAndPositions(address, oldPosition, newPosition) );
        }
    }
}
