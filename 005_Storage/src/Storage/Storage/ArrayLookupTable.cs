using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;

using Storage.Database;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.Utils;

namespace Storage.ArrayLookupTable
{
  public class ArrayLookupTable
  {
    private SADatabase _dbInstance;

    private EnumDescConverter _ampChannelConverter;
    private EnumDescConverter _circuitModesConverter;
    private EnumDescConverter _subModesConverter;
    private EnumDescConverter _rackConfigConverter;

    private Dictionary<string, List<string>> _suspendedModelsCache;

    private static ArrayLookupTable _instance;
    public static ArrayLookupTable Instance
    {
      get
      {
        if (_instance == null)
        {
          _instance = new ArrayLookupTable();
        }

        return _instance;
      }
    }

    /// <summary>
    /// Default constructor.
    /// </summary>
    public ArrayLookupTable()
    {
      _dbInstance = SADatabase.Instance;

      _ampChannelConverter = new EnumDescConverter(typeof(BandpassChannelTypes));
      _circuitModesConverter = new EnumDescConverter(typeof(CircuitModes));
      _subModesConverter = new EnumDescConverter(typeof(SubwooferModes));
      _rackConfigConverter = new EnumDescConverter(typeof(RackConfig));

      _suspendedModelsCache = new Dictionary<string, List<string>>();
    }

    /// <summary>
    /// All devices.
    /// </summary>
    public IEnumerable<string> Devices
    {
      get
      {
        foreach (SADatabaseDataSet.DevicesRow device in _dbInstance.DataSet.Devices.OrderBy(item => item.Name))
        {
          yield return device.Name;
        }
      }
    }

    /// <summary>
    /// All circuit modes.
    /// </summary>
    public IEnumerable<string> Modes
    {
      get
      {
        foreach (SADatabaseDataSet.ModesRow mode in _dbInstance.DataSet.Modes.OrderBy(item => item.Name))
        {
          yield return mode.Name;
        }
      }
    }

    /// <summary>
    /// All acceptable rack configurations.
    /// </summary>
    public IEnumerable<string> RackConfigs
    {
      get
      {
        foreach (SADatabaseDataSet.RackConfigRow rackConfig in _dbInstance.DataSet.RackConfig.OrderBy(item => item.Name))
        {
          yield return rackConfig.Name;
        }
      }
    }

    /// <summary>
    /// All subwoofer modes.
    /// </summary>
    public IEnumerable<string> SubModes
    {
      get
      {
        foreach (SADatabaseDataSet.SubModesRow subMode in _dbInstance.DataSet.SubModes.OrderBy(item => item.Name))
        {
          yield return subMode.Name;
        }
      }
    }

    /// <summary>
    /// Converts an amp channel string to an enum representative.
    /// </summary>
    /// <param name="value">The amp channel configuration.</param>
    /// <returns>The enum number.</returns>
    public BandpassChannelTypes AmpChannelConfigFromString(string value)
    {
      object returnType = _ampChannelConverter.ConvertFromString(value);
      if (returnType is BandpassChannelTypes)
      {
        return (BandpassChannelTypes)returnType;
      }
      else
      {
        return BandpassChannelTypes.None;
      }
    }

    /// <summary>
    /// Add a new device to the LookupTable.
    /// </summary>
    /// <param name="name">The device name.</param>
    public void AddDevice(string name)
    {
        _dbInstance.DataSet.Devices.AddDevicesRow(name);
        _dbInstance.DevicesAdapter.Update(_dbInstance.DataSet.Devices);
        _dbInstance.DevicesAdapter.Fill(_dbInstance.DataSet.Devices);
    }

    /// <summary>
    /// Add a new circuit mode to the LookupTable.
    /// </summary>
    /// <param name="name">The circuit mode.</param>
    public void AddMode(string name)
    {
        _dbInstance.DataSet.Modes.AddModesRow(name);
        _dbInstance.ModesAdapter.Update(_dbInstance.DataSet.Modes);
        _dbInstance.ModesAdapter.Fill(_dbInstance.DataSet.Modes);
    }

