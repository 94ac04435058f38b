/*
 * Stores state variables keyed by their ushort ID in a dictionary, while a parallel list records
 * the IDs in the order they were added. Add and Remove keep both structures in step. Add may also
 * attach the parent's change handler to a variable before storing it. Each ordered view copies the
 * current variables into a fresh collection. It then returns an enumerable whose enumerator lists
 * that copy by name, by ID or by insertion order, so later changes to this collection do not alter
 * a view already taken.
 */
using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Storage
{
	public class StateVariableCollection : System.Collections.DictionaryBase, IDisposable
	{
		/// <summary>
		/// Holds the IDs in the order Add received them. GetSvId and the insertion-order view index
		/// into this list, and Remove drops the matching entry from it.
		/// </summary>
		internal ArrayList InsertOrder;

		public StateVariableCollection()
		{
			InsertOrder = new ArrayList();
			Dictionary.Clear();
		}

		private enum SortOrder : byte {Name=0, ID=1, Insertion=2};

		public class NameOrderClass : IComparer 
		{    
			int IComparer.Compare(object x, object y) // System.Object: IComparer's signature
			{			   
				return String.Compare(((StateVariable)x).Name, ((StateVariable)y).Name);
			}
		}

		public class IdOrderClass : IComparer 
		{    
			int IComparer.Compare(object x, object y) // System.Object: IComparer's signature
			{			   
				int xId = (int)((StateVariable)x).ID;
				int yId = (int)((StateVariable)y).ID;
				// Both IDs are cast to int before subtracting, so the sign gives the order: ID 3
				// against ID 10 gives -7, which places 3 first.
				return (xId - yId);
			}
		}

		private class SortedList : IEnumerator
		{
			private ArrayList SortedSVs;
			/// <summary>
			/// Starts before the first item, so Current returns null until MoveNext succeeds; Reset
			/// returns to this position.
			/// </summary>
			private int pos = -1;
	    
			public SortedList(StateVariableCollection SVCollection, SortOrder So)
			{
				SortedSVs = new ArrayList();
				IComparer Sorter;
				if (So == SortOrder.Insertion)
				{
					// Each ID is looked up again in turn, so entries follow InsertOrder rather
					// than the dictionary's own unspecified order.
					foreach (ushort u in SVCollection.InsertOrder)
						SortedSVs.Add(SVCollection[u]);
				}
				else
				{
					foreach (StateVariable s in SVCollection.Collection)
						SortedSVs.Add(s);
					switch (So)
					{
						case SortOrder.ID:
							Sorter = new StateVariableCollection.IdOrderClass();
							break;
						case SortOrder.Name:
						default:
							Sorter = new StateVariableCollection.NameOrderClass();
							break;
					}
				
					SortedSVs.Sort(Sorter);
				}
			}

			public void Reset() 
			{ 
				pos = -1; 
			}

			public object Current
			{ 
				get 
				{
					if (pos == -1)
						return(null);
					return SortedSVs[pos]; 
				} 
			} 

			public bool MoveNext() 
			{ 
				// Advances only while another item exists. At the end it returns false and pos
				// stays on the last item.
				if (pos+1 < SortedSVs.Count)
				{
					pos++; 
					return true;
				}
				return false;
			}
		}

		private class SortedCollection: IEnumerable
		{ 
			private StateVariableCollection _SVCollection;
			private StateVariableCollection.SortOrder _So;

			public SortedCollection(StateVariableCollection SVCollection, StateVariableCollection.SortOrder so)
			{
				_SVCollection = SVCollection;
				_So = so;
			}
	    
			public IEnumerator GetEnumerator()
			{
				return new StateVariableCollection.SortedList(_SVCollection, _So);
			}
		}

		public bool Contains(ushort index)
		{
			return(Dictionary.Contains(index));
		}

		public void Add(StateVariable s)
		{
			if (s == null)
				throw(new Exception("Invalid state variable."));
			// A null or duplicate variable is rejected before the handler is attached, so a
			// rejected variable is left unchanged.
			if (Contains(s.ID))
				throw(new Exception("Can't add duplicate StateVariable."));
            // subscribing  an event must be done before such StateVariable is added to this collection
            if (s.Parent.SendStateVariablesToNetwork)
                s.SetNetDelegate(new SvChangeHandler(s.Parent.SvChanged));
			// The dictionary and InsertOrder receive the ID together, which keeps the count of
			// InsertOrder equal to the number of stored variables.
			Dictionary[s.ID] = s;
            InsertOrder.Add(s.ID);
		}
		
		public StateVariable this[ushort ID]
		{
			get
			{
				return((StateVariable)Dictionary[ID]);
			}
		}

		public System.Collections.ICollection Collection
		{
			get
			{
				return(Dictionary.Values);
			}
		}

		public void Remove(StateVariable s)
		{
			// Drops the dictionary entry by ID, then removes the first matching ID from
			// InsertOrder. Breaking right after RemoveAt stops the foreach from going on over the
			// list it just changed.
			Dictionary.Remove(s.ID);
            int pos = 0;
            foreach (ushort i in InsertOrder)
            {
                if (i == s.ID)
                {
                    InsertOrder.RemoveAt(pos);
                    break;
                }
                pos++;
            }
		}

		public ushort GetSvId(int insertOrderIndex)
		{
            // Index 0 is the earliest-added variable still present. An index outside InsertOrder
            // throws from the ArrayList indexer.
            return ((ushort)InsertOrder[insertOrderIndex]);
		}

		public System.Collections.IEnumerable NameOrderedCollection
		{
			get
			{
				// Copying through Add fixes the view to the variables present at this moment.
				StateVariableCollection t = new StateVariableCollection();
				foreach (StateVariable s in Collection)
					t.Add(s);
				return new StateVariableCollection.SortedCollection(t, StateVariableCollection.SortOrder.Name);
			}
		}

		public System.Collections.IEnumerable IDOrderedCollection
		{
			get
			{
				StateVariableCollection t = new StateVariableCollection();
				foreach (StateVariable s in Collection)
					t.Add(s);
				return new StateVariableCollection.SortedCollection(t, StateVariableCollection.SortOrder.ID);
			}
		}

		public System.Collections.IEnumerable InsertOrderedCollection
		{
			get
			{
				StateVariableCollection t = new StateVariableCollection();
				// Walking InsertOrder makes the copy's own insertion list repeat this collection's
				// order.
				foreach (ushort u in InsertOrder)
					t.Add(this[u]);
				return new StateVariableCollection.SortedCollection(t, StateVariableCollection.SortOrder.Insertion);
			}
		}

		public virtual void Dispose()
		{
			// Every stored variable is disposed before both the dictionary and the order list are
			// cleared, leaving the collection empty.
			foreach (StateVariable s in Collection)
				s.Dispose();
			Dictionary.Clear();
			InsertOrder.Clear();  
		}
	}
}
