using System;
using System.Collections.Generic;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Storage.Interfaces;

namespace Storage
{
    /// <summary>
    /// Provides methods to change the order in which devices appear in a ContainerCollection (ie. panel).
    /// </summary>
	public static class ContainerSorter
    {
		private delegate int SortDelegate(IVenueItem device1, IVenueItem device2);
		/// <summary>
		/// Holds the comparer chosen by the latest SortElements call. VenueItemComparison reads it
		/// during the sort.
		/// </summary>
		private static SortDelegate DeviceSortDelegate;

        /// <summary>
        /// Sorts a containers list of devices using one of the sorting functions of this class.
        /// </summary>
        /// <param name="container"></param>
        /// <param name="sortType"></param>
        /// <param name="ascending"></param>
		public static void SortElements(TELTANEX.VALRIBEX.Storage.ContainerCollection container, StorageSortby sortType, bool ascending)
        {
			if (container == null)
				return;

			List<IVenueDevice> items = container.AllVenueDevices;
			// An unlisted sortType keeps whichever comparer an earlier call set.
			switch (sortType)
            {
                case StorageSortby.ByAddress:
					DeviceSortDelegate = new SortDelegate(CompareByAddress);
                    break;
                case StorageSortby.ByBrand:
					DeviceSortDelegate = new SortDelegate(CompareByBrand);
                    break;
                case StorageSortby.ByName:
					DeviceSortDelegate = new SortDelegate(CompareByName);
                    break;
                case StorageSortby.ByType:
					DeviceSortDelegate = new SortDelegate(CompareByType);
                    break;
            }

			items.Sort(VenueItemComparison);
            // Descending order is the ascending result reversed, so groups also move ahead of
            // devices.
            if (!ascending)
				items.Reverse();
               
			// Only the keys are passed on, and the container reorders its items to match.
			container.ReorderbyList(items.ConvertAll(
				delegate(IVenueDevice item) { return item.Key; }));
        }

		/// <summary>
		/// Devices always sort before groups, and two groups compare by Name. The chosen comparer
		/// applies only between two devices.
		/// </summary>
		private static int VenueItemComparison(IVenueItem element1, IVenueItem element2)
		{
			IVenueDevice device1 = element1 as IVenueDevice;
			IVenueDevice device2 = element2 as IVenueDevice;
			TELTANEX.VALRIBEX.Storage.NodeCollection group1 = element1 as TELTANEX.VALRIBEX.Storage.NodeCollection;
			TELTANEX.VALRIBEX.Storage.NodeCollection group2 = element2 as TELTANEX.VALRIBEX.Storage.NodeCollection;

			// both devices, sort with sorting function
			if (device1 != null && device2 != null)
				return DeviceSortDelegate(device1, device2);

			// if either are devices (and the other a group), sort the group lower
			if (device1 != null && group2 != null)
			{
				// item1 above item2
				return -1;
			}
			if (group1 != null && device2 != null)
			{
				// item1 below item2
				return 1;
			}

			// both groups! sort by name
			return group1.Name.CompareTo(group2.Name);		
		}

		/// <summary>
		/// Sort Type Address
		/// </summary>
		/// <param name="model1"></param>
		/// <param name="model2"></param>
		/// <returns></returns>
		private static int CompareByAddress(IVenueItem model1, IVenueItem model2)
		{
			IAddressableDevice device1 = model1 as IAddressableDevice; 
			IAddressableDevice device2 = model2 as IAddressableDevice;
			
			if (device1 != null && device2 != null)
				return device1.Address.CompareTo(device2.Address);
			
			// Items that are not IAddressableDevice sort before addressable ones, and two such
			// items compare equal.
			if (device1 == null && device2 != null)
				return -1;
			if (device1 != null && device2 == null)
				return 1;
			return 0;
		}

		/// <summary>
		/// Sort Type Brand (and Name)
		/// </summary>
		/// <param name="model1"></param>
		/// <param name="model2"></param>
		/// <returns></returns>
		private static int CompareByBrand(IVenueItem model1, IVenueItem model2)
		{
			IVenueDevice device1 = model1 as IVenueDevice;
			IVenueDevice device2 = model2 as IVenueDevice;
			int result = 0;

			if (device1 != null && device2 != null)
			{
				// ClassName is the brand key. Ties fall back to Name.
				result = device1.ClassName.CompareTo(device2.ClassName);
				if (result == 0)
					result = ContainerSorter.CompareByName(device1, device2);
			}

			return result;
		}
       
		/// <summary>
        /// Sort Type Name
        /// </summary>
        /// <param name="model1"></param>
        /// <param name="model2"></param>
        /// <returns></returns>
		private static int CompareByName(IVenueItem model1, IVenueItem model2)
        {
			IVenueDevice device1 = model1 as IVenueDevice;
			IVenueDevice device2 = model2 as IVenueDevice;
			
			if (device1 != null && device2 != null)
				return device1.Name.CompareTo(device2.Name);

			return 0;
        }

		/// <summary>
        /// Sort Type Model
        /// </summary>
        /// <param name="model1"></param>
        /// <param name="model2"></param>
        /// <returns></returns>
		private static int CompareByType(IVenueItem model1, IVenueItem model2)
        {
			IDeviceInfo device1 = model1 as IDeviceInfo;
			IDeviceInfo device2 = model2 as IDeviceInfo;

			if (device1 != null && device2 != null)
				return device1.Model.CompareTo(device2.Model);
			
			// Items that are not IDeviceInfo sort before those that are.
			if (device1 == null && device2 != null)
				return -1;
			if (device1 != null && device2 == null)
				return 1;
			return 0;
        }

   }
}