    /// <summary>
    /// Add a new subwoofer mode to the LookupTable.
    /// </summary>
    /// <param name="name">The subwoofer mode.</param>
    public void AddSubMode(string name)
    {
        _dbInstance.DataSet.SubModes.AddSubModesRow(name);
        _dbInstance.SubModesAdapter.Update(_dbInstance.DataSet.SubModes);
        _dbInstance.SubModesAdapter.Fill(_dbInstance.DataSet.SubModes);
    }

    /// <summary>
    /// Converts a circuit mode string to an enum representative.
    /// </summary>
    /// <param name="value">The circuit mode configuration.</param>
    /// <returns>The enum number.</returns>
    public CircuitModes CircuitModeFromString(string value)
    {
      object returnType = _circuitModesConverter.ConvertFromString(value);
      if (returnType is CircuitModes)
      {
        return (CircuitModes)returnType;
      }
      else
      {
        return CircuitModes.None;
      }
    }

    /// <summary>
    /// Converts a circuit mode enumeration into a descriptive string.
    /// </summary>
    /// <param name="mode">The circuit mode configuration.</param>
    /// <returns>The descriptive circuit mode.</returns>
    public string CircuitModeToString(CircuitModes mode)
    {
      return _circuitModesConverter.ConvertToString(mode);
    }

    /// <summary>
    /// Destroys instance.
    /// </summary>
    public static void DestroyInstance()
    {
      if (_instance != null)
      {
        _instance.Dispose();
        _instance = null;    
      }
    }

    /// <summary>
    /// Returns the amp count for a given rack configuration.
    /// </summary>
    /// <param name="rackSetup">The rack configuration.</param>
    /// <returns>The device amp count for the given configuration.</returns>
    public int GetAmpCount(RackConfig rackSetup)
    {
      int rackConfigId = GetRackConfigId(rackSetup);

      // check to see if rack configuration exists
      if (rackConfigId == -1)
      {
        return 0;
      }

      return (from config in _dbInstance.DataSet.RackConfig
              where config.RackConfigId == rackConfigId
              select config.AmpCount).Single();
    }

    /// <summary>
    /// Returns the bandpasses for the given parameters.
    /// </summary>
    /// <param name="modelName">The device name.</param>
    /// <param name="circuitMode">The circuit mode.</param>
    /// <param name="subMode">The subwoofer mode.</param>
    /// <param name="rackSetup">The rack configuration.</param>
    /// <returns>The device bandpasses.</returns>
    public List<string> GetBandpasses(string modelName, CircuitModes circuitMode, SubwooferModes subMode, RackConfig rackSetup)
    {
      int rackId = GetRackId(modelName, circuitMode, subMode, rackSetup);

      // check to see if bandpass exists
      if (rackId == -1)
      {
        return new List<string>();
      }

      var result = (from bandpass in _dbInstance.DataSet.Bandpasses
                    where bandpass.RackId == rackId
                    select bandpass.Label);
      List<string> parsedResult;
      ParseDatabaseResult<string>(result, out parsedResult);
      return parsedResult;
    }

    /// <summary>
    /// Returns the circuits for the given parameters.
    /// </summary>
    /// <param name="modelName">The device name.</param>
    /// <param name="circuitMode">The circuit mode.</param>
    /// <param name="subMode">The subwoofer mode.</param>
    /// <param name="rackSetup">The rack configuration.</param>
    /// <param name="numberOfDevices">The number of devices installed per rack.</param>
    /// <returns>The device circuits.</returns>
    public List<int> GetCircuitsList(string modelName, CircuitModes circuitMode, SubwooferModes subMode, RackConfig rackSetup, int numberOfDevices)
    {
      int rackId = GetRackId(modelName, circuitMode, subMode, rackSetup);

      // check to see if circuits exist
      if (rackId == -1)
      {
        return new List<int>();
      }

      var result = (from lookup in _dbInstance.DataSet.LookupTable
                    where ((lookup.RackId == rackId) && (lookup.NumOfDevices == numberOfDevices))
                    select lookup.ModelsInCircuits);
      List<int> parsedResult;
      ParseDatabaseResult<int>(result, out parsedResult);
      return parsedResult;
    }

