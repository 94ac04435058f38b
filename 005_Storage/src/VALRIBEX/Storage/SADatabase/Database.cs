/*
 * Loads every table of a SQL Server Compact database into one shared dataset through a lazily
 * created singleton. The private constructor creates one table adapter per table and then fills
 * them in a fixed sequence. If the fill fails with one of two specific native error codes, it
 * builds a fresh database in the temp folder. It then points every adapter at that file and fills
 * again. DestroyInstance disposes the dataset and all adapters, so the next Instance access
 * rebuilds and reloads everything.
 */
namespace Storage.Database
{
    public class SADatabase
    {
        /// <summary>
        /// In-memory copy of all tables, filled once during construction and exposed through
        /// DataSet.
        /// </summary>
        private SADatabaseDataSet _ds;

        /// <summary>
        /// These four adapters are kept in plain fields, and the adapters further down in private
        /// properties; only this class fills, repoints or disposes them.
        /// </summary>
        private SADatabaseDataSetTableAdapters.ClassObjectAssociationsTableAdapter _classObjectMapAdapter;
        private SADatabaseDataSetTableAdapters.FiltersTableAdapter _filtersAdapter;
        private SADatabaseDataSetTableAdapters.ObjectFilterAssociationsTableAdapter _objectFilterMapAdapter;
        private SADatabaseDataSetTableAdapters.ObjectsTableAdapter _objectsAdapter;

        private static SADatabase _instance;
        /// <summary>
        /// The first access builds the instance and, through the constructor, reads the whole
        /// database; later calls return that object until DestroyInstance.
        /// </summary>
        public static SADatabase Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SADatabase();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Every adapter must exist before FillDataset, which uses each one.
        /// </summary>
        private SADatabase()
        {
            _ds = new SADatabaseDataSet();

            BandpassesAdapter = new SADatabaseDataSetTableAdapters.BandpassesTableAdapter();
            DevicesAdapter = new Storage.Database.SADatabaseDataSetTableAdapters.DevicesTableAdapter();
            LookupAdapter = new Storage.Database.SADatabaseDataSetTableAdapters.LookupTableTableAdapter();
            ModesAdapter = new Storage.Database.SADatabaseDataSetTableAdapters.ModesTableAdapter();
            PositionsAdapter = new Storage.Database.SADatabaseDataSetTableAdapters.PositionsTableAdapter();
            RacksAdapter = new Storage.Database.SADatabaseDataSetTableAdapters.RacksTableAdapter();
            RackConfigAdapter = new Storage.Database.SADatabaseDataSetTableAdapters.RackConfigTableAdapter();
            SubModesAdapter = new SADatabaseDataSetTableAdapters.SubModesTableAdapter();

            _classObjectMapAdapter = new Storage.Database.SADatabaseDataSetTableAdapters.ClassObjectAssociationsTableAdapter();
            _filtersAdapter = new SADatabaseDataSetTableAdapters.FiltersTableAdapter();
            _objectFilterMapAdapter = new SADatabaseDataSetTableAdapters.ObjectFilterAssociationsTableAdapter();
            _objectsAdapter = new SADatabaseDataSetTableAdapters.ObjectsTableAdapter();

            InputClipAdapter = new SADatabaseDataSetTableAdapters.InputClipTableAdapter();
            InputMeterAdapter = new SADatabaseDataSetTableAdapters.InputMeterTableAdapter();
            LimitLedAdapter = new SADatabaseDataSetTableAdapters.LimitLedTableAdapter();
            LoadLedAdapter = new SADatabaseDataSetTableAdapters.LoadLedTableAdapter();
            OutputClipAdapter = new SADatabaseDataSetTableAdapters.OutputClipTableAdapter();
            OutputLevelAdapter = new SADatabaseDataSetTableAdapters.OutputLevelTableAdapter();
            OutputMeterAdapter = new SADatabaseDataSetTableAdapters.OutputMeterTableAdapter();
            OutputPeakMeterAdapter = new SADatabaseDataSetTableAdapters.OutputPeakMeterTableAdapter();
            OutputMuteAdapter = new SADatabaseDataSetTableAdapters.OutputMuteTableAdapter();
            ReadyLedAdapter = new SADatabaseDataSetTableAdapters.ReadyLedTableAdapter();
            TempLedAdapter = new SADatabaseDataSetTableAdapters.TempLedTableAdapter();
            ACAdapter = new SADatabaseDataSetTableAdapters.ACTableAdapter();

            FillDataset();
        }

