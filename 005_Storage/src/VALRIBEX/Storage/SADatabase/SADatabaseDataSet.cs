using System;
using System.Data;

namespace Storage.Database
{
    /// <summary>
    /// The SA database's tables in memory (columns as SADatabase.CreateEmptyDatabase writes them): the speaker-array lookup
    /// (devices, circuit and subwoofer modes, rack configurations, racks, bandpasses, circuits, positions) and the map from an
    /// amplifier class's objects to their EQ filters, meters and LEDs. The table adapters fill them and write them back.
    /// </summary>
    public class SADatabaseDataSet : DataSet
    {
        /// <summary>
        /// Builds every table empty, with its columns and key. Rows arrive only when an adapter
        /// fills them or a caller adds them.
        /// </summary>
        public SADatabaseDataSet()
        {
            // DataSetName becomes the root element name when the set is written as XML.
            DataSetName = "SADatabaseDataSet";
            Bandpasses = Add(new BandpassesDataTable());
            Devices = Add(new DevicesDataTable());
            LookupTable = Add(new LookupTableDataTable());
            Modes = Add(new ModesDataTable());
            Positions = Add(new PositionsDataTable());
            Racks = Add(new RacksDataTable());
            RackConfig = Add(new RackConfigDataTable());
            SubModes = Add(new SubModesDataTable());
            ClassObjectAssociations = Add(new ClassObjectAssociationsDataTable());
            Filters = Add(new FiltersDataTable());
            ObjectFilterAssociations = Add(new ObjectFilterAssociationsDataTable());
            Objects = Add(new ObjectsDataTable());
            // The twelve monitor tables share one type and differ only by name. A repeated name
            // here would make Tables.Add throw DuplicateNameException.
            InputClip = Add(new ObjectValueDataTable("InputClip"));
            InputMeter = Add(new ObjectValueDataTable("InputMeter"));
            LimitLed = Add(new ObjectValueDataTable("LimitLed"));
            LoadLed = Add(new ObjectValueDataTable("LoadLed"));
            OutputClip = Add(new ObjectValueDataTable("OutputClip"));
            OutputLevel = Add(new ObjectValueDataTable("OutputLevel"));
            OutputMeter = Add(new ObjectValueDataTable("OutputMeter"));
            OutputPeakMeter = Add(new ObjectValueDataTable("OutputPeakMeter"));
            OutputMute = Add(new ObjectValueDataTable("OutputMute"));
            ReadyLed = Add(new ObjectValueDataTable("ReadyLed"));
            TempLed = Add(new ObjectValueDataTable("TempLed"));
            AC = Add(new ObjectValueDataTable("AC"));
        }

        /// <summary>
        /// Each property holds the very instance registered in Tables, so rows reached through
        /// either are the same rows.
        /// </summary>
        public BandpassesDataTable Bandpasses { get; private set; }
        public DevicesDataTable Devices { get; private set; }
        public LookupTableDataTable LookupTable { get; private set; }
        public ModesDataTable Modes { get; private set; }
        public PositionsDataTable Positions { get; private set; }
        public RacksDataTable Racks { get; private set; }
        public RackConfigDataTable RackConfig { get; private set; }
        public SubModesDataTable SubModes { get; private set; }
        public ClassObjectAssociationsDataTable ClassObjectAssociations { get; private set; }
        public FiltersDataTable Filters { get; private set; }
        public ObjectFilterAssociationsDataTable ObjectFilterAssociations { get; private set; }
        public ObjectsDataTable Objects { get; private set; }
        public ObjectValueDataTable InputClip { get; private set; }
        public ObjectValueDataTable InputMeter { get; private set; }
        public ObjectValueDataTable LimitLed { get; private set; }
        public ObjectValueDataTable LoadLed { get; private set; }
        public ObjectValueDataTable OutputClip { get; private set; }
        public ObjectValueDataTable OutputLevel { get; private set; }
        public ObjectValueDataTable OutputMeter { get; private set; }
        public ObjectValueDataTable OutputPeakMeter { get; private set; }
        public ObjectValueDataTable OutputMute { get; private set; }
        public ObjectValueDataTable ReadyLed { get; private set; }
        public ObjectValueDataTable TempLed { get; private set; }
        public ObjectValueDataTable AC { get; private set; }

