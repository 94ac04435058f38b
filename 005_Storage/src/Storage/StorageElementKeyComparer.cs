/*
 * Compares venue element keys for hash-based collections by handing equality and hashing to each
 * key's own overrides. Two keys can match only when both are non-null.
 */
using System;
using System.Collections.Generic;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage
{
	public class StorageElementKeyComparer : IEqualityComparer<IVenueElementKey>
	{
		#region IEqualityComparer<IVenueElementKey> Members
		
		public bool Equals(IVenueElementKey x, IVenueElementKey y)
		{
			// These have to have the same location to be equal
			if ( x == null || y == null )
				return false;
			StorageElementKey a = x as StorageElementKey;
			StorageElementKey b = y as StorageElementKey;
			// Goes to StorageElementKey.Equals, which decides through the subclass's two-argument
			// CompareTo.
			return a.Equals(b);
		}

		public int GetHashCode( IVenueElementKey obj )
		{
			return obj.GetHashCode();
		}

		#endregion
	}
}