    /// <summary>
    /// Returns the suggested rack configuration for the given parameters.
    /// </summary>
    /// <param name="modelName">The device name.</param>
    /// <param name="circuitMode">The circuit mode.</param>
    /// <param name="subMode">The subwoofer mode.</param>
    /// <param name="rackSetup">The rack configuration.</param>
    /// <returns>The suggested device rack.</returns>
    public List<string> GetRackConfiguration(string modelName, CircuitModes circuitMode, SubwooferModes subMode, RackConfig rackSetup)
    {
      int rackId = GetRackId(modelName, circuitMode, subMode, rackSetup);

      // check to see if rack configuration exists
      if (rackId == -1)
      {
        return new List<string>();
      }

      var result = (from rack in _dbInstance.DataSet.Racks
                    where rack.RackId == rackId
                    select rack.RackSetup);
      List<string> parsedResult;
      ParseDatabaseResult<string>(result, out parsedResult);
      return parsedResult;
    }

    /// <summary>
    /// Returns the devices suspended beneath the given device.
    /// </summary>
    /// <param name="modelName">The device name.</param>
    /// <returns>The suspended devices.</returns>
    public List<string> GetSuspendedModels(string modelName)
    {
      if (_suspendedModelsCache.ContainsKey(modelName))
      {
        return _suspendedModelsCache[modelName];
      }

      int aboveId = GetDeviceId(modelName);

      var result = (from pos in _dbInstance.DataSet.Positions
                    where pos.AboveDeviceId == aboveId
                    select pos.BelowDeviceId);

      List<string> suspendedModels = new List<string>();

      foreach (int id in result)
      {
        string name = GetDeviceName(id);
        if (!name.Equals(string.Empty))
        {
          suspendedModels.Add(name);
        }
      }

      _suspendedModelsCache.Add(modelName, suspendedModels);
      return suspendedModels;
    }

    /// <summary>
    /// Returns the rack configuration for the given rack number.
    /// </summary>
    /// <param name="rackSetup">The rack configuration.</param>
    /// <returns>The RackConfig.</returns>
    public RackConfig RackConfigFromString(string rackSetup)
    {
      try
      {
        return (RackConfig)_rackConfigConverter.ConvertFromString(rackSetup);
      }
      catch
      {
        throw new ArgumentException();
      }
    }

    /// <summary>
    /// Converts a rack configuration into a descriptive string.
    /// </summary>
    /// <param name="config">The rack configuration.</param>
    /// <returns>The descriptive rack configuration.</returns>
    public string RackConfigToString(RackConfig config)
    {
      return _rackConfigConverter.ConvertToString(config);
    }

    /// <summary>
    /// Converts a subwoofer mode string into an enum.
    /// </summary>
    /// <param name="value">The subwoofer mode configuration.</param>
    /// <returns>The enum number.</returns>
    public SubwooferModes SubModeFromString(string value)
    {
      object returnType = _subModesConverter.ConvertFromString(value);
      if (returnType is SubwooferModes)
      {
        return (SubwooferModes)returnType;
      }
      else
      {
        return SubwooferModes.Normal;
      }
    }

    /// <summary>
    /// Converts a subwoofer mode enumeration into a descriptive string.
    /// </summary>
    /// <param name="mode">The subwoofer mode configuration.</param>
    /// <returns>The descriptive subwoofer mode.</returns>
    public string SubModeToString(SubwooferModes mode)
    {
      return _subModesConverter.ConvertToString(mode);
    }