        /// <summary>
        /// Registers the table and hands it back, so each constructor line both adds the table to
        /// the set and fills its property.
        /// </summary>
        private T Add<T>(T table) where T : DataTable
        {
            Tables.Add(table);
            return table;
        }

        // The table's key; an identity key numbers new rows -1, -2, ... until the database gives them theirs.
        private static void AddKey(DataTable table, string name, bool identity)
        {
            // The key is always an int column and always the first, which the typed Add...Row
            // methods rely on when they pass null as their first value.
            DataColumn key = table.Columns.Add(name, typeof(int));
            // Without identity (the monitor tables) every row must bring its own key, and the seed
            // and step then have no effect.
            key.AutoIncrement = identity;
            key.AutoIncrementSeed = -1;
            key.AutoIncrementStep = -1;
            // A primary key column is unique and rejects DBNull: a repeated key throws
            // ConstraintException, a missing one NoNullAllowedException. It also lets Rows.Find
            // look a row up by id.
            table.PrimaryKey = new DataColumn[] { key };
        }

        public class BandpassesDataTable : TypedTableBase<BandpassesRow>
        {
            public BandpassesDataTable()
            {
                TableName = "Bandpasses";
                // BandpassId comes first, then Label and RackId; AddBandpassesRow passes its
                // values in this same order.
                AddKey(this, "BandpassId", true);
                Columns.Add("Label", typeof(string));
                Columns.Add("RackId", typeof(int));
            }

            public BandpassesRow AddBandpassesRow(string Label, int RackId)
            {
                // The null goes to the identity column, which then takes the next negative number,
                // e.g. -1, then -2. Reordering the columns above would put these values in the
                // wrong cells.
                return (BandpassesRow)Rows.Add(null, Label, RackId);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                // DataTable calls this for every new row, which is why the casts in the Add...Row
                // methods hold.
                return new BandpassesRow(builder);
            }

            protected override Type GetRowType()
            {
                // Must name the type NewRowFromBuilder creates; the table uses it to build its
                // typed row arrays. The same pair repeats in every table below.
                return typeof(BandpassesRow);
            }
        }

        /// <summary>
        /// Getters cast the cell straight to its type, so reading a DBNull cell throws
        /// InvalidCastException. Only FiltersRow and ObjectsRow offer checks for null first.
        /// </summary>
        public class BandpassesRow : DataRow
        {
            internal BandpassesRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public string Label
            {
                get { return (string)this["Label"]; }
                // Assigning marks the row Modified (an added row stays Added), so the adapter
                // writes the change back.
                set { this["Label"] = value; }
            }

            public int RackId
            {
                get { return (int)this["RackId"]; }
            }
        }

        public class DevicesDataTable : TypedTableBase<DevicesRow>
        {
            public DevicesDataTable()
            {
                TableName = "Devices";
                AddKey(this, "DeviceId", true);
                Columns.Add("Name", typeof(string));
            }

            public DevicesRow AddDevicesRow(string Name)
            {
                return (DevicesRow)Rows.Add(null, Name);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new DevicesRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(DevicesRow);
            }
        }

        public class DevicesRow : DataRow
        {
            internal DevicesRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int DeviceId
            {
                get { return (int)this["DeviceId"]; }
            }

            public string Name
            {
                get { return (string)this["Name"]; }
            }
        }

        public class LookupTableDataTable : TypedTableBase<LookupTableRow>
        {
            public LookupTableDataTable()
            {
                TableName = "LookupTable";
                AddKey(this, "LookupId", true);
                Columns.Add("NumOfDevices", typeof(short));
                Columns.Add("ModelsInCircuits", typeof(string));
                Columns.Add("RackId", typeof(int));
            }

            public LookupTableRow AddLookupTableRow(short NumOfDevices, string ModelsInCircuits, int RackId)
            {
                return (LookupTableRow)Rows.Add(null, NumOfDevices, ModelsInCircuits, RackId);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new LookupTableRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(LookupTableRow);
            }
        }

