using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// A circuit owning a list of ArrayBandpass. The constructor subscribes to the
    /// NodeCollectionManager singleton, so Dispose must be called to release the handler; otherwise
    /// the singleton keeps this circuit alive and updating paths.
    /// </summary>
    public class ArrayCircuit : ICircuit, IDisposable, INotifyPropertyChanged
    {
        private event CircuitStateChangedDelegate _circuitChanged;

        public ArrayCircuit(int id, int numOfBandpasses, List<ArrayBandpass> bandpasses)
        {
            Id = id;

            _bandpasses = bandpasses;
            // This is stored as given and is never checked against the list's count.
            NumberOfBandpasses = numOfBandpasses;

            NodeCollectionManager.Instance.NodeCollectionNameChanged += new NodeCollectionNameChangedDelegate(Instance_NodeCollectionNameChanged);
        }

        /// <summary>
        /// clean up when parent goes away!
        /// </summary>
        public void Dispose()
        {
            foreach (ArrayBandpass bandpass in Bandpasses)
            {
                bandpass.Dispose();
            }
            // A new delegate instance still unsubscribes, because delegate equality compares
            // target and method.
            NodeCollectionManager.Instance.NodeCollectionNameChanged -= new NodeCollectionNameChangedDelegate(Instance_NodeCollectionNameChanged);
        }

        public List<IBandpass> Bandpasses
        {
            get
            {
                // Each call builds a new list, so adding to or removing from the result does not
                // change the circuit.
                return _bandpasses.ConvertAll(bp => bp as IBandpass);
            }
        }

        /// <summary>
        /// This event is raised only by Select and Unselect.
        /// </summary>
        public event CircuitStateChangedDelegate CircuitChanged
        {
            add
            {
                _circuitChanged += value;
            }
            remove
            {
                _circuitChanged -= value;
            }
        }

        public bool HasAssociatedBandpasses
        {
            get
            {
                return _bandpasses.Any(bp => bp.HasAssociation);
            }
        }

        public bool HasUnassociatedBandpasses
        {
            get
            {
                return _bandpasses.Any(bandpass => !bandpass.HasAssociation);
            }
        }

        public int Id { get; set; }

        public int NumberOfBandpasses { get; private set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                // Fires on every set, even when the value is unchanged.
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// List of bandpasses not yet associated to another circuit
        /// </summary>
        public List<IBandpass> UnassociatedBandpasses
        {
            get
            {
                List<IBandpass> unassociated = new List<IBandpass>();
                foreach (IBandpass bp in _bandpasses)
                {
                    if (!bp.HasAssociation)
                    {
                        unassociated.Add(bp);
                    }
                }
                return unassociated;
            }
        }

        /// <summary>
        /// Auto associate an unassociated bandpass from this circuit with a bandpass
        /// of the same type from another circuit.
        /// </summary>
        /// <param name="bandpass">Bandpass we want to associate with this circuit</param>
        public IBandpass Associate(IBandpass bandpass)
        {
            // Takes the first unassociated bandpass of the same type in list order, or returns
            // null if there is none. The incoming bandpass's own association state is not checked.
            IBandpass unassociatedBandpass = GetUnassociatedBandpass(bandpass.Type);

            if (unassociatedBandpass != null)
            {
                unassociatedBandpass.Associate(bandpass);
                return unassociatedBandpass;
            }

            return null;
        }

        /// <summary>
        /// Manually associate a bandpass from another circuit with a certain
        /// index of a bandpass from this one.  If this bandpass is already associated
        /// to another bandpass, we can't do this.
        /// </summary>
        /// <param name="index">index in circuit we want to associate with</param>
        /// <param name="bandpass">bandpass we will associate with our circuit at index</param>
        public IBandpass Associate(int index, IBandpass bandpass)
        {
            IBandpass bp = GetBandpass(index);
            // Returns null when the index is out of range, the slot is already associated, or the
            // types differ.
            if (bp != null && !bp.HasAssociation && bp.Type == bandpass.Type)
            {
                bp.Associate(bandpass);

                return bp;
            }

            return null;
        }

        /// <summary>
        /// Associate the two given bandpasses - but only if they are of the same type
        /// </summary>
        public bool Associate(IBandpass bandpass, IBandpass assocBandpass)
        {
            // Checks membership and type only. An existing association on either bandpass does not
            // block this call.
            if (ContainsBandpass(bandpass) && bandpass.Type == assocBandpass.Type)
            {
                bandpass.Associate(assocBandpass);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if the bandpass we are passing in belongs to this circuit.
        /// </summary>
        /// <param name="bandpass">Bandpass we want to check</param>
        /// <returns>Result of check</returns>
        public bool ContainsBandpass(IBandpass bandpass)
        {
            // Only ArrayBandpass instances can match, and List.Contains uses ArrayBandpass's
            // equality.
            return bandpass is ArrayBandpass && _bandpasses.Contains((ArrayBandpass)bandpass);
        }

        /// <summary>
        /// Grab a single bandpass from the list - defensive coding done within
        /// </summary>
        public IBandpass GetBandpass(int bandpassIndex)
        {
            if (bandpassIndex >= 0 && bandpassIndex < _bandpasses.Count)
            {
                return _bandpasses[bandpassIndex];
            }

            return null;
        }

        /// <summary>
        /// Return an unassociated bandpass of the type we specify if one exists
        /// null otherwise
        /// </summary>
        /// <param name="type">Type of bandpass we want</param>
        public IBandpass GetUnassociatedBandpass(BandpassChannelTypes type)
        {
            return UnassociatedBandpasses.FirstOrDefault(bp => bp.Type == type);
        }

        public bool HasAssociation(int index)
        {
            IBandpass bp = GetBandpass(index);

            return bp != null && bp.HasAssociation;
        }

        /// <summary>
        /// Determines if this circuit has any unassociated bandpasses left
        /// of the type requested
        /// </summary>
        /// <param name="type">Type of bandpass we want to check</param>
        /// <returns>Result of check</returns>
        public bool HasUnassociatedType(TELTANEX.VALRIBEX.Storage.BandpassChannelTypes type)
        {
            return GetUnassociatedBandpass(type) != null;
        }

        /// <summary>
        /// Remove all associations for this circuit and all of its bandpasses
        /// </summary>
        public void RemoveAllAssociations()
        {
            _bandpasses.ForEach(bandpass => bandpass.UnassociateNotify());
        }

        /// <summary>
        /// Remove an association a single bandpass at one of the specified indicies
        /// </summary>
        /// <param name="index">index of bandpass we want to remove association from</param>
        public void RemoveAssociation(int index)
        {
            IBandpass bp = GetBandpass(index);
            if (bp != null)
            {
                bp.UnassociateNotify();
            }
        }

        /// <summary>
        /// Select the circuit
        /// </summary>
        public void Select()
        {
            IsSelected = true;
            // IsSelected is set before handlers run so they see the new state. Handlers fire even
            // if the circuit was already selected.
            if (_circuitChanged != null)
            {
                _circuitChanged(this);
            }
        }

        /// <summary>
        /// Unselect the circuit
        /// </summary>
        public void Unselect()
        {
            IsSelected = false;
            if (_circuitChanged != null)
            {
                _circuitChanged(this);
            }
        }

        public override string ToString()
        {
            return "Circuit " + Id;
        }

        void Instance_NodeCollectionNameChanged(string oldPathName, string newPathName)
        {
            // Only exact path matches are rewritten; a path that merely starts with oldPathName is
            // left as is.
            foreach (ArrayBandpass bp in Bandpasses)
            {
                if (bp.ContainerPath == oldPathName)
                {
                    bp.ContainerPath = newPathName;
                }
            }
        }

        #region Privates & Helpers

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private List<ArrayBandpass> _bandpasses;

        #endregion
    }
}
