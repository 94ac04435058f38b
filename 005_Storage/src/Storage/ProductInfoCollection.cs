/*
 * Keeps product definitions keyed by product name in a DictionaryBase, with a parallel ArrayList
 * that records the order in which they were added. Add refuses a name already present and logs an
 * error instead, so the map and the list stay in step. Each of the three ordered views builds a
 * fresh snapshot enumerator on every GetEnumerator call. The name and ID views sort a copy of the
 * values, and the insertion view copies the list. The lookup helpers scan the values one by one,
 * matching the product name, node class name or secondary class names, and return fixed defaults
 * when nothing matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Storage
{
	//used for ordering the product types
	public class ProductInfoCollection : DictionaryBase, IDisposable
	{
		/// <summary>
		/// Holds the same objects as Dictionary, in the order Add accepted them; only the
		/// insertion-ordered view reads this list.
		/// </summary>
		internal ArrayList InsertOrder;
		private enum SortOrder : byte
		{ Name, ID, Insertion };
		
		public ProductInfoCollection()
		{
			InsertOrder = new ArrayList();
			Dictionary.Clear();
		}

		public void Add(ProductInfo pi)
		{
			// A duplicate name is logged and dropped, so the first product added under a name wins
			// and InsertOrder gets no second entry.
			if (Dictionary.Contains(pi.ProductName))
			{
				RenriRa.Log((ushort)0, logType.Error, logCategory.DebugUse,
				logPriority.Notification, DateTime.Now, "Duplicate Product Addition",
					String.Format("A device with the name of \"{0}\" is already in the product catalog", pi.ProductName));
				return;
			}

			Dictionary[pi.ProductName] = pi;
			InsertOrder.Add(pi);
		}
		public bool Contains(string productName) {return (Dictionary.Contains (productName));}
		public ProductInfo this[string productName] {get {return ((ProductInfo)Dictionary[productName]);}}
		public ICollection Keys {get {return Dictionary.Keys;}}
		public ICollection Collection {get {return Dictionary.Values;}}
		public IEnumerable NameOrderedCollection {get {return new SortedCollection(this, SortOrder.Name);}}
		public IEnumerable IDOrderedCollection {get {return new SortedCollection(this, SortOrder.ID);}}
		public IEnumerable InsertOrderedCollection {get {return new SortedCollection(this, SortOrder.Insertion);}}
		private class SortedCollection : IEnumerable
		{
			ProductInfoCollection _SVCollection;
			SortOrder _So;
			public SortedCollection(ProductInfoCollection SVCollection, SortOrder so)
			{
				_SVCollection = SVCollection;
				_So = so;
			}
			#region IEnumerable Members

			public IEnumerator GetEnumerator()
			{
				// Each enumeration copies the products up front, so changes made to the collection
				// afterwards don't appear in a loop already running.
				return new SortedList(_SVCollection, _So);
			}
			#endregion
 
		}
		
		private class SortedList: IEnumerator
		{
			ArrayList SortedProducts;
			/// <summary>
			/// A value of -1 means before the first item: Current returns null there, so MoveNext
			/// must be called before reading Current.
			/// </summary>
			int pos = -1;
			
			public SortedList(ProductInfoCollection productCollection, SortOrder So)
			{
				SortedProducts = new ArrayList();
				if (So == SortOrder.Insertion)
				{
					foreach (ProductInfo product in productCollection.InsertOrder)
					{
						SortedProducts.Add(product);
					}
				}
				else
				{
					foreach (ProductInfo product in productCollection.Collection)
					{
						SortedProducts.Add(product);
					}
					IComparer compareTool;
					switch (So)
					{
						case SortOrder.Name :
							compareTool = new NameOrderClass();
							break;
						case SortOrder.ID :
							compareTool = new IdOrderClass();
							break;
						// Only Name and ID reach this switch, so the default simply falls back to
						// name order.
						default :
							compareTool = new NameOrderClass();
							break;
					}
					SortedProducts.Sort(compareTool);
				}
			}

			#region IEnumerator Members

			public void Reset()
			{
				pos = -1;
			}

			public object Current
			{
				get
				{
					if (pos == -1)
						return null;
					else
						return SortedProducts[pos];
				}
			}

			public bool MoveNext()
			{
				// With 3 products, successive calls move pos to 0, 1 and 2; the fourth call
				// returns false and leaves pos at 2.
				if (pos + 1 < SortedProducts.Count)
				{
					pos++;
					return true;
				}
				return false;
			}
			#endregion

		}
		
		public class NameOrderClass : IComparer
		{
			#region IComparer Members

			int IComparer.Compare(object x, object y)
			{
				// string.Compare with two strings orders names by the current culture's rules.
				return string.Compare(((ProductInfo)x).ProductName, ((ProductInfo)y).ProductName);
			}

			#endregion
		}
		public class IdOrderClass : IComparer
		{
			#region IComparer Members

			int IComparer.Compare(object x, object y)
			{
				return ((ProductInfo)x).NodeClassID.CompareTo(((ProductInfo)y).NodeClassID);
			}
						#endregion
		}

		#region IDisposable Members

		public virtual void Dispose()
		{
			Dictionary.Clear();
		}
		public string FindDLLVersionForProduct(string productName)
		{
			string version = "0.0.0.0";
			foreach ( ProductInfo pi in Collection )
			{
				if ( pi.ProductName == productName || pi.NodeClassName == productName )
				{
					return pi.VersionString;
				}
				if (pi.SecondaryClassNames != null && pi.SecondaryClassNames.Length > 0)
				{
					foreach (string element in pi.SecondaryClassNames)
					{
						if (element == productName)
						{
							return pi.VersionString;
						}
					}
				}
			}
			return version;
		}

		/// <summary>
		/// Retrieves the product definition for a specified node class name or product name
		/// </summary>
		/// <param name="productName">Name of the product/node class to retrieve</param>
		/// <returns>ProductInfo or null if product/node class not found</returns>
		public ProductInfo FindProductClassName(string productName)
		{
			// The application's own name never resolves to a product, even if a product carries
			// it.
			if (productName == TELTANEX.VALRIBEX.Utils.TeltaNexStrings.APP_NAME)
			{return null;}
			
			foreach ( ProductInfo pi in Collection )
			{
				if (pi.NodeClassName == productName)
				{
					return pi;
				}
				if ( pi.ProductName == productName )
				{
					return pi;
				}
				if (pi.SecondaryClassNames != null && pi.SecondaryClassNames.Length > 0)
				{
					foreach (string element in pi.SecondaryClassNames)
					{
						if (element == productName)
						{
							return pi;
						}
					}
				}
			}
			return null;
		}
		public UInt16 GetClassIDFromClassName(string className)
		{
			foreach (ProductInfo pi in Collection)
			{
				if (pi.NodeClassName == className)
				{
					return pi.NodeClassID;
				}
			}
			// Zero signals no match, so a product whose class ID is 0 can't be told apart from a
			// miss.
			return (UInt16)0;
		}
		public string GetClassNameFromClassID(UInt16 classId)
		{
			foreach (ProductInfo pi in Collection)
			{
				if (pi.NodeClassID == classId)
				{
					return pi.NodeClassName;
				}
			}
			// When several products share an ID, the first one in value order supplies the name.
			return "Unknown Device";
		}
		#endregion
	}
}
