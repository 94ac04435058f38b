/*
 * Keeps the fields of one state variable as one row of the StateVariable table in a SQL Server
 * Compact file, and reads or writes a column each time a property is used. Every instance shares
 * one static connection: constructors create the file and table when the file is missing, or
 * reopen the connection when it has been closed, and then insert a row whose identity value is
 * kept in _sequence. Getters and setters go through GetFromDB and PutInDB, keyed by that identity.
 * Dispose deletes the row and closes the shared connection once the table is empty. Database
 * errors are caught and ignored.
 */
using System;
using System.IO;
using System.Text;
using System.Data.SqlServerCe;
using TELTANEX.VALRIBEX.Networking;

namespace TELTANEX.VALRIBEX.Storage
{
    public class SVDataBaseData : ISVData, IDisposable
    {
        private static readonly String _filePath = global::Storage.Properties.Settings.Default.SVDataBaseFile; // the setting's default: @"c:\storage.sdf"

        /// <summary>
        /// Template for the connection string; the file path fills the {0} placeholder at
        /// _connectionString, and the same string also names the file for SqlCeEngine when the file
        /// is created.
        /// </summary>
        private static readonly String _sqlCompactConnStr =
                    @"DataSource={0};Mode=Read Write;";

        /// <summary>
        /// Used by CreateRow() to add a row with only column defaults, so a new row gets the values
        /// given in CreateTables, such as DeveloperIsReadable = 1 and IsModified = 0.
        /// </summary>
        private static readonly String _insertString = @"INSERT INTO StateVariable (AccessRights, ClassID, ControlLaw, DefaultValue, DeveloperIsReadable, DeveloperIsWritable, ID, IsEventType, IsModified, IsSensor, IsSerializeable, Min, Max, Name, Value) VALUES(DEFAULT, DEFAULT, DEFAULT, DEFAULT, DEFAULT, DEFAULT, DEFAULT, DEFAULT, DEFAULT, DEFAULT, DEFAULT, DEFAULT, DEFAULT, DEFAULT, DEFAULT)";
        private static readonly String _insertValuesString = @"INSERT INTO StateVariable (AccessRights, ClassID, ControlLaw, DefaultValue, DeveloperIsReadable, DeveloperIsWritable, ID, IsEventType, IsModified, IsSensor, IsSerializeable, Min, Max, Name, Value) VALUES(@AccessRights, @ClassID, @ControlLaw, @DefaultValue, @DeveloperIsReadable, @DeveloperIsWritable, @ID, @IsEventType, @IsModified, @IsSensor, @IsSerializeable, @Min, @Max, @Name, @Value)";

        private static readonly String _selectString = @"SELECT {0} FROM [StateVariable] WHERE [sequence] = @sequence";
        private static readonly String _updateString = @"UPDATE [StateVariable] SET {0} = @value WHERE [sequence] = @sequence";
        private static readonly String _deleteString = @"DELETE FROM [StateVariable] WHERE [sequence] = @sequence";

        /// <summary>
        /// Shared by all instances and set to null whenever opening fails or the connection is
        /// closed; Init tests it for null to decide whether to reopen.
        /// </summary>
        private static SqlCeConnection _connection = null;
        private static String _connectionString = String.Format(SVDataBaseData._sqlCompactConnStr, SVDataBaseData._filePath);

        /// <summary>
        /// Identity of this instance's row. It stays 0 if the insert or the identity query fails,
        /// and because the identity seed is 1 that key matches no row, so reads return null and
        /// writes change nothing.
        /// </summary>
        private UInt64 _sequence;
        /// <summary>
        /// Kept only in memory, not in the table, and it selects how stored bytes are decoded by
        /// Value, DefaultValue, Min and Max, so it must be set before those are read.
        /// </summary>
        private eSvValueTypes _dataType = ((eSvValueTypes)255);

        #region Public Properties
        public Byte AccessRights
        {
            // The tinyint column comes back boxed as Byte, so the unboxing cast only works when
            // the query returns a stored value.
            get { return (Byte)GetFromDB("AccessRights"); }
            set { PutInDB("AccessRights", value); }
        }

        public UInt16 ClassID
        {
            get
            {
                // The column holds the two bytes from BitConverter.GetBytes in machine byte order;
                // a NULL column comes back as DBNull, which `as` turns into null, giving 0.
                Byte[] value = GetFromDB("ClassID") as Byte[];
                if (value == null)
                {
                    return 0;
                }
                return BitConverter.ToUInt16(value, 0);
            }
            set
            {
                // On a little-endian machine 0x0102 is stored as {0x02, 0x01}, and the getter's
                // ToUInt16 reverses this to 0x0102.
                PutInDB("ClassID", BitConverter.GetBytes(value));
            }
        }