        public Storage.Database.SADatabaseDataSetTableAdapters.BandpassesTableAdapter BandpassesAdapter
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns the same dataset object until DestroyInstance replaces the singleton.
        /// </summary>
        public SADatabaseDataSet DataSet
        {
            get { return _ds; }
        }

        public Storage.Database.SADatabaseDataSetTableAdapters.DevicesTableAdapter DevicesAdapter
        {
            get;
            private set;
        }

        private SADatabaseDataSetTableAdapters.InputClipTableAdapter InputClipAdapter
        {
            get;
            set;
        }

        private SADatabaseDataSetTableAdapters.InputMeterTableAdapter InputMeterAdapter
        {
            get;
            set;
        }

        private SADatabaseDataSetTableAdapters.LimitLedTableAdapter LimitLedAdapter
        {
            get;
            set;
        }

        private SADatabaseDataSetTableAdapters.LoadLedTableAdapter LoadLedAdapter
        {
            get;
            set;
        }

        public Storage.Database.SADatabaseDataSetTableAdapters.LookupTableTableAdapter LookupAdapter
        {
            get;
            private set;
        }

        public Storage.Database.SADatabaseDataSetTableAdapters.ModesTableAdapter ModesAdapter
        {
            get;
            private set;
        }

        private SADatabaseDataSetTableAdapters.OutputClipTableAdapter OutputClipAdapter
        {
            get;
            set;
        }

        private SADatabaseDataSetTableAdapters.OutputLevelTableAdapter OutputLevelAdapter
        {
            get;
            set;
        }

        private SADatabaseDataSetTableAdapters.OutputMeterTableAdapter OutputMeterAdapter
        {
            get;
            set;
        }

        private SADatabaseDataSetTableAdapters.OutputPeakMeterTableAdapter OutputPeakMeterAdapter
        {
            get;
            set;
        }

        private SADatabaseDataSetTableAdapters.OutputMuteTableAdapter OutputMuteAdapter
        {
            get;
            set;
        }

        public Storage.Database.SADatabaseDataSetTableAdapters.PositionsTableAdapter PositionsAdapter
        {
            get;
            private set;
        }

        public Storage.Database.SADatabaseDataSetTableAdapters.RacksTableAdapter RacksAdapter
        {
            get;
            private set;
        }

        public Storage.Database.SADatabaseDataSetTableAdapters.RackConfigTableAdapter RackConfigAdapter
        {
            get;
            private set;
        }

        private SADatabaseDataSetTableAdapters.ReadyLedTableAdapter ReadyLedAdapter
        {
            get;
            set;
        }

        public Storage.Database.SADatabaseDataSetTableAdapters.SubModesTableAdapter SubModesAdapter
        {
            get;
            private set;
        }

        private SADatabaseDataSetTableAdapters.TempLedTableAdapter TempLedAdapter
        {
            get;
            set;
        }

        private SADatabaseDataSetTableAdapters.ACTableAdapter ACAdapter
        {
            get;
            set;
        }