    /// <summary>
    /// Updates all of the bandpass labels for a given device, circuit mode, subwoofer mode and rack configuration.
    /// </summary>
    /// <param name="modelName">The device name.</param>
    /// <param name="circuitMode">The circuit mode.</param>
    /// <param name="subMode">The subwoofer mode.</param>
    /// <param name="rackSetup">The rack configuration.</param>
    /// <param name="bandpassLabels">List of bandpass labels.</param>
    /// <returns>True if successful, false otherwise.</returns>
    public bool UpdateBandpassLabels(string modelName, CircuitModes circuitMode, SubwooferModes subMode, RackConfig rackSetup, List<string> bandpassLabels)
    {
      int rackId = GetRackId(modelName, circuitMode, subMode, rackSetup, false);

      string databaseEntry = GenerateDatabaseEntry<string>(bandpassLabels);

      // check to see if bandpass exists
      if (rackId == -1)
      {
        return false;
      }

      // check to see if bandpass is empty
      if (GetBandpasses(modelName, circuitMode, subMode, rackSetup).Count == 0)
      {
          try
          {
              _dbInstance.DataSet.Bandpasses.AddBandpassesRow(databaseEntry, rackId);
              _dbInstance.BandpassesAdapter.Update(_dbInstance.DataSet.Bandpasses);
              _dbInstance.BandpassesAdapter.Fill(_dbInstance.DataSet.Bandpasses);
          }
          catch
          {
              return false;
          }
      }

      else
      {
          try
          {
              var item = (from bandpass in _dbInstance.DataSet.Bandpasses
                          where bandpass.RackId == rackId
                          select bandpass).Single();

              item.Label = databaseEntry;
              _dbInstance.BandpassesAdapter.Update(_dbInstance.DataSet.Bandpasses);
              _dbInstance.BandpassesAdapter.Fill(_dbInstance.DataSet.Bandpasses);
          }
          catch
          {
              return false;
          }
      }

      return true;
    }

    /// <summary>
    /// Updates the circuit list for a given device, circuit mode, subwoofer mode and rack configuration.
    /// </summary>
    /// <param name="modelName">The device name.</param>
    /// <param name="circuitMode">The circuit mode.</param>
    /// <param name="subMode">The subwoofer mode.</param>
    /// <param name="rackSetup">The rack configuration.</param>
    /// <param name="numberOfDevices">The number of devices installed per rack.</param>
    /// <param name="modelsInCircuits">List of circuit numbers.</param>
    /// <returns>True if successful, false otherwise.</returns>
    public bool UpdateCircuitList(string modelName, CircuitModes circuitMode, SubwooferModes subMode, RackConfig rackSetup, int numberOfDevices, List<string> modelsInCircuits)
    {
      int rackId = GetRackId(modelName, circuitMode, subMode, rackSetup, false);

      string databaseEntry = GenerateDatabaseEntry<string>(modelsInCircuits);

      // check to see if lookup exists
      if (rackId == -1)
      {
        return false;
      }

      // check to see if lookup is empty
      if (!_dbInstance.DataSet.LookupTable.Any(lookup => (lookup.RackId == rackId) && (lookup.NumOfDevices == numberOfDevices)))
      {
          try
          {
              _dbInstance.DataSet.LookupTable.AddLookupTableRow((short)numberOfDevices, databaseEntry, rackId);
              _dbInstance.LookupAdapter.Update(_dbInstance.DataSet.LookupTable);
              _dbInstance.LookupAdapter.Fill(_dbInstance.DataSet.LookupTable);
          }
          catch
          {
              return false;
          }
      }

      else
      {
          try
          {
              var item = (from lookup in _dbInstance.DataSet.LookupTable
                          where ((lookup.RackId == rackId) && (lookup.NumOfDevices == numberOfDevices))
                          select lookup).Single();

              item.ModelsInCircuits = databaseEntry;
              _dbInstance.LookupAdapter.Update(_dbInstance.DataSet.LookupTable);
              _dbInstance.LookupAdapter.Fill(_dbInstance.DataSet.LookupTable);
          }
          catch
          {
              return false;
          }
      }

      return true;
    }