        public eSvControlLaw ControlLaw
        {
            get { return (eSvControlLaw)((Byte)GetFromDB("ControlLaw")); }
            set { PutInDB("ControlLaw", (Byte)value); }
        }

        public eSvValueTypes DataType
        {
            // Only changes the in-memory decoding type; the stored bytes are not touched.
            get { return _dataType; }
            set { _dataType = value; }
        }

        public object DefaultValue // System.Object, as ISVData has it
        {
            get
            {
                // Bytes are decoded with the current _dataType, so the same stored bytes give a
                // different object if DataType changes.
                Byte[] value = GetFromDB("DefaultValue") as Byte[];
                if (value == null)
                {
                    return null;
                }
                return SVTypeConverter.Cast(_dataType, value);
            }
            // ToByteArray turns the object into bytes before storage; a null result from that
            // conversion is passed to the parameter as it is.
            set { PutInDB("DefaultValue", ToByteArray(value)); }
        }

        public Boolean DeveloperIsReadable
        {
            get { return (Boolean)GetFromDB("DeveloperIsReadable"); }
            set { PutInDB("DeveloperIsReadable", value); }
        }

        public Boolean DeveloperIsWritable
        {
            get { return (Boolean)GetFromDB("DeveloperIsWritable"); }
            set { PutInDB("DeveloperIsWritable", value); }
        }

        public UInt16 ID
        {
            get
            {
                Byte[] value = GetFromDB("ID") as Byte[];
                if (value == null)
                {
                    return 0;
                }
                return BitConverter.ToUInt16(value, 0);
            }
            set
            {
                PutInDB("ID", BitConverter.GetBytes(value));
            }
        }

        public Boolean IsEventType
        {
            get { return (Boolean)GetFromDB("IsEventType"); }
            set { PutInDB("IsEventType", value); }
        }

        public Boolean IsModified
        {
            get { return (Boolean)GetFromDB("IsModified"); }
            set { PutInDB("IsModified", value); }
        }

        public Boolean IsSensor
        {
            get { return (Boolean)GetFromDB("IsSensor"); }
            set { PutInDB("IsSensor", value); }
        }

        public Boolean IsSerializeable
        {
            get { return (Boolean)GetFromDB("IsSerializeable"); }
            set { PutInDB("IsSerializeable", value); }
        }

        public object Max // System.Object, as ISVData has it
        {
            get
            {
                Byte[] value = GetFromDB("Max") as Byte[];
                if (value == null)
                {
                    return null;
                }
                // For the three array types the bound is decoded as a Uint rather than as the
                // array type, while the setter still stores it through ToByteArray.
                if (_dataType == eSvValueTypes.ArrayChar || _dataType == eSvValueTypes.ArrayInt ||
                    _dataType == eSvValueTypes.ArrayShort)
                {
                    return SVTypeConverter.Cast(eSvValueTypes.Uint, value);
                }
                return SVTypeConverter.Cast(_dataType, value);
            }
            set { PutInDB("Max", ToByteArray(value)); }
        }

        public object Min // System.Object, as ISVData has it
        {
            get
            {
                Byte[] value = GetFromDB("Min") as Byte[];
                if (value == null)
                {
                    return null;
                }
                // Same decoding rule as Max: array types read their bound as a Uint.
                if (_dataType == eSvValueTypes.ArrayChar || _dataType == eSvValueTypes.ArrayInt ||
                    _dataType == eSvValueTypes.ArrayShort)
                {
                    return SVTypeConverter.Cast(eSvValueTypes.Uint, value);
                }
                return SVTypeConverter.Cast(_dataType, value);
            }
            set { PutInDB("Min", ToByteArray(value)); }
        }

        public String Name
        {
            get
            {
                // A NULL column comes back as DBNull, which `as String` turns into null, so an
                // unset name reads as an empty string.
                String value = GetFromDB("Name") as String;
                if (value == null)
                {
                    return string.Empty;
                }
                return value;
            }
            set { PutInDB("Name", value); }
        }

        public object Value // System.Object, as ISVData has it
        {
            get
            {
                Byte[] value = GetFromDB("Value") as Byte[];
                if (value == null)
                {
                    return null;
                }
                // DBNull or a missing row gives null; otherwise the bytes are decoded with
                // _dataType.
                return SVTypeConverter.Cast(_dataType, value);
            }
            set { PutInDB("Value", ToByteArray(value)); }
        }
        #endregion Public Properties

