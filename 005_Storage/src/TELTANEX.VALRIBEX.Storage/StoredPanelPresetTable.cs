using System;
using System.Collections.Generic;

namespace TELTANEX.VALRIBEX.Storage
{
	/// <summary>
	/// Singleton map from each PresetDescriptor to the addresses of the devices holding it.
	/// Operations on busy devices go to a queue that ProcessPanelPresetQueue replays.
	/// </summary>
	public class StoredPanelPresetTable : IDisposable
	{
		#region Private Instance Variables

		private static StoredPanelPresetTable _instance = null;
		private Dictionary<PresetDescriptor, List<ushort>> _storedPresets;
		/// <summary>
		/// The field is static, but it is assigned in the instance constructor.
		/// </summary>
		private static PanelPresetQueue _panelPresetQueue;

		#endregion Private Instance Variables

		#region Constructor

		private StoredPanelPresetTable()
		{
			_storedPresets = new Dictionary<PresetDescriptor, List<ushort>>();

			_panelPresetQueue = new PanelPresetQueue();

			NodeCollectionManager nodeManager = NodeCollectionManager.Instance;

			// add to all events necessary to ensure the list provided by this class is
			// fully accurate
			nodeManager.NodeRemoving += new NodeEventDelegate(nodeManager_NodeRemoved);
			nodeManager.NodeAddressChanged += new NodeAddressChangedHandler(nodeManager_NodeAddressChanged);
		}
		#endregion