        public class LookupTableRow : DataRow
        {
            internal LookupTableRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public short NumOfDevices
            {
                get { return (short)this["NumOfDevices"]; }
            }

            public string ModelsInCircuits
            {
                get { return (string)this["ModelsInCircuits"]; }
                set { this["ModelsInCircuits"] = value; }
            }

            public int RackId
            {
                get { return (int)this["RackId"]; }
            }
        }

        public class ModesDataTable : TypedTableBase<ModesRow>
        {
            public ModesDataTable()
            {
                TableName = "Modes";
                AddKey(this, "ModeId", true);
                Columns.Add("Name", typeof(string));
            }

            public ModesRow AddModesRow(string Name)
            {
                return (ModesRow)Rows.Add(null, Name);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ModesRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ModesRow);
            }
        }

        public class ModesRow : DataRow
        {
            internal ModesRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int ModeId
            {
                get { return (int)this["ModeId"]; }
            }

            public string Name
            {
                get { return (string)this["Name"]; }
            }
        }

        public class PositionsDataTable : TypedTableBase<PositionsRow>
        {
            public PositionsDataTable()
            {
                TableName = "Positions";
                AddKey(this, "PositionId", true);
                Columns.Add("AboveDeviceId", typeof(int));
                Columns.Add("BelowDeviceId", typeof(int));
            }

            public PositionsRow AddPositionsRow(int AboveDeviceId, int BelowDeviceId)
            {
                return (PositionsRow)Rows.Add(null, AboveDeviceId, BelowDeviceId);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new PositionsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(PositionsRow);
            }
        }

        public class PositionsRow : DataRow
        {
            internal PositionsRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int AboveDeviceId
            {
                get { return (int)this["AboveDeviceId"]; }
            }

            public int BelowDeviceId
            {
                get { return (int)this["BelowDeviceId"]; }
            }
        }

        public class RacksDataTable : TypedTableBase<RacksRow>
        {
            public RacksDataTable()
            {
                TableName = "Racks";
                AddKey(this, "RackId", true);
                // DeviceId, ModeId, SubModeId and RackConfigId are plain ints. Nothing in the set
                // checks them against Devices, Modes, SubModes or RackConfig.
                Columns.Add("DeviceId", typeof(int));
                Columns.Add("ModeId", typeof(int));
                Columns.Add("SubModeId", typeof(int));
                Columns.Add("RackSetup", typeof(string));
                Columns.Add("RackConfigId", typeof(int));
            }

            public RacksRow AddRacksRow(int DeviceId, int ModeId, int SubModeId, string RackSetup, int RackConfigId)
            {
                return (RacksRow)Rows.Add(null, DeviceId, ModeId, SubModeId, RackSetup, RackConfigId);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new RacksRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(RacksRow);
            }
        }

        public class RacksRow : DataRow
        {
            internal RacksRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int RackId
            {
                get { return (int)this["RackId"]; }
            }

            public int DeviceId
            {
                get { return (int)this["DeviceId"]; }
            }

            public int ModeId
            {
                get { return (int)this["ModeId"]; }
            }

            public int SubModeId
            {
                get { return (int)this["SubModeId"]; }
            }

            public string RackSetup
            {
                get { return (string)this["RackSetup"]; }
                set { this["RackSetup"] = value; }
            }

            public int RackConfigId
            {
                get { return (int)this["RackConfigId"]; }
            }
        }

        public class RackConfigDataTable : TypedTableBase<RackConfigRow>
        {
            public RackConfigDataTable()
            {
                TableName = "RackConfig";
                AddKey(this, "RackConfigId", true);
                Columns.Add("Name", typeof(string));
                Columns.Add("AmpCount", typeof(int));
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new RackConfigRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(RackConfigRow);
            }
        }

        public class RackConfigRow : DataRow
        {
            internal RackConfigRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int RackConfigId
            {
                get { return (int)this["RackConfigId"]; }
            }