        /// <summary>
        /// Clearing the field after Dispose makes the next Instance access build a new object and
        /// reload from the database.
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
        /// Frees the dataset first and then every adapter created in the constructor.
        /// </summary>
        private void Dispose()
        {
            _ds.Dispose();

            BandpassesAdapter.Dispose();
            DevicesAdapter.Dispose();
            LookupAdapter.Dispose();
            ModesAdapter.Dispose();
            PositionsAdapter.Dispose();
            RacksAdapter.Dispose();
            RackConfigAdapter.Dispose();
            SubModesAdapter.Dispose();

            _classObjectMapAdapter.Dispose();
            _filtersAdapter.Dispose();
            _objectFilterMapAdapter.Dispose();
            _objectsAdapter.Dispose();

            InputClipAdapter.Dispose();
            InputMeterAdapter.Dispose();
            LimitLedAdapter.Dispose();
            LoadLedAdapter.Dispose();
            OutputClipAdapter.Dispose();
            OutputLevelAdapter.Dispose();
            OutputMeterAdapter.Dispose();
            OutputPeakMeterAdapter.Dispose();
            OutputMuteAdapter.Dispose();
            ReadyLedAdapter.Dispose();
            TempLedAdapter.Dispose();
            ACAdapter.Dispose();
        }

        /// <summary>
        /// Fills run in order, so an exception stops the remaining tables from loading. Tables
        /// filled before the failure keep their rows.
        /// </summary>
        private void FillDataset()
        {
            try
            {
                BandpassesAdapter.Fill(_ds.Bandpasses);
                DevicesAdapter.Fill(_ds.Devices);
                LookupAdapter.Fill(_ds.LookupTable);
                ModesAdapter.Fill(_ds.Modes);
                PositionsAdapter.Fill(_ds.Positions);
                RacksAdapter.Fill(_ds.Racks);
                RackConfigAdapter.Fill(_ds.RackConfig);
                SubModesAdapter.Fill(_ds.SubModes);

                _classObjectMapAdapter.Fill(_ds.ClassObjectAssociations);
                _filtersAdapter.Fill(_ds.Filters);
                _objectFilterMapAdapter.Fill(_ds.ObjectFilterAssociations);
                _objectsAdapter.Fill(_ds.Objects);

                InputClipAdapter.Fill(_ds.InputClip);
                InputMeterAdapter.Fill(_ds.InputMeter);
                LimitLedAdapter.Fill(_ds.LimitLed);
                LoadLedAdapter.Fill(_ds.LoadLed);
                OutputClipAdapter.Fill(_ds.OutputClip);
                OutputLevelAdapter.Fill(_ds.OutputLevel);
                OutputMeterAdapter.Fill(_ds.OutputMeter);
                OutputPeakMeterAdapter.Fill(_ds.OutputPeakMeter);
                OutputMuteAdapter.Fill(_ds.OutputMute);
                ReadyLedAdapter.Fill(_ds.ReadyLed);
                TempLedAdapter.Fill(_ds.TempLed);
                ACAdapter.Fill(_ds.AC);
            }
            catch (System.Data.SqlServerCe.SqlCeException ex)
            {
                // Only the first error in the collection is checked. Just these two codes lead to
                // building an empty database.
                if (ex.Errors[0].NativeError == 25009 ||
                    ex.Errors[0].NativeError == 25010)
                {
                    // The return value is a connection string, despite the variable name. It is
                    // empty when table creation failed, and in that case nothing is retried.
                    string path = CreateEmptyDatabase();
                    if (!string.IsNullOrEmpty(path))
                    {
                        // Every adapter is repointed before the recursive call, so the second pass
                        // reads all tables from the new file.
                        SetConnectionString(path);
                        FillDataset();
                    }
                }
                else
                {
                    // Other errors are logged and not rethrown, so construction finishes with
                    // whatever tables loaded.
                    TELTANEX.VALRIBEX.TeltaNexEventLog.RenriRa.Log(ex);
                }
            }
        }

