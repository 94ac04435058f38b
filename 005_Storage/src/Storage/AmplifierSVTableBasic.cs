/*
 * Resolves a device address and channel number to state variables through tables in the in-memory
 * SADatabase dataset. The node's ClassID selects rows in ClassObjectAssociations, which are
 * filtered by channel and object type through the Objects table. The chosen Objects row supplies
 * either an object address or, when that is null, a fallback to the node's first virtual device.
 * Filter and monitor tables hold numeric state variable ids, which are cast to ushort and used as
 * keys into that object's StateVariables. GetEQParamsForChannel gathers an equalizer's ids into
 * parallel lists, and GetMonitorParameter returns a single monitor value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Storage.Database;
using Storage.Database.SADatabaseDataSetTableAdapters;

using TELTANEX.VALRIBEX.Networking;

namespace TELTANEX.VALRIBEX.Storage
{
    public class AmplifierSVTableBasic
    {
        /// <summary>
        /// Returns all current parameters set for an equalizer.
        /// </summary>
        /// <param name="deviceAddress">the address of the device</param>
        /// <param name="channelNumber">the channelNumber of</param>
        /// <returns>
        /// EQ_SVs
        /// </returns>
        public static EQ_SVs GetEQParamsForChannel(ushort deviceAddress, int channelNumber)
        {
            EQ_SVs table = new EQ_SVs();
            SADatabaseDataSet.ObjectsRow objRow;
            Storage.Object objectWithSVs;

            // When the channel has no EQ object, the caller gets a table with null bypass entries
            // and all lists empty, not null.
            if (!TryGetEqObject(deviceAddress, channelNumber, out objRow, out objectWithSVs))
            {
                return table;
            }

            // Each bypass column is optional, so a null column leaves the matching field null.
            if (!objRow.IsBypass8Null())
            {
                table.bypass8 = objectWithSVs.StateVariables[(ushort)objRow.Bypass8];
            }
            if (!objRow.IsBypass16Null())
            {
                table.bypass16 = objectWithSVs.StateVariables[(ushort)objRow.Bypass16];
            }

            // filterIDs is a deferred query, so Count() and the foreach below each scan the
            // association table again.
            IEnumerable<int> filterIDs = GetFilterIds(objRow.ObjectId);
            int count = filterIDs.Count(); // # of EQ filters

            // Each filter adds exactly one entry to every list, with null where its column is
            // empty, so the lists stay parallel. For example, two filters where the second has no
            // Q give filterNumber [f1, f2] and Q [sv, null], and index i in any list belongs to
            // filterNumber[i].
            foreach (int filterID in filterIDs)
            {
                // GetFilter returns null when the id matches zero or several Filters rows, and the
                // IsEnableNull call that follows would then throw.
                SADatabaseDataSet.FiltersRow filter = GetFilter(filterID);
                table.filterNumber.Add(filterID);

                if (!filter.IsEnableNull())
                {
                    table.enable.Add(objectWithSVs.StateVariables[(ushort)filter.Enable]);
                }
                else
                {
                    table.enable.Add(null);
                }

                if (!filter.IsFrequencyNull())
                {
                    table.frequency.Add(objectWithSVs.StateVariables[(ushort)filter.Frequency]);
                }
                else
                {
                    table.frequency.Add(null);
                }

                if (!filter.IsQNull())
                {
                    table.Q.Add(objectWithSVs.StateVariables[(ushort)filter.Q]);
                }
                else
                {
                    table.Q.Add(null);
                }

                if (!filter.IsSlopeNull())
                {
                    table.slope.Add(objectWithSVs.StateVariables[(ushort)filter.Slope]);
                }
                else
                {
                    table.slope.Add(null);
                }

                if (!filter.IsGainNull())
                {
                    table.gain.Add(objectWithSVs.StateVariables[(ushort)filter.Gain]);
                }
                else
                {
                    table.gain.Add(null);
                }

                if (!filter.IsTypeNull())
                {
                    table.type.Add(objectWithSVs.StateVariables[(ushort)filter.Type]);
                }
                else
                {
                    table.type.Add(null);
                }
            }// foreach

            return table;
        }

        /// <summary>
        /// Holds the equalizer state variables that GetEQParamsForChannel fills in. The constructor
        /// starts every list empty, so callers can read Count without null checks.
        /// </summary>
        public class EQ_SVs
        {
            public StateVariable bypass8;
            public StateVariable bypass16;
            /// <summary>
            /// Filter ids, kept in the order the association table gives them. The six lists below
            /// are indexed in step with this one.
            /// </summary>
            public List<int> filterNumber;
            public List<StateVariable> enable;
            public List<StateVariable> frequency;
            public List<StateVariable> Q;
            public List<StateVariable> slope;
            public List<StateVariable> gain;
            public List<StateVariable> type;

            public EQ_SVs()
            {
                this.bypass8 = null;
                this.bypass16 = null;
                this.filterNumber = new List<int>();
                this.enable = new List<StateVariable>();
                this.frequency = new List<StateVariable>();
                this.Q = new List<StateVariable>();
                this.slope = new List<StateVariable>();
                this.gain = new List<StateVariable>();
                this.type = new List<StateVariable>();
            }
        }//class

        /// <summary>
        /// Tries each Monitor object on the channel in association order. It returns the first
        /// object's state variable when the chosen monitor table has an id for it and its Objects
        /// row exists, and returns null otherwise. node.ClassID is read without a null check, so
        /// the address must resolve to a node.
        /// </summary>
        public static StateVariable GetMonitorParameter(ushort deviceAddress, int channelNumber, MonitorParameterType type)
        {
            Node node = NodeCollectionManager.Instance.GetNodeByAddress(deviceAddress);
            foreach (int objectID in GetObjectIds(node.ClassID, channelNumber, ObjectTypes.Monitor))
            {
                int svID = GetMonitorSvId(objectID, type);
                SADatabaseDataSet.ObjectsRow objRow = GetObject(objectID);

                if (svID != -1 && objRow != null)
                {
                    Storage.Object def;

                    // A null ObjectAddress means the values live on the node's first virtual
                    // device. Otherwise the object is found by an IQNetAddress built from the
                    // device address and the stored object address.
                    if (objRow.IsObjectAddressNull())
                    {
                        def = node.VirtualDevices[0];
                    }
                    else
                    {
                        def = node.FindObjectByAddress(new IQNetAddress(deviceAddress, (uint)objRow.ObjectAddress));
                    }
                    return def.StateVariables[(ushort)svID];
                }
            }
            return null;
        }

        /// <summary>
        /// Get the equalizer object definition.
        /// </summary>
        /// <param name="deviceAddress">the address of the device</param>
        /// <param name="channelNumber">the channelNumber of</param>
        /// <returns>
        /// true iff channel has an EQ object
        /// SADatabaseDataSet.ObjectsRow</returns>
        public static bool TryGetEqObject(ushort deviceAddress, int channelNumber, out SADatabaseDataSet.ObjectsRow objectRow, out Storage.Object eqObject)
        {
            // Only the first EQ object found for the channel is used (see GetObjectId). Both out
            // values are null on the first false return, and the second false return happens when
            // the Objects row is missing. As in GetMonitorParameter, the address must resolve to a
            // node.
            Node node = NodeCollectionManager.Instance.GetNodeByAddress(deviceAddress);

            int objectId = GetObjectId(node.ClassID, channelNumber, ObjectTypes.EqFilter);
            if (objectId == -1)
            {
                objectRow = null;
                eqObject = null;
                return false;
            }
            objectRow = GetObject(objectId);

            if (objectRow == null)
            {
                eqObject = null;
                return false;
            }

            if (objectRow.IsObjectAddressNull())
            {
                eqObject = node.VirtualDevices[0];
            }
            else
            {
                eqObject = node.FindObjectByAddress(new IQNetAddress(deviceAddress, (uint)objectRow.ObjectAddress));
            }
            return true;
        }

        /// <summary>
        /// fetches a tuple from the Filters table in the database.
        /// </summary>
        /// <param name="filterId">
        /// the id of the filter to fetch
        /// </param>
        /// <returns>
        /// Storage.Database.SADatabaseDataSet.FiltersRow
        /// </returns>
        public static SADatabaseDataSet.FiltersRow GetFilter(int filterId)
        {
            // A row is returned only when exactly one row matches, so ordering by FilterNumber
            // does not change the result. Zero or duplicate matches give null, and Count() and
            // ElementAt each run the query.
            IEnumerable<SADatabaseDataSet.FiltersRow> filters = from filter in SADatabase.Instance.DataSet.Filters.OrderBy(filter => filter.FilterNumber)
                                                                where filter.FilterId == filterId
                                                                select filter;

            if (filters.Count() == 1)
            {
                return filters.ElementAt(0);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// fetches the ids of all filters in an object from the ObjectFilterAssociations table.
        /// </summary>
        /// <param name="objectId">
        /// the id of the object
        /// </param>
        /// <returns>
        /// ids of the filters
        /// </returns>
        public static IEnumerable<int> GetFilterIds(int objectId)
        {
            // The result is not materialised, so every enumeration re-queries the table. Duplicate
            // association rows yield the same filter id twice.
            IEnumerable<int> filterIDs = from assoc in SADatabase.Instance.DataSet.ObjectFilterAssociations where assoc.ObjectId == objectId select assoc.FilterId;
            return filterIDs;
        }

        /// <summary>
        /// fetches a tuple from the objects table in the database.
        /// </summary>
        /// <param name="objectId">
        /// the id of the object to fetch
        /// </param>
        /// <returns>
        /// Storage.Database.SADatabaseDataSet.ObjectsRow
        /// </returns>
        private static SADatabaseDataSet.ObjectsRow GetObject(int objectId)
        {
            // As with GetFilter, a missing or duplicated ObjectId gives null rather than a row.
            IEnumerable<SADatabaseDataSet.ObjectsRow> objects = from o in SADatabase.Instance.DataSet.Objects where o.ObjectId == objectId select o;

            if (objects.Count() == 1)
            {
                return objects.ElementAt(0);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// fetches all tuples from the ClassObjectAssociations where ClasId == classId.
        /// </summary>
        /// <param name="classId">
        /// the id of the class for which associated objects should be found
        /// </param>
        /// <returns>
        /// list of ids of the found objects
        /// </returns>
        private static IEnumerable<int> GetObjectIds(int classId, int channelNumber, ObjectTypes type)
        {
            // Associated ids that have no Objects row are dropped. The matches are copied into a
            // list so that callers enumerate a fixed result.
            IEnumerable<int> objIds = from assoc in SADatabase.Instance.DataSet.ClassObjectAssociations where assoc.ClassId == classId select assoc.ObjectId;
            List<int> result = new List<int>();

            foreach (int objId in objIds)
            {
                SADatabaseDataSet.ObjectsRow obj = GetObject(objId);
                if (obj != null)
                {
                    // ObjectType is stored as an int, so it is compared with the enum's underlying
                    // value.
                    if (obj.ChannelNumber == channelNumber && obj.ObjectType == (int)type)
                    {
                        result.Add(objId);
                    }
                }
            }
            return result;
        }

        public static int GetObjectId(int classId, int channelNumber, ObjectTypes type)
        {
            IEnumerable<int> objIds = GetObjectIds(classId, channelNumber, type);
            // -1 signals that no object matched. When several match, the first in association
            // order wins.
            if (objIds.Count() > 0)
            {
                return objIds.ElementAt(0);
            }
            return -1;
        }

        private static int GetMonitorSvId(int objectId, MonitorParameterType sv)
        {

            IEnumerable<int> id;
            // Each monitor type has its own table keyed by ObjectId, whose Value column holds the
            // state variable id. An unhandled type gets an empty sequence and so returns -1.
            switch (sv)
            {
                case MonitorParameterType.InputClip:
                    id = from item in SADatabase.Instance.DataSet.InputClip
                         where item.ObjectId == objectId
                         select item.Value;
                    break;
                case MonitorParameterType.InputMeter:
                    id = from item in SADatabase.Instance.DataSet.InputMeter
                         where item.ObjectId == objectId
                         select item.Value;
                    break;
                case MonitorParameterType.LimitLed:
                    id = from item in SADatabase.Instance.DataSet.LimitLed
                         where item.ObjectId == objectId
                         select item.Value;
                    break;
                case MonitorParameterType.LoadLed:
                    id = from item in SADatabase.Instance.DataSet.LoadLed
                         where item.ObjectId == objectId
                         select item.Value;
                    break;
                case MonitorParameterType.OutputClip:
                    id = from item in SADatabase.Instance.DataSet.OutputClip
                         where item.ObjectId == objectId
                         select item.Value;
                    break;
                case MonitorParameterType.OutputLevel:
                    id = from item in SADatabase.Instance.DataSet.OutputLevel
                         where item.ObjectId == objectId
                         select item.Value;
                    break;
                case MonitorParameterType.OutputMeter:
                    id = from item in SADatabase.Instance.DataSet.OutputMeter
                         where item.ObjectId == objectId
                         select item.Value;
                    break;
                case MonitorParameterType.OutputPeakMeter:
                    id = from item in SADatabase.Instance.DataSet.OutputPeakMeter
                         where item.ObjectId == objectId
                         select item.Value;
                    break;
                case MonitorParameterType.OutputMute:
                    id = from item in SADatabase.Instance.DataSet.OutputMute
                         where item.ObjectId == objectId
                         select item.Value;
                    break;
                case MonitorParameterType.ReadyLed:
                    id = from item in SADatabase.Instance.DataSet.ReadyLed
                         where item.ObjectId == objectId
                         select item.Value;
                    break;
                case MonitorParameterType.TempLed:
                    id = from item in SADatabase.Instance.DataSet.TempLed
                         where item.ObjectId == objectId
                         select item.Value;
                    break;
                case MonitorParameterType.AC:
                    id = from item in SADatabase.Instance.DataSet.AC
                         where item.ObjectId == objectId
                         select item.Value;
                    break;
                default:
                    id = new List<int>();
                    break;
            }
            // fill results

            if (id.Count() > 0)
            {
                return id.ElementAt(0);
            }
            return -1;
        }
    }//class
}