		#region Dispose
		public void Dispose()
		{
			Clear();
			NodeCollectionManager nodeManager = NodeCollectionManager.Instance;
			// A new delegate with the same target and method compares equal, so this unsubscribes
			// the handlers added in the constructor.
			nodeManager.NodeRemoving -= new NodeEventDelegate(nodeManager_NodeRemoved);
			nodeManager.NodeAddressChanged -= new NodeAddressChangedHandler(nodeManager_NodeAddressChanged);
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Retrieves a reference to the singleton instance of this class
		/// </summary>
		public static StoredPanelPresetTable Instance
		{
			get
			{
				if (_instance == null)
				{
					// Created on first access, with no locking.
					_instance = new StoredPanelPresetTable();
					
				}
				return _instance;
			}
		}


		/// <summary>
		/// Returns the number of preset descriptors stored in this table
		/// </summary>
		public int Count
		{
			get
			{
				return _storedPresets.Count;
			}
		}
		#endregion Public Properties

		#region Add Preset Methods

		/// <summary>
		/// Adds a preset to a device.  If the device is busy the operation is queued, otherwise
		/// the preset is added to the node and to the preset table.
		/// </summary>
		/// <remarks>
		/// The preset will be added to a device if 
		/// 1) A PresetDescriptor with the same key does not already exist on the node
		/// </remarks>
		/// <param name="preset">The preset to add to a device</param>
		/// <param name="nodeAddress">The id associated with the device to try to add this preset to</param>
		/// <returns>True if the command was able to go through, false if the command could not be performed(queue or other error)</returns>
		public bool Add(PresetDescriptor presetDescriptor, ushort nodeAddress)
		{
			// fails on 0 address and null preset
			if (presetDescriptor == null || nodeAddress <= 0)
			{
				// nodeAddress is unsigned, so this check rejects only 0.
				return false;
			}
			PanelPreset newPreset = PanelPreset.GetPreset(presetDescriptor);
			if (newPreset == null)
			{
				return false;
			}
			Node node = NodeCollectionManager.Instance.GetNodeByAddress(nodeAddress);
			if (node != null)
			{
				// If the preset is already on the device, this reports success without touching
				// the table.
				if (node.GetPanelPreset(presetDescriptor) != null)
				{
					// the preset already exists on the node
					return true;
				}
				if (!node.Busy)
				{
					List<PanelPreset> presets = new List<PanelPreset>();
					presets.Add(new PanelPreset(newPreset));
					// The table records the preset only after the device accepts its copy.
					if (node.AddPanelPreset(presets))
					{
						AddPresetToTable(newPreset.PresetDescriptor, nodeAddress);
						return true;
					}
				}
				else
				{
					// A queued add returns false. Its table entry is added when the queue runs it.
					_panelPresetQueue.Enqueue(new AddUpdatePPOperation(TELTANEX.VALRIBEX.Storage.Interfaces.OperatorType.Add,
								nodeAddress,
								new PanelPreset(newPreset)));
				}
			}

			return false;
		}

		/// <summary>
		/// Adds a real venue preset to the table, but does not add the preset to the device.  
		/// Should be used when opening, canceling or saving a new venue.  This means the preset
		/// already exists on the device
		/// </summary>
		/// <param name="preset">the preset to add to the table</param>
		/// <param name="nodeID">the id of the node that contains the preset</param>
		public void AddExistingPreset(PanelPreset preset, Node node)
		{
			if (preset == null || node == null)
			{
				return;
			}
			// Recorded only if the device actually reports the preset.
			if (node.GetPanelPreset(preset.PresetDescriptor) != null)
			{
				AddPresetToTable(preset.PresetDescriptor, node.Address);
			}
		}

		/// <summary>
		/// Private method that should ONLY be called after the ability to add preset was
		/// checked.  Adds a preset to the table that is already known to exist on the device.
		/// </summary>
		/// <param name="presetDescriptor"></param>
		/// <param name="nodeAddress"></param>
		private void AddPresetToTable(PresetDescriptor presetDescriptor, ushort nodeAddress)
		{
			//validity checks
			if (presetDescriptor == null || nodeAddress <= 0)
			{
				return;
			}
			// ensure that this key exists
			if (!_storedPresets.ContainsKey(presetDescriptor))
			{
				// if the key does not exist, we are going to have to create everything
				List<ushort> addresses = new List<ushort>();
				addresses.Add(nodeAddress);
				// Each address appears at most once per descriptor. ChangeAddress relies on this,
				// because IndexOf finds only the first occurrence.
				_storedPresets.Add(presetDescriptor, addresses);
			}
			else
			{
				// if the key already exists, we don't have to create teh list or 
				// add the item to the dictionary
				List<ushort> addresses = _storedPresets[presetDescriptor];

				// also check if the node already exists -- this would be bad if we aren't exepting it
				// note: this method is called when opening venues and when the user def copies a panel preset
				// from one device to another, so not catching double preset entries on the same node will break
				// possibly severaly, user defined copy gets trigreed even when there is already a device in that table
				// but only occurs from GUI activity.
				if(!addresses.Contains(nodeAddress))
				{
					addresses.Add(nodeAddress);
				}
				else
				{
					// node already exists
					return;
				}
			}
		}

		#endregion
		#region Preset Modification Methods

		/// <summary>
		/// Updates the value of the preset to the new value.  Expects that it has been verified
		/// prior to this call that the preset value can be updated on all un-busy nodes.
		/// </summary>
		/// <param name="preset"></param>
		public void UpdatePreset(PanelPreset preset)
		{
			if (!_storedPresets.ContainsKey(preset.PresetDescriptor))
			{
				// we do not have a preset with this descriptor in our system
				return;
			}
			List<ushort> nodes = _storedPresets[preset.PresetDescriptor];
			// Devices that no longer exist are skipped, and busy ones get a queued update.
			foreach (ushort nodeAddress in nodes)
			{
				Node n = NodeCollectionManager.Instance.GetNodeByAddress(nodeAddress);
				if (n != null && !n.Busy)
				{
					PanelPreset existingPP = n.GetPanelPreset(preset.PresetDescriptor);
					if (existingPP != null && existingPP.Equals(preset))
					{
						// the preset is the same, skip this node
						continue;
					}
					List<PanelPreset> tempPP = new List<PanelPreset>();
					tempPP.Add(new PanelPreset(preset));
					n.UpdatePanelPreset(tempPP);
				}
				else if (n != null)
				{
					_panelPresetQueue.Enqueue(new AddUpdatePPOperation(TELTANEX.VALRIBEX.Storage.Interfaces.OperatorType.Update,
						nodeAddress, new PanelPreset(preset)));
				}
			}
		}

		#endregion
		#region Remove Preset Methods

		/// <summary>
		/// Removes a collection of items from all the valid devices that they are currently
		/// on. 
		/// </summary>
		/// <param name="presets"></param>
		public void RemovePresets(PresetCollection presets)
		{
			if (presets == null)
			{
				return;
			}
			RemovePresets(presets.ToList());
		}

		public void RemovePresets(List<PanelPreset> presets)
		{
			if (presets == null)
			{
				return;
			}
			// Groups descriptors by device so that each device gets a single remove call covering
			// all of them.
			Dictionary<ushort, List<PresetDescriptor>> devicesByPreset = new Dictionary<ushort, List<PresetDescriptor>>();
			foreach (PanelPreset preset in presets)
			{
				PresetDescriptor pd = preset.PresetDescriptor;
				if (_storedPresets.ContainsKey(pd))
				{
					// the table contains the PD
					List<ushort> addresses = _storedPresets[pd];

					// we need to remove the pd from all devices, but we will handle this on a 
					// per device basis -- so create a new structure that contains a list of PDs for 
					// each device... this way we can remove MULTIPLE presets for the same device the SAME
					// ITERATION OF THIS METHOD
					foreach (ushort address in addresses)
					{
						if (!devicesByPreset.ContainsKey(address))
						{
							devicesByPreset.Add(address, new List<PresetDescriptor>());
						}
						else if (devicesByPreset[address].Contains(pd))
						{
							continue;
						}
						// Removing the dictionary entry doesn't change the addresses list being
						// enumerated, so the loop continues. A descriptor listed twice is handled
						// once, because its entry is gone after the first pass.
						devicesByPreset[address].Add(pd);
						// remove the entry from the storedPresets
						_storedPresets.Remove(pd);
					}
				}
				// else -- the key isn't in our key so nothing special should need to happen
			}
			// now discover if we can remove the panel presets
			foreach (KeyValuePair<ushort, List<PresetDescriptor>> kp in devicesByPreset)
			{
				Node n = NodeCollectionManager.Instance.GetNodeByAddress(kp.Key);
				if (n != null && !n.Busy)
				{
					n.RemovePanelPreset(kp.Value);
				}
				else
				{
					// Missing devices are queued as well. The queue drops items whose device is
					// gone.
					_panelPresetQueue.Enqueue(new DeletePPOperation(kp.Key, kp.Value));
				}
			}
		}

		/// <summary>
		/// Removes a panel preset from all the devices that are in the table
		/// Should only be called after verification that a preset can be deleted.
		/// </summary>
		/// <param name="preset"></param>
		public void RemovePreset(PanelPreset preset)
		{
			if (preset == null)
			{
				return;
			}
			List<PanelPreset> tempList = new List<PanelPreset>();
			tempList.Add(preset);
			RemovePresets(tempList);
		}

		/// <summary>
		/// Removes an address from the preset table completely.  This method does not attempt to ensure 
		/// that the node was actually cleaned up on the device so it should only be called AFTER a node
		/// is cleaned up.
		/// </summary>
		/// <param name="nodeAddress">the address to remove from the PD table</param>
		private void RemoveAddress(ushort nodeAddress)
		{
			// Removals are collected and applied after the loop, because removing dictionary keys
			// during enumeration throws.
			List<PresetDescriptor> keysToRemove = new List<PresetDescriptor>();
			List<ushort> addressToRemove = new List<ushort>();
			foreach (PresetDescriptor pd in _storedPresets.Keys)
			{
				List<ushort> addresses = _storedPresets[pd];
				addressToRemove.Clear();
				foreach (ushort addr in addresses)
				{
					if (addr == nodeAddress)
					{
						addressToRemove.Add(addr);
					}
				}
				foreach (ushort addr in addressToRemove)
				{
					addresses.Remove(addr);
				}

				// A descriptor left with no device is dropped from the table.
				if (addresses.Count == 0)
				{
					keysToRemove.Add(pd);
				}
			}
			foreach (PresetDescriptor pd in keysToRemove)
			{
				_storedPresets.Remove(pd);
			}
		}

		#endregion

		#region Address Change Methods

		/// <summary>
		/// After a venue is loaded, this function can be called to set the
		/// temporary addresses to their intended addresses
		/// </summary>
		public void ChangeAddress(ushort nodeAddressOld, ushort nodeAddressNew)
		{
			// Indices are applied after the loop, because setting a List element during foreach
			// throws.
			List<int> indicesToChange = new List<int>();
			foreach (List<ushort> addresses in _storedPresets.Values)
			{
				indicesToChange.Clear();
				foreach (ushort addr in addresses)
				{
					if (addr == nodeAddressOld)
					{
						int index = addresses.IndexOf(nodeAddressOld);
						indicesToChange.Add(index);
					}
				}
				indicesToChange.ForEach(delegate(int index)
				{
					addresses[index] = nodeAddressNew;
				});
			}
		}

		#endregion Address Change Methods

		#region Useful Query Methods

		public List<ushort> GetAddresses(PanelPreset preset)
		{
			if (_storedPresets.ContainsKey(preset.PresetDescriptor))
			{
				// Returns the table's own list, not a copy, so changes by the caller change the
				// table. Returns null for an unknown descriptor.
				return _storedPresets[preset.PresetDescriptor];
			}
			return null;
		}

		public void Clear()
		{
			foreach (List<ushort> addresses in _storedPresets.Values)
			{
				// Lists already handed out by GetAddresses become empty too.
				addresses.Clear();
			}
			_storedPresets.Clear();
			_panelPresetQueue.Clear();
		}
		#endregion

		#region Queue Processing Methods

		public void ProcessPanelPresetQueue()
		{
			// The count is taken as a snapshot. Items re-queued for busy devices wait for the next
			// call, so each item is tried at most once per call.
			int count = _panelPresetQueue.Count;

			while (count > 0)
			{
				count--;
				TELTANEX.VALRIBEX.Storage.Interfaces.IPPQueueItem item = _panelPresetQueue.Dequeue();
				if (item != null)
				{
					Node node = NodeCollectionManager.Instance.GetNodeByAddress(item.DeviceId);
					// Items for devices that no longer exist are dequeued and dropped.
					if (node != null )
					{
						if (node.Busy)
						{
							// put the item back in the queue
							_panelPresetQueue.Enqueue(item);
						}
						else
						{
							switch (item.Operation)
							{
								case TELTANEX.VALRIBEX.Storage.Interfaces.OperatorType.Add:
									List<PanelPreset> addPresets = item.Operand as List<PanelPreset>;
									if (node.AddPanelPreset(addPresets) && addPresets != null)
									{
										foreach (PanelPreset addedPreset in addPresets)
										{
											AddPresetToTable(addedPreset.PresetDescriptor, node.Address);
										}
									}
									break;
								case TELTANEX.VALRIBEX.Storage.Interfaces.OperatorType.Update:
									// Update and delete leave the table alone. UpdatePreset
									// doesn't change it, and RemovePresets already dropped the
									// entries before queueing.
									node.UpdatePanelPreset(item.Operand as List<PanelPreset>);
									break;
								case TELTANEX.VALRIBEX.Storage.Interfaces.OperatorType.Delete:
									node.RemovePanelPreset(item.Operand as List<PresetDescriptor>);
									break;
							}
						}
					}
				}
			}
		}

		public bool HasPresetsInQueue(ushort deviceId)
		{
			return _panelPresetQueue.HasOperationsForId(deviceId);
		}
		#endregion

		#region Event Handlers
		private void nodeManager_NodeAddressChanged(ushort nodeAddressOld, ushort nodeAddressNew)
		{
			ChangeAddress(nodeAddressOld, nodeAddressNew);
		}

		private void nodeManager_NodeRemoved(Node n)
		{
			RemoveAddress(n.Address);
		}
		#endregion Event Handlers


	}
}