            public string Name
            {
                get { return (string)this["Name"]; }
            }

            public int AmpCount
            {
                get { return (int)this["AmpCount"]; }
            }
        }

        public class SubModesDataTable : TypedTableBase<SubModesRow>
        {
            public SubModesDataTable()
            {
                TableName = "SubModes";
                AddKey(this, "SubModeId", true);
                Columns.Add("Name", typeof(string));
            }

            public SubModesRow AddSubModesRow(string Name)
            {
                return (SubModesRow)Rows.Add(null, Name);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new SubModesRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(SubModesRow);
            }
        }

        public class SubModesRow : DataRow
        {
            internal SubModesRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int SubModeId
            {
                get { return (int)this["SubModeId"]; }
            }

            public string Name
            {
                get { return (string)this["Name"]; }
            }
        }

        /// <summary>
        /// One row per class/object pair. Only AssociationId is unique, so the same pair may be
        /// stored twice, and no DataRelation checks ClassId or ObjectId on add.
        /// </summary>
        public class ClassObjectAssociationsDataTable : TypedTableBase<ClassObjectAssociationsRow>
        {
            public ClassObjectAssociationsDataTable()
            {
                TableName = "ClassObjectAssociations";
                AddKey(this, "AssociationId", true);
                Columns.Add("ClassId", typeof(int));
                Columns.Add("ObjectId", typeof(int));
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ClassObjectAssociationsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ClassObjectAssociationsRow);
            }
        }

        public class ClassObjectAssociationsRow : DataRow
        {
            internal ClassObjectAssociationsRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int ClassId
            {
                get { return (int)this["ClassId"]; }
            }

            public int ObjectId
            {
                get { return (int)this["ObjectId"]; }
            }
        }

        public class FiltersDataTable : TypedTableBase<FiltersRow>
        {
            public FiltersDataTable()
            {
                TableName = "Filters";
                AddKey(this, "FilterId", true);
                // Reading FilterNumber has no null check, so a row read through it must have one.
                Columns.Add("FilterNumber", typeof(int));
                Columns.Add("Enable", typeof(int));
                Columns.Add("Frequency", typeof(int));
                Columns.Add("Q", typeof(int));
                Columns.Add("Slope", typeof(int));
                Columns.Add("Gain", typeof(int));
                Columns.Add("Type", typeof(int));
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new FiltersRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(FiltersRow);
            }
        }

        /// <summary>A filter of an EQ object: the state-variable ids of its parameters (null where the filter lacks one).</summary>
        public class FiltersRow : DataRow
        {
            internal FiltersRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int FilterId
            {
                get { return (int)this["FilterId"]; }
            }

            public int FilterNumber
            {
                get { return (int)this["FilterNumber"]; }
            }

            /// <summary>
            /// Where the filter lacks this parameter the cell is DBNull and this getter throws, so
            /// ask IsEnableNull first. The same holds for Frequency, Q, Slope, Gain and Type.
            /// </summary>
            public int Enable
            {
                get { return (int)this["Enable"]; }
            }

            public int Frequency
            {
                get { return (int)this["Frequency"]; }
            }

            public int Q
            {
                get { return (int)this["Q"]; }
            }

            public int Slope
            {
                get { return (int)this["Slope"]; }
            }

            public int Gain
            {
                get { return (int)this["Gain"]; }
            }

            public int Type
            {
                get { return (int)this["Type"]; }
            }

            public bool IsEnableNull()
            {
                return IsNull("Enable");
            }

            public bool IsFrequencyNull()
            {
                return IsNull("Frequency");
            }

            public bool IsQNull()
            {
                return IsNull("Q");
            }

            public bool IsSlopeNull()
            {
                return IsNull("Slope");
            }

            public bool IsGainNull()
            {
                return IsNull("Gain");
            }

            public bool IsTypeNull()
            {
                return IsNull("Type");
            }
        }

        /// <summary>
        /// Links EQ objects to their filters, one row per pair. Only AssociationId is unique, and
        /// ObjectId and FilterId are not checked against Objects or Filters.
        /// </summary>
        public class ObjectFilterAssociationsDataTable : TypedTableBase<ObjectFilterAssociationsRow>
        {
            public ObjectFilterAssociationsDataTable()
            {
                TableName = "ObjectFilterAssociations";
                AddKey(this, "AssociationId", true);
                Columns.Add("ObjectId", typeof(int));
                Columns.Add("FilterId", typeof(int));
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ObjectFilterAssociationsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ObjectFilterAssociationsRow);
            }
        }

        public class ObjectFilterAssociationsRow : DataRow
        {
            internal ObjectFilterAssociationsRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int ObjectId
            {
                get { return (int)this["ObjectId"]; }
            }

            public int FilterId
            {
                get { return (int)this["FilterId"]; }
            }
        }

        /// <summary>
        /// An object of a device's channel: its address (null: the device's virtual device), its type (EQ filter, monitor)
        /// and the state-variable ids of its bypasses. ObjectType is read by AmplifierSVTableBasic beyond CreateEmptyDatabase's columns.
        /// </summary>
        public class ObjectsDataTable : TypedTableBase<ObjectsRow>
        {
            public ObjectsDataTable()
            {
                TableName = "Objects";
                AddKey(this, "ObjectId", true);
                Columns.Add("ObjectAddress", typeof(int));
                Columns.Add("ChannelNumber", typeof(int));
                Columns.Add("Bypass8", typeof(int));
                Columns.Add("Bypass16", typeof(int));
                Columns.Add("ObjectType", typeof(int));
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ObjectsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ObjectsRow);
            }
        }

        public class ObjectsRow : DataRow
        {
            internal ObjectsRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int ObjectId
            {
                get { return (int)this["ObjectId"]; }
            }

            /// <summary>
            /// DBNull here means the device's virtual device and makes this getter throw, so test
            /// IsObjectAddressNull first. Bypass8 and Bypass16 work the same way.
            /// </summary>
            public int ObjectAddress
            {
                get { return (int)this["ObjectAddress"]; }
            }

            /// <summary>
            /// ChannelNumber and ObjectType have no null check, so rows read through them must hold
            /// values.
            /// </summary>
            public int ChannelNumber
            {
                get { return (int)this["ChannelNumber"]; }
            }

            public int Bypass8
            {
                get { return (int)this["Bypass8"]; }
            }

            public int Bypass16
            {
                get { return (int)this["Bypass16"]; }
            }

            public int ObjectType
            {
                get { return (int)this["ObjectType"]; }
            }

            public bool IsObjectAddressNull()
            {
                return IsNull("ObjectAddress");
            }

            public bool IsBypass8Null()
            {
                return IsNull("Bypass8");
            }

            public bool IsBypass16Null()
            {
                return IsNull("Bypass16");
            }
        }

        /// <summary>
        /// One of the twelve monitor tables (InputClip, InputMeter, LimitLed, LoadLed, OutputClip, OutputLevel, OutputMeter,
        /// OutputPeakMeter, OutputMute, ReadyLed, TempLed, AC), all alike: a monitor object's state-variable id for that reading.
        /// </summary>
        public class ObjectValueDataTable : TypedTableBase<ObjectValueRow>
        {
            /// <summary>
            /// Lets DataTable.Clone, and the set's Clone and Copy, create an instance through a
            /// parameterless constructor. Name, columns and key are copied onto it afterwards.
            /// </summary>
            private ObjectValueDataTable()
            {
            }

            public ObjectValueDataTable(string tableName)
            {
                TableName = tableName;
                // ObjectId is not generated here: it is the monitor object's id, so a table holds
                // at most one reading per object.
                AddKey(this, "ObjectId", false);
                // Value holds the state-variable id for this table's reading.
                Columns.Add("Value", typeof(int));
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ObjectValueRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ObjectValueRow);
            }
        }

        public class ObjectValueRow : DataRow
        {
            internal ObjectValueRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int ObjectId
            {
                get { return (int)this["ObjectId"]; }
            }

            public int Value
            {
                get { return (int)this["Value"]; }
            }
        }
    }
}