        /// <summary>
        /// Returns a connection string to a new .sdf in the temp folder holding the full schema, or
        /// an empty string if opening it or creating a table throws.
        /// </summary>
        public static string CreateEmptyDatabase()
        {
            string path = System.IO.Path.GetTempPath();
            string name = @"SADatabase";
            string extension = ".sdf";
            int num = 1;

            // Each leftover file is deleted, and only an IOException moves on to the next number.
            // For example, a locked SADatabase1.sdf makes num 2; a deletable SADatabase2.sdf is
            // removed, the check fails, and num 2 is used. Any other exception from Delete
            // propagates.
            while (System.IO.File.Exists(path + name + num + extension))
            {
                try
                {
                    System.IO.File.Delete(path + name + num + extension);
                }
                catch (System.IO.IOException)
                {
                    num++;
                    continue;
                }
            }

            // This same string both creates the file and is returned for SetConnectionString.
            string source = "Data Source = " + path + name + num + extension;

            // The engine only creates the empty file and is disposed before the connection opens.
            System.Data.SqlServerCe.SqlCeEngine engine = new System.Data.SqlServerCe.SqlCeEngine(source);
            engine.CreateDatabase();
            engine.Dispose();

            // Declared outside the try so that the finally block can close it.
            System.Data.SqlServerCe.SqlCeConnection targetConnection = null;
            try
            {
                targetConnection = new System.Data.SqlServerCe.SqlCeConnection(source);
                targetConnection.Open();
                // One command is reused, with its text replaced for each table.
                System.Data.SqlServerCe.SqlCeCommand command = targetConnection.CreateCommand();

                #region Board/Core/Panel
                // These tables match the ones FillDataset loads, each with an IDENTITY primary
                // key.
                command.CommandText =
@"CREATE TABLE Bandpasses (
    BandpassId int IDENTITY NOT NULL,
    Label nvarchar(100) NOT NULL,
    RackId int NOT NULL,
    PRIMARY KEY(BandpassId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE Devices (
    DeviceId int IDENTITY NOT NULL,
    Name nvarchar(100) NOT NULL,
    PRIMARY KEY(DeviceId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE LookupTable (
    LookupId int IDENTITY NOT NULL,
    NumOfDevices smallint NOT NULL,
    ModelsInCircuits nvarchar(100) NOT NULL,
    RackId int NOT NULL,
    PRIMARY KEY(LookupId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE Modes (
    ModeId int IDENTITY NOT NULL,
    Name nvarchar(100) NOT NULL,
    PRIMARY KEY(ModeId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE Positions (
    PositionId int IDENTITY NOT NULL,
    AboveDeviceId int NOT NULL,
    BelowDeviceId int NOT NULL,
    PRIMARY KEY(PositionId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE RackConfig (
    RackConfigId int IDENTITY NOT NULL,
    Name nvarchar(100) NOT NULL,
    AmpCount int NOT NULL,
    PRIMARY KEY(RackConfigId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE Racks (
    RackId int IDENTITY NOT NULL,
    DeviceId int NOT NULL,
    ModeId int NOT NULL,
    SubModeId int NOT NULL,
    RackSetup nvarchar(100) NOT NULL,
    RackConfigId int NOT NULL,
    PRIMARY KEY(RackId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE SubModes (
    SubModeId int IDENTITY NOT NULL,
    Name nvarchar(100) NOT NULL,
    PRIMARY KEY(SubModeId))";
                command.ExecuteNonQuery();
                #endregion Board/Core/Panel

                command.CommandText =
@"CREATE TABLE ClassObjectAssociations (
	AssociationId int IDENTITY NOT NULL,
	ClassId int NOT NULL,
	ObjectId int NOT NULL,
	PRIMARY KEY(AssociationId))";
                command.ExecuteNonQuery();

                // Only FilterId and FilterNumber are required; the filter settings columns accept
                // NULL.
                command.CommandText =
@"CREATE TABLE Filters (
	FilterId int IDENTITY NOT NULL,
	FilterNumber int NOT NULL,
	Enable int,
	Frequency int,
	Q int,
	Slope int,
	Gain int,
	Type int,
	PRIMARY KEY(FilterId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE ObjectFilterAssociations (
	AssociationId int IDENTITY NOT NULL,
	ObjectId int NOT NULL,
	FilterId int NOT NULL,
	PRIMARY KEY(AssociationId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE Objects (
	ObjectId int IDENTITY NOT NULL,
	ObjectAddress int NOT NULL,
	ChannelNumber int NOT NULL,
	Bypass8 int,
	Bypass16 int,
	PRIMARY KEY(ObjectId))";
                command.ExecuteNonQuery();

                // This and the value tables after it are keyed on ObjectId with no IDENTITY, so
                // each object has at most one row and the inserting code supplies the key.
                command.CommandText =
@"CREATE TABLE InputClip (
    ObjectId int NOT NULL,
    Value int NOT NULL,
    PRIMARY KEY(ObjectId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE InputMeter (
    ObjectId int NOT NULL,
    Value int NOT NULL,
    PRIMARY KEY(ObjectId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE LimitLed (
    ObjectId int NOT NULL,
    Value int NOT NULL,
    PRIMARY KEY(ObjectId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE LoadLed (
    ObjectId int NOT NULL,
    Value int NOT NULL,
    PRIMARY KEY(ObjectId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE OutputClip (
    ObjectId int NOT NULL,
    Value int NOT NULL,
    PRIMARY KEY(ObjectId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE OutputLevel (
    ObjectId int NOT NULL,
    Value int NOT NULL,
    PRIMARY KEY(ObjectId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE OutputMeter (
    ObjectId int NOT NULL,
    Value int NOT NULL,
    PRIMARY KEY(ObjectId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE OutputPeakMeter (
    ObjectId int NOT NULL,
    Value int NOT NULL,
    PRIMARY KEY(ObjectId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE OutputMute (
    ObjectId int NOT NULL,
    Value int NOT NULL,
    PRIMARY KEY(ObjectId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE ReadyLed (
    ObjectId int NOT NULL,
    Value int NOT NULL,
    PRIMARY KEY(ObjectId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE TempLed (
    ObjectId int NOT NULL,
    Value int NOT NULL,
    PRIMARY KEY(ObjectId))";
                command.ExecuteNonQuery();

                command.CommandText =
@"CREATE TABLE AC (
    ObjectId int NOT NULL,
    Value int NOT NULL,
    PRIMARY KEY(ObjectId))";
                command.ExecuteNonQuery();
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                // Runs on the success path and also after the return in the catch block.
                targetConnection.Close();
            }

            return source;
        }

        /// <summary>
        /// Changes every adapter's connection, so that a following fill reads all tables from the
        /// same file.
        /// </summary>
        private void SetConnectionString(string connectionString)
        {
            BandpassesAdapter.Connection.ConnectionString = connectionString;
            DevicesAdapter.Connection.ConnectionString = connectionString;
            LookupAdapter.Connection.ConnectionString = connectionString;
            ModesAdapter.Connection.ConnectionString = connectionString;
            PositionsAdapter.Connection.ConnectionString = connectionString;
            RacksAdapter.Connection.ConnectionString = connectionString;
            RackConfigAdapter.Connection.ConnectionString = connectionString;
            SubModesAdapter.Connection.ConnectionString = connectionString;

            _classObjectMapAdapter.Connection.ConnectionString = connectionString;
            _filtersAdapter.Connection.ConnectionString = connectionString;
            _objectFilterMapAdapter.Connection.ConnectionString = connectionString;
            _objectsAdapter.Connection.ConnectionString = connectionString;

            InputClipAdapter.Connection.ConnectionString = connectionString;
            InputMeterAdapter.Connection.ConnectionString = connectionString;
            LimitLedAdapter.Connection.ConnectionString = connectionString;
            LoadLedAdapter.Connection.ConnectionString = connectionString;
            OutputClipAdapter.Connection.ConnectionString = connectionString;
            OutputLevelAdapter.Connection.ConnectionString = connectionString;
            OutputMeterAdapter.Connection.ConnectionString = connectionString;
            OutputPeakMeterAdapter.Connection.ConnectionString = connectionString;
            OutputMuteAdapter.Connection.ConnectionString = connectionString;
            ReadyLedAdapter.Connection.ConnectionString = connectionString;
            TempLedAdapter.Connection.ConnectionString = connectionString;
            ACAdapter.Connection.ConnectionString = connectionString;
        }
    }
}
