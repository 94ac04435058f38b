using System;
using System.Collections.Generic;
using System.Drawing;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// This class will takle a collection of venue devices and compare them by address
    /// </summary>
    public class AddressCompare: IComparer<IVenueDevice>
    {
        private List<IVenueDevice> _collection;

        /// <summary>
        /// Creates an continer address compare
        /// </summary>
        /// <param name="collection">Collection to sort on</param>
        public AddressCompare(List<IVenueDevice> collection)
        {
            this._collection = collection;
        }

        #region IComparer Implementation
        public int Compare(IVenueDevice x, IVenueDevice y)
        {
            IAddressableDevice xAddressable = (x as IAddressableDevice);
            IAddressableDevice yAddressble = (y as IAddressableDevice);
            if (xAddressable != null && yAddressble != null)
            {
                return xAddressable.Address.CompareTo(yAddressble.Address);
            }
            else if(xAddressable == null && yAddressble != null) {
                return -1;
            }
            else if(xAddressable != null && yAddressble == null) {
                return 1;
            }
            return 0;
        }
        #endregion
    }

    /// <summary>
    /// This class will compare points by X and then by Y
    /// </summary>
    public class PointCompare : IComparer<Point>
    {
        #region IComparer Implementation
        public int Compare(Point A, Point B)
        {
            if (A.X == B.X)
            {
                return A.Y - B.Y;
            }
            else
            {
                return A.X - B.X;
            }
        }
        #endregion
    }
}