        /// <summary>
        /// Init must run first so the shared connection exists before the row is inserted.
        /// </summary>
        public SVDataBaseData()
        {
            Init();
            CreateRow();
        }

        public SVDataBaseData(ISVData data)
        {
            Init();
            // _dataType is copied before CreateRow because it is not a column and is not part of
            // the insert.
            _dataType = data.DataType;
            CreateRow(data);
        }

        /// <summary>
        /// A missing file leads to creating the database, opening the connection and creating the
        /// table, in that order, because CreateTables needs the open connection. An existing file
        /// only needs the connection reopened when an earlier Dispose or a failed open left it
        /// null.
        /// </summary>
        private void Init()
        {
            if (!DatabaseExists())
            {
                CreateDatabase();
                OpenConnection();
                CreateTables();
            }
            else if (!ConnectionIsOpen())
            {
                OpenConnection();
            }
        }

        private static Boolean ConnectionIsOpen()
        {
            // Only tests for null; a non-null connection is not checked for being in the open
            // state.
            return (_connection != null);
        }

        private static Boolean DatabaseExists()
        {
            return File.Exists(_filePath);
        }

        private static void OpenConnection()
        {
            // Any failure leaves _connection null, so later commands run with no connection and
            // their errors are swallowed by their callers.
            try
            {
                _connection = new SqlCeConnection(_connectionString);
                _connection.Open();
            }
            catch
            {
                _connection = null;
            }
        }
        private static void CloseConnection()
        {
            // The inner catch lets the finally clear _connection even when Close throws, including
            // when _connection is already null.
            try
            {
                try
                {
                    _connection.Close();
                }
                catch {}
            }
            finally
            {
                _connection = null;
            }
        }

        /// <summary>
        /// Every value is serialized through the ArrayChar conversion whatever its own type; `as`
        /// yields null if that conversion does not return a Byte[].
        /// </summary>
        private Byte[] ToByteArray(object value) // System.Object
        {
            return SVTypeConverter.Cast(eSvValueTypes.ArrayChar, value) as Byte[];
        }

        private void CreateTables()
        {
            String sql = "";
            // Any failure, such as the table already existing, is swallowed; the index statement
            // is skipped if the CREATE TABLE fails.
            try
            {
                SqlCeCommand command = new SqlCeCommand();
                command.Connection = _connection;
                command.CommandText = "";

                sql = @"CREATE TABLE [StateVariable](
										[sequence] [bigint] IDENTITY(1,1) NOT NULL,
                                        [AccessRights] [tinyint] DEFAULT 0,
                                        [ClassID] [binary](2) DEFAULT NULL,
                                        [ControlLaw] [tinyint] DEFAULT 0,
                                        [DefaultValue] [varbinary](512) DEFAULT NULL,
                                        [DeveloperIsReadable] [bit] DEFAULT 1,
                                        [DeveloperIsWritable] [bit] DEFAULT 1,
                                        [ID] [binary](2) DEFAULT NULL,
                                        [IsEventType] [bit] DEFAULT 0,
                                        [IsModified] [bit] DEFAULT 0,
                                        [IsSensor] [bit] DEFAULT 0,
                                        [IsSerializeable] [bit] DEFAULT 1,
                                        [Min] [varbinary](512) DEFAULT NULL,
                                        [Max] [varbinary](512) DEFAULT NULL,
                                        [Name] [nvarchar](512) DEFAULT NULL,
										[Value] [varbinary](512) DEFAULT NULL)";
                command.CommandText = sql;
                command.ExecuteNonQuery();

                // Index on the key column that every select, update and delete filters by.
                sql = @"CREATE INDEX svIndex ON StateVariable (sequence)";
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
            catch
            {}
        }

        private void CreateDatabase()
        {
            // Creates the file named in the connection string; any exception here is not caught
            // and leaves the constructor.
            SqlCeEngine en = new SqlCeEngine(_connectionString);
            en.CreateDatabase();
        }

        private void CreateRow()
        {
            try
            {
                SqlCeCommand command = new SqlCeCommand(_insertString, _connection);
                // An insert failure is ignored and the identity query still runs.
                try
                {
                    command.ExecuteNonQuery();
                }
                catch { }
                // @@IDENTITY is read on the same shared connection right after the insert to get
                // the new row's key; with several instances sharing the connection, the insert and
                // this read must not be interleaved.
                command.CommandText = @"SELECT @@IDENTITY";
                _sequence = GetUInt64Value(command.ExecuteScalar());
            }
            catch
            {}
        }

