/*
 * Answers placement questions for a line array: which speaker models and circuit ids may go at a
 * given grid position, and at which row a model should be inserted. Positions are Points whose Y
 * is a 1-based row from the top. Suspension checks flow from GetAvailableModels through
 * GetSuspendedModels and CanSuspendBelow to SpeakerArrayRule and the lookup table, while product
 * data comes from NodeCollectionManager. The class has no fields, so each call reads the current
 * array afresh.
 */
namespace TELTANEX.VALRIBEX.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.Linq;
    using global::Storage.ArrayLookupTable;
    using TeltaNexApp;
    using Interfaces;

    public class SpeakerArrayLogic
    {
        /// <summary>
        /// Lazily yields every product whose container type is Array, re-reading the product
        /// collection on each enumeration.
        /// </summary>
        public static IEnumerable<string> LineArrayModelNames
        {
            get
            {
                foreach (string name in NodeCollectionManager.Instance.Products.Keys) // Keys is an ICollection of the product names
                {
                    if (NodeCollectionManager.Instance.Products[name].ContainerType == DeviceContainerType.Array)
                    {
                        yield return name;
                    }
                }
            }
        }

        /// <summary>
        /// The circuit id currently at the position is looked up, and the model is allowed only if
        /// it appears in GetAvailableModels for that spot.
        /// </summary>
        public static bool CanAddToArray(string model, Point position, SpeakerArray array)
        {
            int circuitId = array.GetCircuitIdForPosition(position);
            return GetAvailableModels(position, circuitId, array).Exists(delegate(string modelName) { return modelName == model;  });
        }
        
        public static bool CanHaveCircuitAtPosition(Point position, int circuitId, SpeakerArray array)
        {
            // Circuit 0 is accepted at any position without consulting the array.
            if (circuitId == 0) return true;
            return GetAvailableCircuits(position, array).Exists(delegate(int circuit) { return circuit == circuitId; });
        }

        public static bool CanSuspendBelow(string aboveModel, string belowModel)
        {
            return SpeakerArrayRule.CanInsertBelow(aboveModel, belowModel);
        }

        /// <summary>
        /// Returns true for an empty list; otherwise the first above model that rejects belowModel
        /// ends the check with false.
        /// </summary>
        public static bool CanSuspendBelow(List<string> aboveModels, string belowModel)
        {
            foreach (string aboveModel in aboveModels)
            {
                if (!CanSuspendBelow(aboveModel, belowModel))
                {
                    return false;
                }
            }

            return true;
        }

        public static List<int> GetModelNumbersForEachCircuit(string model, int modelCount, CircuitModes mode, SubwooferModes subMode, RackConfig rackSetup)
        {
            return ArrayLookupTable.Instance.GetCircuitsList(model, mode, subMode, rackSetup, modelCount);
        }

        /// <summary>
        /// Keeps each array model name that is itself in aboveModels or that appears in the
        /// suspended-model list of every above model. For example, with aboveModels [A, B], a model
        /// C is kept only if both A's and B's lists contain it; with an empty aboveModels every
        /// array model is returned.
        /// </summary>
        public static List<string> GetSuspendedModels(List<string> aboveModels)
        {
            List<string> suspendedModel = new List<string>();

            foreach (string name in LineArrayModelNames)
            {
                bool add = true;

                if (!aboveModels.Contains(name))
                {
                    foreach (string model in aboveModels)
                    {
                        List<string> suspendModels = ArrayLookupTable.Instance.GetSuspendedModels(model);

                        if (!suspendModels.Contains(name))
                        {
                            add = false;
                            break;
                        }
                    }
                }

                if (add)
                {
                    suspendedModel.Add(name);
                }
            }

            return suspendedModel;
        }

        public static List<int> GetAvailableCircuits(Point position, SpeakerArray array)
        {
            return GetAvailableCircuits("", position, array);
        }

        /// <summary>
        /// Collects circuits already used in the position's column. A device whose rule allows
        /// non-adjacent models contributes its circuit wherever it sits; any other device
        /// contributes only when it is directly above the position.
        /// </summary>
        public static List<int> GetAvailableCircuits(string model, Point position, SpeakerArray array)
        {
            List<int> circuits = new List<int>();
            int nodesInColumn = 0;

            foreach (var node in array.AllVenueDevices)
            {
                Point nodePosition = array.PositionOf(node);

                // Every device in the column is counted here, including ones that are not
                // IDeviceInfo and so add no circuit.
                if (nodePosition.X == position.X)
                {
                    nodesInColumn++;

                    var deviceInfo = node as IDeviceInfo;

                    if (deviceInfo != null)
                    {
                        SpeakerArrayRule arrayRule = GetArrayRuleForModel(deviceInfo.Model);

                        if (arrayRule != null && arrayRule.CanHaveNonAdjacentModel)
                        {
                            AddIfNonExistent(circuits, array.GetCircuitIdForPosition(nodePosition));
                        }
                        else if (nodePosition.Y == position.Y - 1)
                        {
                            AddIfNonExistent(circuits, array.GetCircuitIdForPosition(nodePosition));
                            // Leaving the loop here also stops counting nodesInColumn, so it then
                            // covers only the column's devices visited so far.
                            break;
                        }
                    }
                }
            }

            circuits.Sort();

            // The position's own circuit is added after the sort, so it may sit out of order at
            // the end.
            if (array.GetCircuitIdForPosition(position) != 0)
            {
                AddIfNonExistent(circuits, array.GetCircuitIdForPosition(position));
            }

            // A position below the counted devices, other than row 1, is also offered a new
            // circuit. For example, with three devices counted, row 4 gets
            // GetNextAvailableCircuitId, while row 1 never does.
            if (position.Y > nodesInColumn && position.Y != 1)
            {
                AddIfNonExistent(circuits, array.GetNextAvailableCircuitId());
            }

            return circuits;
        }

        public static List<string> GetAvailableModels(Point position, int circuitId, SpeakerArray array)
        {
            List<string> returnModels = new List<string>();
            array.GetPositionsInCircuit(circuitId);

            // Row Count + 1 means appending at the bottom, so a model qualifies if it can hang
            // below every model now in the array.
            if (position.Y == array.AllVenueDevices.Count + 1)
            {
                AddIfNonExistent(returnModels, GetSuspendedModels(GetModelNames(array)));
            }
            else
            {
                // Inserting at an inner row: candidates must suit rows 1 to Y - 1, and because
                // rows Y onward move down, each candidate must also accept all of them below it.
                // For example, with rows A, B, C and Y = 2, a candidate X comes from
                // GetSuspendedModels([A]) and stays only if X accepts both B and C. At Y = 1 the
                // range above is empty, so every array model starts as a candidate.
                Point posStart = new Point(position.X, 1);
                Point posEnd = new Point(position.X, position.Y - 1);

                foreach (string suspendModel in GetSuspendedModels(GetModelNames(posStart, posEnd, array)))
                {
                    bool add = true;
                    Point posEnd2 = new Point(position.X, array.AllVenueDevices.Count);

                    foreach (string model in GetModelNames(position, posEnd2, array))
                    {
                        if (!CanSuspendBelow(suspendModel, model))
                        {
                            add = false;
                            break;
                        }
                    }

                    if (add)
                    {
                        AddIfNonExistent(returnModels, suspendModel);
                    }
                }
            }

            returnModels.Sort();
            return returnModels;
        }

        public static List<string> GetBandpasses(string model, CircuitModes mode, SubwooferModes subMode, RackConfig rackSetup)
        {
            return ArrayLookupTable.Instance.GetBandpasses(model, mode, subMode, rackSetup);
        }

        public static ushort GetInsertionPosition(string model, SpeakerArray array)
        {
            List<string> models = GetModelNames(array);
            // Looks for the last row holding the same model; FindLastIndex returns -1 when it is
            // absent.
            int index = models.FindLastIndex(delegate(string device) { return device.Equals(model); });

            if (index >= 0)
            {
                // The list index is 0-based and rows are 1-based, so index + 2 is the row just
                // below that last match; with models [A, B, A] and model A this tries row 4.
                Point pos = new Point(0, index + 2);

                if (CanAddToArray(model, pos, array))
                {
                    return (ushort)(index + 2);
                }
            }

            // Otherwise the method scans upward from the append row Count + 1 to row 1 and returns
            // the first row that accepts the model, so lower rows are preferred.
            for (int i = models.Count + 1; i > 0; i--)
            {
                Point pos = new Point(0, i);
                
                if (CanAddToArray(model, pos, array))
                {
                    return (ushort)i;
                }
            }

            // 0 is returned when no row accepts the model; rows start at 1, so 0 is not a valid
            // position.
            return 0;
        }

        public static int GetNumberOfBandpasses(string model, CircuitModes mode, SubwooferModes subMode, RackConfig rackSetup)
        {
            return SpeakerArrayLogic.GetBandpasses(model, mode, subMode, rackSetup).Count;
        }

        /// <summary>
        /// The linear Contains check drops repeats and keeps items in order of first occurrence.
        /// </summary>
        private static void AddIfNonExistent(List<string> list, string item)
        {
            if (!list.Contains(item))
            {
                list.Add(item);
            }
        }

        private static void AddIfNonExistent(List<string> list, IEnumerable<string> item)
        {
            foreach (var i in item)
            {
                AddIfNonExistent(list, i);
            }
        }
        
        private static void AddIfNonExistent(List<int> list, int item)
        {
            if (!list.Contains(item))
            {
                list.Add(item);
            }
        }

        private static void AddIfNonExistent(List<int> list, IEnumerable<int> item)
        {
            foreach (var i in item)
            {
                AddIfNonExistent(list, i);
            }
        }

        /// <summary>
        /// Gets a list of all models of all the devices in the line array.
        /// </summary>
        /// <param name="array">The Speaker array to search in.</param>
        /// <returns>A list of model names for all devices in the line array.</returns>
        private static List<string> GetModelNames(SpeakerArray array)
        {
            Point posStart = new Point(0, 1);
            Point posEnd = new Point(0, array.AllVenueDevices.Count);

            return GetModelNames(posStart, posEnd, array);
        }

        /// <summary>
        /// Gets a range of models of the devices in the line array.
        /// </summary>
        /// <param name="posStart">The starting postion in the array to look from.</param>
        /// <param name="posEnd">The ending position in the array to look till.</param>
        /// <param name="array">The speaker array to search in.</param>
        /// <returns>A list of model names for the devices in the line array in the defined range.</returns>
        private static List<string> GetModelNames(Point posStart, Point posEnd, SpeakerArray array)
        {
            List<string> models = new List<string>();
            // The range is inclusive at both ends and compares only Y, so the X of posStart and
            // posEnd does not narrow it.
            IEnumerable<IVenueDevice> nodes = array.AllVenueDevices.FindAll(delegate(IVenueDevice node)
                                                       {
                                                           Point posNode = array.PositionOf(node);
                                                           return posNode.Y >= posStart.Y && array.PositionOf(node).Y <= posEnd.Y;
                                                       });

            // Sorting by Y puts the names in top-to-bottom row order. Devices that are not
            // IDeviceInfo are skipped, so the list can be shorter than the range.
            foreach (IVenueDevice node in nodes.OrderBy(n => array.PositionOf(n).Y))
            {
                var deviceInfo = node as IDeviceInfo;

                if (deviceInfo != null)
                {
                    models.Add(deviceInfo.Model);
                }
            }

            return models;
        }

        /// <summary>
        /// Gets the <see cref="SpeakerArrayRule"/> for a given model name.
        /// </summary>
        /// <param name="modelName">The model name to get the rule for.</param>
        /// <returns>A <see cref="SpeakerArrayRule"/> if the model exists in the other wise null.</returns>
        private static SpeakerArrayRule GetArrayRuleForModel(string modelName)
        {
            if (NodeCollectionManager.Instance.Products.Contains(modelName))
            {
                return NodeCollectionManager.Instance.Products[modelName].ArrayRule;
            }

            return null;
        }
    }
}