    /// <summary>
    /// Updates the device position rules from the specified source.
    /// </summary>
    /// <param name="csvPath">The path to the CSV file to look through.</param>
    /// <returns>True if successful, false otherwise.</returns>
    public bool UpdateDevicePositionRules(string csvPath)
    {
        DataTable csvTable = ParseCSV(csvPath);

        if(csvTable != null)
        {
            try
            {
                _suspendedModelsCache.Clear();

                //Remove all rows and accept changes
                foreach (DataRow row in _dbInstance.DataSet.Positions.Rows)
                {
                    row.Delete();
                }
                _dbInstance.PositionsAdapter.Update(_dbInstance.DataSet.Positions);
                _dbInstance.PositionsAdapter.Fill(_dbInstance.DataSet.Positions);

                foreach (DataRow csvRow in csvTable.Rows)
                {
                    //Find the IDs for the devices in this position rule, if they exist
                    int aboveId = GetDeviceId(csvRow["ABOVE"].ToString());
                    int belowId = GetDeviceId(csvRow["BELOW"].ToString());

                    if (aboveId != -1 && belowId != -1)
                    {
                        _dbInstance.DataSet.Positions.AddPositionsRow(aboveId, belowId);
                    }
                }
                _dbInstance.PositionsAdapter.Update(_dbInstance.DataSet.Positions);
                _dbInstance.PositionsAdapter.Fill(_dbInstance.DataSet.Positions);

                return true;
            }
            catch
            {
                return false;
            }
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Updates the rack configuration for a given device, circuit mode, subwoofer mode and rack configuration.
    /// </summary>
    /// <param name="modelName">The device name.</param>
    /// <param name="circuitMode">The circuit mode.</param>
    /// <param name="subMode">The subwoofer mode.</param>
    /// <param name="rackSetup">The rack configuration.</param>
    /// <param name="rackConfiguration">List of rack entries.</param>
    /// <returns>True if successful, false otherwise.</returns>
    public bool UpdateRackConfiguration(string modelName, CircuitModes circuitMode, SubwooferModes subMode, RackConfig rackSetup, List<string> rackConfiguration)
    {
      int rackId = GetRackId(modelName, circuitMode, subMode, rackSetup);

      string databaseEntry = GenerateDatabaseEntry<string>(rackConfiguration);

      // check to see if rack exists
      if (!_dbInstance.DataSet.Racks.Any(rack => (rack.RackId == rackId) && (rack.SubModeId == GetModeId(subMode))))
      {
          try
          {
              _dbInstance.DataSet.Racks.AddRacksRow(GetDeviceId(modelName), GetModeId(circuitMode), GetModeId(subMode), databaseEntry, GetRackConfigId(rackSetup));
              _dbInstance.RacksAdapter.Update(_dbInstance.DataSet.Racks);
              _dbInstance.RacksAdapter.Fill(_dbInstance.DataSet.Racks);
          }
          catch
          {
              return false;
          }
      }

      else
      {
          try
          {
              var item = (from rack in _dbInstance.DataSet.Racks
                          where rack.RackId == rackId
                          select rack).Single();

              item.RackSetup = databaseEntry;
              _dbInstance.RacksAdapter.Update(_dbInstance.DataSet.Racks);
              _dbInstance.RacksAdapter.Fill(_dbInstance.DataSet.Racks);
          }
          catch
          {
              return false;
          }
      }

      return true;
    }

    private void Dispose()
    {
      _suspendedModelsCache = null;
    }

    private string GenerateDatabaseEntry<T>(List<T> entry)
    {
      return String.Join("_", entry.ConvertAll<string>(item => item.ToString()).ToArray());
    }

    private int GetDeviceId(string modelName)
    {
      var result = (from device in _dbInstance.DataSet.Devices
                    where device.Name.Equals(modelName)
                    select device.DeviceId);

      if (result.Count() == 1)
      {
        return result.ElementAt(0);
      }
      else
      {
        return -1;
      }
    }

    private string GetDeviceName(int deviceId)
    {
      var result = (from device in _dbInstance.DataSet.Devices
                    where device.DeviceId == deviceId
                    select device.Name);

      if (result.Count() > 0)
      {
        return result.ElementAt(0);
      }
      else
      {
        return string.Empty;
      }
    }

    private int GetModeId(CircuitModes mode)
    {
      var result = (from item in _dbInstance.DataSet.Modes
                    where item.Name.Equals(_circuitModesConverter.ConvertToString(mode))
                    select item);

      if (result.Count() == 1)
      {
        return result.ElementAt(0).ModeId;
      }
      else
      {
        return -1;
      }
    }

    private int GetModeId(SubwooferModes mode)
    {
      var result = (from item in _dbInstance.DataSet.SubModes
                    where item.Name.Equals(_subModesConverter.ConvertToString(mode))
                    select item);

      if (result.Count() == 1)
      {
        return result.ElementAt(0).SubModeId;
      }
      else
      {
        return -1;
      }
    }

    private int GetRackId(string modelName, CircuitModes circuitMode, SubwooferModes subMode, RackConfig rackSetup, bool normalFallback = true)
    {
      int deviceId = GetDeviceId(modelName);
      int circuitModeId = GetModeId(circuitMode);
      int subModeId = GetModeId(subMode);
      int rackConfigId = GetRackConfigId(rackSetup);

      var results = (from rack in _dbInstance.DataSet.Racks
                     where ((rack.DeviceId == deviceId) && (rack.ModeId == circuitModeId) && (rack.SubModeId == subModeId) && (rack.RackConfigId == rackConfigId))
                     select rack.RackId);
      if (results.Count() == 1)
      {
        return results.ElementAt(0);
      }
      else
      {
        int rackId = -1;

        // see if normal works
        if (subMode != SubwooferModes.Normal && normalFallback)
        {
          rackId = GetRackId(modelName, circuitMode, SubwooferModes.Normal, rackSetup);
        }

        return rackId;
      }
    }

    private int GetRackConfigId(RackConfig rackSetup)
    {
      var result = (from item in _dbInstance.DataSet.RackConfig
                    where item.Name.Equals(_rackConfigConverter.ConvertToString(rackSetup))
                    select item);

      if (result.Count() == 1)
      {
        return result.ElementAt(0).RackConfigId;
      }
      else
      {
        return -1;
      }
    }

    /// <summary>
    /// Parses a CSV file from the specified path to return a DataTable
    /// </summary>
    /// <param name="path">The path to the CSV file to be parsed.</param>
    /// <returns>Returns a DataTable containing the table's elements.</returns>
    private static DataTable ParseCSV(string path)
    {
        List<string[]> parsedData = new List<string[]>();

        try
        {
            using (StreamReader readData = new StreamReader(path))
            {
                string line;
                while ((line = readData.ReadLine()) != null)
                {
                    string[] row = line.Split(',');
                    parsedData.Add(row);
                }
                if (parsedData.Count > 0)
                {
                    DataTable dt = new DataTable();
                    string[] headers = parsedData[0];
                    for (int intCol = 0; intCol < headers.Length; intCol++)
                    {
                        DataColumn DC = new DataColumn(headers[intCol]);
                        DC.DataType = System.Type.GetType("System.String");
                        dt.Columns.Add(DC);
                    }
                    int intColCount = headers.Length;
                    for (int intRow = 1; intRow < parsedData.Count; intRow++)
                    {
                        headers = parsedData[intRow];
                        DataRow drNewRow = dt.NewRow();
                        for (int intCol = 0; intCol < headers.Length && intCol < intColCount; intCol++)
                        {
                            drNewRow[intCol] = headers[intCol].ToString();
                        }
                        dt.Rows.Add(drNewRow);
                        dt.AcceptChanges();
                    }
                    return dt;
                }
            }
        }
        catch { return null; }
        return null;
    }

    private void ParseDatabaseResult<T>(IEnumerable<string> dbResult, out List<T> parsedResult)
    {
      parsedResult = new List<T>();

      if (dbResult.Count() > 0)
      {
        string item = dbResult.ElementAt(0);

        foreach (string value in item.Split('_'))
        {
          if (value.Length == 0 && typeof(T) != typeof(string))
          {
            continue;
          }
          parsedResult.Add((T)Convert.ChangeType(value, typeof(T)));
        }
      }
    }
  }
}