        private void CreateRow(ISVData data)
        {
            try
            {
                // Each ISVData property is read once here and stored in its column form: the
                // two-byte fields go through BitConverter and the object fields through
                // ToByteArray.
                SqlCeCommand command = new SqlCeCommand(_insertValuesString, _connection);
                command.Parameters.Add("@AccessRights", data.AccessRights);
                command.Parameters.Add("@ClassID", BitConverter.GetBytes(data.ClassID));
                command.Parameters.Add("@ControlLaw", data.ControlLaw);
                command.Parameters.Add("@DefaultValue", ToByteArray(data.DefaultValue));
                command.Parameters.Add("@DeveloperIsReadable", data.DeveloperIsReadable);
                command.Parameters.Add("@DeveloperIsWritable", data.DeveloperIsWritable);
                command.Parameters.Add("@ID", BitConverter.GetBytes(data.ID));
                command.Parameters.Add("@IsEventType", data.IsEventType);
                command.Parameters.Add("@IsModified", data.IsModified);
                command.Parameters.Add("@IsSensor", data.IsSensor);
                command.Parameters.Add("@IsSerializeable", data.IsSerializeable);
                command.Parameters.Add("@Min", ToByteArray(data.Min));
                command.Parameters.Add("@Max", ToByteArray(data.Max));
                command.Parameters.Add("@Name", data.Name);
                command.Parameters.Add("@Value", ToByteArray(data.Value));
                try
                {
                    command.ExecuteNonQuery();
                }
                catch
                {
                    // Returning here leaves _sequence at 0 instead of reading an unrelated
                    // identity.
                    return;
                }

                command.CommandText = @"SELECT @@IDENTITY";
                _sequence = GetUInt64Value(command.ExecuteScalar());
            }
            catch
            {}
        }

        private static object GetRecordCount() // System.Object
        {
            // Counts every row in the table, not just this instance's rows; it returns null if the
            // query fails.
            SqlCeCommand command = new SqlCeCommand("Select COUNT(*) from StateVariable", _connection);
            object value = null; // System.Object
            try
            {
                value = command.ExecuteScalar();
            }
            catch
            {}
            return value;
        }

        private void PutInDB(String field, object value) // System.Object
        {
            try
            {
                // Updates one column of this row. A failure, or a _sequence matching no row,
                // leaves the table unchanged and gives no error.
                SqlCeCommand command = new SqlCeCommand(String.Format(_updateString, field), _connection);
                command.Parameters.Add("@value", value);
                command.Parameters.Add("@sequence", _sequence);
                try
                {
                    command.ExecuteNonQuery();
                }
                catch
                {}
            }
            catch
            {}
        }

        public static UInt64 GetUInt64Value(object value) // System.Object
        {
            // Null and DBNull both map to 0, as does any value Convert.ToUInt64 rejects, such as a
            // negative number; a boxed 5 of any numeric type gives 5.
            if (value == null)
            {
                return 0;
            }
            if (value is DBNull)
            {
                return 0;
            }
            try
            {
                return Convert.ToUInt64(value);
            }
            catch
            {
                return 0;
            }
        }

        private object GetFromDB(String field) // System.Object
        {
            object value = null; // System.Object
            try
            {
                // Returns the column's raw value: null if the command fails or the row is missing,
                // DBNull if the column is NULL.
                SqlCeCommand command = new SqlCeCommand(String.Format(_selectString, field), _connection);
                command.Parameters.Add("@sequence", _sequence);
                try
                {
                    value = command.ExecuteScalar();
                }
                catch
                {}
            }
            catch
            {}
            return value;
        }

        #region Implementation of ISVData
        public void Dispose()
        {
            try
            {
                // Deletes only this instance's row; the other instances' rows and the shared
                // connection stay in place while any rows remain.
                SqlCeCommand command = new SqlCeCommand(_deleteString, _connection);
                command.Parameters.Add("@sequence", _sequence);
                try
                {
                    command.ExecuteNonQuery();
                }
                catch
                {}

                // A failed count gives null, which GetUInt64Value turns into 0, so the connection
                // is also closed in that case.
                object o = GetRecordCount(); // System.Object
                UInt64 us = 0;
                try
                {
                    us = GetUInt64Value(o);
                }
                catch
                { }

                // Closing only when no rows remain means the next constructor finds _connection
                // null and reopens it in Init.
                if (us == 0)
                {
                    CloseConnection();
                }
            }
            catch
            {}
        }

        public Boolean IsProtectedTuning
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public Boolean IsReadOnly
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        #endregion Implementation of ISVData
    }
}
