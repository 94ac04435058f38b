using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.Data;
using System.Diagnostics;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using TELTANEX.VALRIBEX.SQLSrvrInstall;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// Summary description for EventLogReader. This class is a helper class for the GUI Log viewer.
    /// EventLogReader reads from the log file and is able to poll to see of there are incoming
    /// TELTANEX_EventLog messages that are new since the last polling.
    /// </summary>
    public class EventLogReader : EventLog
    {
        /// <summary>
        /// Track the identity value of each log entry
        /// increment for each new entry
        /// </summary>
        private long _lastSequenceNumber = 1;

        #region Constructors

        /// <summary>
        /// Default event log reader constructor
        /// </summary>
        public EventLogReader()
        {
            _eventButtonQueue = new Queue<LogEventItem>();
        }
        #endregion constructors

        /// <summary>
        /// Supporting Method to set the last read id to a value
        /// such that when polling is enabled new events may be detected as created.
        /// This is used when destroying the ViewLogGui container.
        /// </summary>
        public void Reset()
        {
            // The next GetMaxEvents adopts the current top sequence without raising notifications,
            // because only stored values of 1 or more trigger them.
            Interlocked.Exchange(ref _lastSequenceNumber, (long)0);
        }

        #region Event Notification chain

        ///<summary>
        ///<para>High Event for Error Reporting </para>
        ///</summary>
        public static event HighPriorityDelegate HighPriorityEvent;

        ///<summary>
        ///<para>Medium Event for Error Reporting </para>
        ///</summary>
        public static event MediumPriorityDelegate MediumPriorityEvent;

        ///<summary>
        ///<para>Low Event for Error Reporting </para>
        ///</summary>
        public static event LowPriorityDelegate LowPriorityEvent;

        /// <summary>
        /// Summary description for NotifyErrorNumber
        /// </summary>
        /// <param name="priority"></param>
        /// <param name="type"></param>
        /// <param name="category"></param>
        /// <param name="recordID"></param>
        private void NotifyUserOfError(logPriority priority,
                                       logType type,
                                       logCategory category,
                                       ulong recordID)
        {
            // Each priority has its own static event, shared by all readers. With no subscriber
            // for that priority, the notice is queued on this instance instead of being lost.
            // Priorities other than Low, Medium and High are dropped.
            switch (priority)
            {
                case logPriority.Low:
                    // step1 is to notify users of event
                    if (LowPriorityEvent != null)
                    {
                        LowPriorityEvent(priority, type, category, recordID);
                    }
                    else
                    {
                        AddEventLogButtonQueue(priority, type, category, recordID);
                    }
                    break;
                case logPriority.Medium:
                    if (MediumPriorityEvent != null)
                    {
                        MediumPriorityEvent(priority, type, category, recordID);
                    }
                    else
                    {
                        AddEventLogButtonQueue(priority, type, category, recordID);
                    }
                    break;
                case logPriority.High:
                    if (HighPriorityEvent != null)
                    {
                        HighPriorityEvent(priority, type, category, recordID);
                    }
                    else
                    {
                        AddEventLogButtonQueue(priority, type, category, recordID);
                    }
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// This method is used to queue the event to be performed
        /// once the event handle has been created
        /// since the nofication may arrive prior to the
        /// event window being displayed.
        /// That is the notification method will check
        /// if the event handle is valid before checking
        /// to see if there is a queue to process
        /// </summary>
        private void AddEventLogButtonQueue(logPriority priority,
                                            logType type,
                                            logCategory category,
                                            ulong recordID)
        {

            // stage this event to be checked for when the interface object is ready to be called
            LogEventItem newLogEvent = new LogEventItem(priority, type, category, recordID);

            _eventButtonQueue.Enqueue(newLogEvent);

            // Set up timer to minimize the pounding of the user during
            // heavy broadcasts of the event
            if (_eventButtonTimer == null)
            {
                double timerInterval = 5000;// interval to recheck 5 seconds 

                // Each reader has only one timer at a time; later notices just join the queue
                // until the timer drains it. System.Timers.Timer repeats by default, so it fires
                // every 5000 ms until all three events have subscribers.
                _eventButtonTimer = new System.Timers.Timer(timerInterval);
                _eventButtonTimer.Elapsed += new System.Timers.ElapsedEventHandler(_eventButtonTimer_Elapsed);

                _eventButtonTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Check to see if the events are waiting to be acknowledged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _eventButtonTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // All three events need subscribers before anything is delivered, even if every queued
            // item has the same priority. With all three set, the NotifyUserOfError calls below
            // raise events rather than re-queue, so the loop ends. The handlers run on the timer's
            // thread-pool thread, not a UI thread.
            if (LowPriorityEvent != null && MediumPriorityEvent != null && HighPriorityEvent != null)
            {
                if (_eventButtonTimer != null)
                {
                    _eventButtonTimer.Enabled = false;
                    // Nulling the timer lets the next queued notice start a fresh one.
                    _eventButtonTimer = null;
                }

                // loop through the queue of events and process them
                while (_eventButtonQueue.Count > 0)
                {
                    LogEventItem logevent = _eventButtonQueue.Dequeue();
                    if (logevent != null)
                    {
                        NotifyUserOfError(logevent.Priority, logevent.EType, logevent.Category, logevent.RecordID);
                    }
                }
            }

            // exit the timer for processing
            return;
        }



        Queue<LogEventItem> _eventButtonQueue = null;
        System.Timers.Timer _eventButtonTimer = null;
        #endregion Event Notification chain

        #region Polling for events
        /// <summary>
        /// Process the events in the dataset to determine if Priority High or Medium or Low events exist and post
        /// the event handlers if need be.
        /// </summary>
        /// <param name="eventData"></param>
        /// <param name="highestProcessed"></param>
        private void ProcessEventsFromDataSet(DataSet eventData, long highestProcessed)
        {
            if (eventData.Tables.Contains("EventLog"))
            {
                if (eventData.Tables["EventLog"] != null)
                {
                    logPriority logpointer;
                    logType typepointer;
                    logCategory catpointer;
                    long findIt;

                    foreach (DataRow row in eventData.Tables["EventLog"].Rows)
                    {
                        // Columns are read by position: 0 Sequence, 3 Type, 4 Category, 5
                        // Priority. The three enum columns must hold strings. Enum.Parse throws on
                        // a name the enum does not define, and nothing in this method catches it.
                        logpointer = (logPriority)System.Enum.Parse(typeof(logPriority), (String)row.ItemArray[5]);

                        typepointer = (logType)System.Enum.Parse(typeof(logType), (String)row.ItemArray[3]);

                        catpointer = (logCategory)System.Enum.Parse(typeof(logCategory), (String)row.ItemArray[4]);

                        // A null or DBNull Sequence becomes 1 through GetUInt64Value.
                        findIt = (long)GetUInt64Value(row.ItemArray[0]);

                        // highestProcessed is the previously stored top plus one, so only rows
                        // newer than the last poll are notified.
                        if (findIt >= highestProcessed)
                        {
                            NotifyUserOfError(logpointer, typepointer, catpointer, (ulong)findIt);
                        }
                    }
                }
            }
            else
            {
                // Without the table the reader disables itself. Every later GetMaxEvents then
                // returns failure without reading.
                _disabled = true;
                _causeOfDisable = EVENTLOG_TABLE_MISSING;
            }
        }
        #endregion

        #region Public Methods to Populate DataSets to monitor specific events or views
        /// <summary>
        /// Summary description for AccessGetDataSource
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="EventLogDS"></param>
        /// <returns></returns>
        public RenriRaError AccessGetDataSource(String FileName, ref DataSet EventLogDS)
        {
            RenriRaError ERROR = RenriRaError.Success;

            // part 9 would allow writing into this dataset but part 6 defines method to write xml into this

            if (EventLogDS == null)
            {
                EventLogDS = new DataSet();
            }

            // initially assume option selection is excluive excluded types as part of SQL where clause
            OleDbDataAdapter FilterLogSource = new OleDbDataAdapter();
            OleDbConnection LogOleDb = null;
            String _FileDBName = FileName;
            #region get data process
            String ConnectString = String.Format(ACCESSDB_CONNECT_STRING, _FileDBName);

            try
            {
                try
                {
                    LogOleDb = new OleDbConnection(ConnectString);
                    LogOleDb.Open();

                    String[] restrictions = { null, null, null, "Table" };
                    DataTable metaDataSet = LogOleDb.GetSchema("Tables", restrictions);

                    String tablename = String.Empty;
                    bool useNewRevisedEvents = false;

                    //rev#9 retrieve only the latest events since we are using a new events table now
                    foreach (DataRow r in metaDataSet.Rows)
                    {
                        // Column 2 of the OleDb Tables schema is TABLE_NAME. The "Table"
                        // restriction on TABLE_TYPE leaves out views and system tables.
                        tablename = r[2].ToString();// the name will be only field in metaData used
                        // The first name containing "Events" wins and is read without the Type
                        // filter. A name containing "EventLog" stops the scan and is read with the
                        // filter. If neither matches, the scan ends on the last table, which is
                        // queried with the filter.
                        if (tablename.Contains("Events"))
                        {
                            useNewRevisedEvents = true;
                            break;
                        }
                        else
                        {
                            if (tablename.Contains("EventLog"))
                            {
                                break;
                            }
                        }
                    }


                    String SQLCommand = String.Empty;
                    if (useNewRevisedEvents)// remove where and new table name
                    {
                        SQLCommand = String.Format("SELECT * FROM {0} ORDER BY Sequence DESC", tablename);
                    }
                    else
                    {
                        int _filtertype = 255;
                        SQLCommand = String.Format("SELECT * FROM {0} WHERE Type <> {1} ORDER BY Sequence DESC", tablename, _filtertype.ToString());
                    }

                    FilterLogSource.SelectCommand = new OleDbCommand(SQLCommand, LogOleDb);

                    FilterLogSource.Fill(EventLogDS, "EventLog");
                }
                catch (System.InvalidOperationException exp)
                {
                    // On failure EventLogDS is set to null, so the caller's reference is dropped,
                    // not just left empty. InvalidOperationException maps to badOperation and
                    // OleDbException to badOLEDb. Any other exception reaches the outer catch and
                    // maps to badDBConnection.
                    EventLogDS = null;
                    ERROR = RenriRaError.badOperation;
                    Logger.append(RenriRa.dumpException(exp), Logger.ERROR);

                }
                catch (OleDbException exp)
                {
                    EventLogDS = null;
                    ERROR = RenriRaError.badOLEDb;
                    Logger.append(RenriRa.dumpException(exp), Logger.ERROR);

                }
            }
            #endregion

            #region close process
            catch (OleDbException exp)
            {
                EventLogDS = null;
                ERROR = RenriRaError.noDBAccess;
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            catch (Exception exp)
            {
                ERROR = RenriRaError.badDBConnection;
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
                EventLogDS = null;
            }


            // Close runs after all the catches, so the connection is released on success and
            // failure alike.
            if (LogOleDb != null)
            {
                LogOleDb.Close();
                LogOleDb.Dispose();
                LogOleDb = null;
            }
            #endregion

            return ERROR;
        }

        /// <summary>
        /// Summary description for SqlCompactGetDataSource for Sql Compact databases
        /// this provider does not contain an OleDb can not support factors for the events table
        /// </summary>
        /// <param name="fileDBName">file name of the embedded database plus it's path</param>
        /// <param name="EventLogDS">This must be a valid dataset object</param>
        /// <returns></returns>
        public RenriRaError SqlCompactGetDataSource(String fileDBName, ref DataSet EventLogDS)
        {
            RenriRaError ERROR = RenriRaError.Success;

            // initially assume option selection is excluive excluded types as part of SQL where clause
            // set up the select string to formulate on
            String tablename = String.Empty;

            // An empty or null name falls back to EventLog.FileBaseDBPath.
            if (String.IsNullOrEmpty(fileDBName))
            {
                fileDBName = EventLog.FileBaseDBPath;
            }
           
            // part 9 would allow writing into this dataset but part 6 defines method to write xml into this
            if (EventLogDS == null)
            {
                EventLogDS = new DataSet();
            }

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a file based DB connected by a file name

            DBCredentials dbc = new DBCredentials(_dbReaderName, _dbReaderPwd, false, fileDBName);
            #endregion

            #region sqlServerCompact code version

            try
            {
                String connect = MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer);
                using (System.Data.SqlServerCe.SqlCeConnection conn = new System.Data.SqlServerCe.SqlCeConnection(connect))
                {
                    conn.Open();

                    int filter = 255;

                    // The Type <> 255 filter excludes the rows the marker queries select with Type
                    // = 255.
                    String SQLCommand = String.Format("SELECT * FROM {0} WHERE Type <> {1} ORDER BY Sequence DESC", EVENT_TABLE_NAME, filter.ToString());

                    System.Data.SqlServerCe.SqlCeCommand command = new SqlCeCommand(SQLCommand, conn);

                    System.Data.SqlServerCe.SqlCeDataAdapter tableAdapter = new SqlCeDataAdapter(command);

                    tableAdapter.Fill(EventLogDS, "EventLog");

                    conn.Close();
                }
            }
            catch (System.Data.SqlServerCe.SqlCeException exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            catch (System.InvalidOperationException exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);

            }
            catch (Exception exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            #endregion
            // Always returns Success. Failures are only logged, and EventLogDS may come back empty
            // or partly filled.
            return ERROR;
        }

        /// <summary>
        /// Evaluates all of the new data since last polled event to determine if
        /// the system should notify a UI that the data exists and prior to that return
        /// the new data to the UI in the form of a dataset.
        /// </summary>
        /// <param name="EventLogDS"></param>
        /// <returns></returns>
        public RenriRaError SqlServerGetData(ref DataSet EventLogDS)
        {
            RenriRaError ERROR = RenriRaError.Success;

            // initially assume option selection is excluive excluded types as part of SQL where clause
            // set up the select string to formulate on
            String SQLCommand = String.Empty;

            // part 9 would allow writing into this dataset but part 6 defines method to write xml into this
            if (EventLogDS == null)
            {
                EventLogDS = new DataSet();
            }

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a server.path.dbname
            DBCredentials dbc = new DBCredentials(EventLog.FileBaseDBPath, _dbReaderName, _dbReaderPwd, false);
            #endregion
            #region sqlserver code version

            try
            {
                using (SqlConnection conn = new SqlConnection(MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer)))
                {
                    conn.Open();

                    int filter = 255;

                    SQLCommand = String.Format("SELECT * FROM {0} WHERE Type <> {1} ORDER BY Sequence DESC", EVENT_TABLE_NAME, filter.ToString());

                    SqlCommand command = new SqlCommand(SQLCommand, conn);

                    System.Data.SqlClient.SqlDataAdapter tableAdapter = new SqlDataAdapter(command);

                    tableAdapter.Fill(EventLogDS, "EventLog");

                    conn.Close();
                }
            }
            catch (Exception exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            #endregion


            // Always returns Success. Any failure is only logged, and EventLogDS keeps whatever
            // was filled before it.
            return ERROR;
        }
        #endregion

        #region Public Methods to Populate DataSets or counts of entries
        /// <summary>
        /// Returns the highest Sequence among rows with Type 255. Having no such row reads as 1
        /// through GetUInt64Value; a failed query or an unknown database type gives 0.
        /// </summary>
        public static ulong GetSequenceNumberOfLastArchiveMarker()
        {
            ulong markerRecordID = 0;
            if (EventLog._usingDBType == TeltaNexDbTypes.Access)
            {
                markerRecordID = AccessGetSequenceNumberOfLastArchiveMarker();
            }
            else if (EventLog._usingDBType == TeltaNexDbTypes.SqlCompact)
            {
                markerRecordID = SQLCompactGetSequenceNumberOfLastArchiveMarker();
            }
            else if (EventLog._usingDBType == TeltaNexDbTypes.SqlExpress)
            {
                markerRecordID = SQLServerGetSequenceNumberOfLastArchiveMarker();
            }

            return markerRecordID;
        }

        private static ulong AccessGetSequenceNumberOfLastArchiveMarker()
        {
            // this provider allows for record updating
            // it is much faster to retrieve the information from a query once
            // however it is better to apply the filter twice once in the query
            // and once in the code since some updates to this log may include
            // hints that the filter value should never be zero or 255

            ulong markerRecordID = 0;
            String _FileDBName = String.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName
            // ALL METHODS OF SQLSERVER BASED QUERIES ARE ON THE READ CREDENTIALS 
            DBCredentials dbc = new DBCredentials(_dbReaderName, _dbReaderPwd, false, EventLog.FileBaseDBPath);

            #endregion

            #region get data process

            try
            {
                String connect = MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer);
                using (OleDbConnection conn = new OleDbConnection(connect))
                {
                    int filtertype = 255;// since the filter field is a bit field

                    conn.Open();

                    OleDbCommand myCommand = new System.Data.OleDb.OleDbCommand();
                    myCommand.Connection = conn;
                    myCommand.CommandText = String.Format("SELECT MAX(Sequence) FROM {0} WHERE Type = {1}", EVENT_TABLE_NAME, filtertype.ToString());
                    markerRecordID = GetUInt64Value(myCommand.ExecuteScalar());

                    conn.Close();
                }
            }
            catch (OleDbException exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
                markerRecordID = 0;

            }
            catch (System.InvalidOperationException exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
                markerRecordID = 0;

            }
            catch (Exception exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
                markerRecordID = 0;
            }
            #endregion

            return markerRecordID;
        }

        private static ulong SQLCompactGetSequenceNumberOfLastArchiveMarker()
        {
            // this provider allows for record updating
            // it is much faster to retrieve the information from a query once
            // however it is better to apply the filter twice once in the query
            // and once in the code since some updates to this log may include
            // hints that the filter value should never be zero or 255

            ulong markerRecordID = 0;
            String _FileDBName = String.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName
            // ALL METHODS OF SQLSERVER BASED QUERIES ARE ON THE READ CREDENTIALS 
            DBCredentials dbc = new DBCredentials(_dbReaderName, _dbReaderPwd, false, EventLog.FileBaseDBPath);

            #endregion

            #region get data process

            try
            {
                String connect = MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer);
                using (SqlCeConnection conn = new System.Data.SqlServerCe.SqlCeConnection(connect))
                {
                    int filtertype = 255;// since the filter field is a bit field

                    conn.Open();

                    SqlCeCommand myCommand = new SqlCeCommand();
                    myCommand.Connection = conn;
                    myCommand.CommandText = String.Format("SELECT MAX(Sequence) FROM {0} WHERE Type = {1}", EVENT_TABLE_NAME, filtertype.ToString());
                    markerRecordID = GetUInt64Value(myCommand.ExecuteScalar());

                    conn.Close();
                }
            }
            catch (SqlCeException exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
                markerRecordID = 0;
            }
            catch (System.InvalidOperationException exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
                markerRecordID = 0;

            }
            catch (Exception exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
                markerRecordID = 0;
            }
            #endregion

            return markerRecordID;
        }

        private static ulong SQLServerGetSequenceNumberOfLastArchiveMarker()
        {
            // this provider allows for record updating
            // it is much faster to retrieve the information from a query once
            // however it is better to apply the filter twice once in the query
            // and once in the code since some updates to this log may include
            // hints that the filter value should never be zero or 255

            ulong markerRecordID = 0;
            String _FileDBName = String.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName
            // ALL METHODS OF SQLSERVER BASED QUERIES ARE ON THE READ CREDENTIALS 
            DBCredentials dbc = new DBCredentials(_dbReaderName, _dbReaderPwd, false, EventLog.FileBaseDBPath);

            #endregion

            #region get data process

            try
            {
                String connect = MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer);
                using (SqlConnection conn = new SqlConnection(connect))
                {
                    int filtertype = 255;// since the filter field is a bit field

                    conn.Open();

                    SqlCommand myCommand = new SqlCommand();
                    myCommand.Connection = conn;
                    myCommand.CommandText = String.Format("SELECT MAX(Sequence) FROM {0} WHERE Type = {1}", EVENT_TABLE_NAME, filtertype.ToString());
                    markerRecordID = GetUInt64Value(myCommand.ExecuteScalar());

                    conn.Close();
                }
            }
            catch (SqlException exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
                markerRecordID = 0;
            }
            catch (System.InvalidOperationException exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
                markerRecordID = 0;

            }
            catch (Exception exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
                markerRecordID = 0;
            }
            #endregion

            return markerRecordID;
        }

        /// <summary>
        /// Summary description for GetMaxEvents. This is a polling method that
        /// is called from the ViewLogGui when Polling is enabled. It is linked
        /// to a timer and called periodically.
        /// 
        /// Instead of the previous code which called all the events and return
        /// the total events this code will call a dataset with 0 rows 
        /// However it will then view the last record sequence generated since the
        /// dataset is only returned sorted so that the first record is the highest sequence number
        /// 
        /// This way a  ViewLogGUI can call once (without polling) and have the dataset
        /// returned but then enable the polling based on the retrieved data.
        /// This is the case as well when not polling and the operator deems they
        /// would like to see the more recent log events.
        /// 
        /// MS SQLServer does not return events in the correct sequence so sorting by
        /// the Identity property has been redone to insure that events are sorted in the correct
        /// order of their assigned id as the events are logged.
        /// 
        /// Since the xml file used for older providers may be opened on the gui and then
        /// polled for events the file name has been defined to allow this sort of event.alter
        /// </summary>
        /// <param name="maxNumber"></param>
        /// <param name="EventLogDS"></param>
        /// <returns></returns>
        public RenriRaError GetMaxEvents(ulong maxNumber, ref DataSet EventLogDS)
        {
            // A disabled reader returns failure without touching the database and leaves
            // EventLogDS as passed.
            if (_disabled)
            {
                return RenriRaError.failure;
            }
            RenriRaError ERROR = RenriRaError.Success;

            // RawData starts empty. If the provider call fails, or the database type is none of
            // the three, it has no EventLog table and the poll finds nothing newer.
            DataSet RawData = new DataSet();

            #region database specialization

            // this method makes the connection and populates the DataSet
            // various database providers will call different routines to
            // support a switching mechanism at this high level from within the DAL

            if (EventLog._usingDBType == TeltaNexDbTypes.Access)
            {
                AccessDBGetMaxEvents(maxNumber, ref RawData);

            }
            else if (EventLog._usingDBType == TeltaNexDbTypes.SqlCompact)
            {
                SQLCompactGetMaxEvents(maxNumber, ref RawData);
            }
            else if (EventLog._usingDBType == TeltaNexDbTypes.SqlExpress)
            {
                SQLServerGetMaxEvents(maxNumber, ref RawData);
            }

            #endregion database specialization load the events

            #region apply changes to returned data if necessary
            //the data may need to be filtered to search for the following
            // 1. search for user name, file name, any search string element that
            // may or may not be contained within any events records
            // 2. filter out the rows which do not match the needs of the user

            //following objects/methods are available in the DataSet object
            // RawData.Select
            // RawData.Tables[0].ImportRow
            // RawData.Tables[0].NewRow
            // RawData.Tables[0].Rows[index].Delete();
            EventLogDS = EventTableSchemaConverter.ConvertedDataSet();
            // EventLogDS was just replaced by a fresh converted set, so whatever the caller passed
            // in is discarded. Rows are copied into the converted schema one by one.
            if (RawData.Tables.Contains("EventLog"))
            {
                DataRow newrow;
                foreach (DataRow row in RawData.Tables["EventLog"].Rows)
                {
                    newrow = EventLogDS.Tables["EventLog"].NewRow();// copy the output field format
                    EventTableSchemaConverter.CopyRowContent(row, newrow);
                    EventLogDS.Tables["EventLog"].Rows.Add(newrow);
                }
            }
            #endregion

            #region check the last row of data to possibly enable polling and remove all of the rows for subsequent iterations
            // The candidate comes from RawData, not the converted set, so it reflects the
            // provider's own Sequence column.
            long lastSequenceCandidate = GetLastSequenceNumberFromDataSet(RawData);
            long result = Interlocked.Read(ref _lastSequenceNumber);

            // Only a newer top sequence counts as new data. Example: with 40 stored and a new top
            // of 43, rows 41 to 43 are notified and 43 is stored. A stored 0, set by Reset, skips
            // notification once and only adopts the current top. The starting value of 1 makes the
            // first poll notify every row from 2 upward.
            if (lastSequenceCandidate > result)
            {
                if (result >= 1 )
                {
                    ProcessEventsFromDataSet(EventLogDS, result + 1);
                }
                // The new top is stored only after notification finishes. If
                // ProcessEventsFromDataSet throws, the exception leaves this method, and the next
                // poll sees the same rows as new again.
                Interlocked.Exchange(ref _lastSequenceNumber, lastSequenceCandidate);
            }
            else
            {
                // Nothing is newer, so the caller gets an empty table rather than the same rows
                // again.
                EventLogDS.Tables["EventLog"].Rows.Clear();
            }

            #endregion

            return ERROR;
        }

        /// <summary>
        /// get the sorted row number from the dataset
        /// since the dataset is sorted this would always be the
        /// content of the first row
        /// </summary>
        /// <param name="dataset"></param>
        /// <returns></returns>
        private long GetLastSequenceNumberFromDataSet(DataSet dataset)
        {
            long id = Interlocked.Read(ref _lastSequenceNumber);

            if (dataset.Tables.Contains("EventLog") &&
                (dataset.Tables["EventLog"].Rows.Count > 0))
            {
                // Relies on every query ordering by Sequence DESC, which puts the newest row
                // first. With no rows the stored value is returned, so the caller treats the poll
                // as having nothing new. If the text does not parse, TryParse sets id to 0.
                object obj = dataset.Tables["EventLog"].Rows[0]["Sequence"];
                long.TryParse(obj.ToString(), out id);
            }
            return id;
        }

        /// <summary>
        /// Summary description for SQLServerGetMaxEvents
        /// </summary>
        /// <param name="maxRecordsViewable"></param>
        private void SQLServerGetMaxEvents(ulong maxRecordsViewable, ref DataSet RawData)
        {
            if (_disabled)
            {
                return;
            }
            ulong _startView;
            ulong _currentMaxRecords;
            string _FileDBName = string.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName
            // THE READ CREDENTIALS CAN CONNECT TO THE SERIVCES AND RETRIEVE THE EXPECTED CONNECT STRING
            DBCredentials dbc = new DBCredentials(EventLog.FileBaseDBPath, _dbReaderName, _dbReaderPwd, false);

            #endregion

            #region sqlserver code version

            try
            {
                using (SqlConnection conn = new SqlConnection(MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer)))
                {
                    int filter;

                    filter = 255;

                    conn.Open();

                    // frame up the command for execution
                    SqlCommand myCommand = new SqlCommand();
                    myCommand.Connection = conn;
                    myCommand.Connection = conn;

                    // create a select to get the most recent identity value
                    myCommand.CommandText = String.Format("SELECT MAX(Sequence) FROM {0}", EVENT_TABLE_NAME);

                    // execute the select to retrieve the latest sequence number inserted in the table
                    _currentMaxRecords = GetUInt64Value(myCommand.ExecuteScalar());

                    //create a select to determine the last archive marker
                    myCommand.CommandText = String.Format("SELECT Marker FROM {0}", ARCHIVE_TABLE_NAME);

                    // execute the expected select
                    _startView = GetUInt64Value(myCommand.ExecuteScalar());

                    // check to see if Marker has changed
                    if (_currentMaxRecords > (maxRecordsViewable + _startView))
                    {
                        // Caps the window at maxRecordsViewable sequence numbers. Example: top
                        // 1000, limit 200, start 500 gives 1000 > 700, so the start becomes 801.
                        // BETWEEN 801 and 1000 is inclusive and covers 200 numbers. Rows with Type
                        // 255 inside the range are filtered out, so fewer rows may come back. The
                        // sum is unsigned and assumes the limit is far below ulong.MaxValue.
                        _startView = _currentMaxRecords - maxRecordsViewable + 1;
                    }

                    // create a select to get marker and maximum between start and last row id
                    // since we are not filtering out the archive markers here
                    myCommand.CommandText = String.Format("SELECT * FROM {0} WHERE (Sequence BETWEEN {1} and {2}) and Type <> {3} ORDER BY Sequence DESC", EVENT_TABLE_NAME, _startView.ToString(), _currentMaxRecords.ToString(), filter.ToString());

                    // The full statement, with its computed range, is logged at Logger.ALL.
                    Logger.append(myCommand.CommandText, Logger.ALL);


                    // create a adapter to fill the datset in all cases
                    System.Data.SqlClient.SqlDataAdapter maxEventLogAdapter = new SqlDataAdapter(myCommand);

                    // user one table name for all the vents which are in the respective tables
                    // put a try catch block around this to catch the event that the table does not contain any events
                    maxEventLogAdapter.Fill(RawData, "EventLog");

                    conn.Close();
                }
            }
            catch (SqlException exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            catch (System.InvalidOperationException exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);

            }
            catch (Exception exp)
            {
                // SqlException and InvalidOperationException are only logged and retried. Any
                // other exception disables polling and keeps its dump as the cause.
                _causeOfDisable = RenriRa.dumpException(exp);
                _disabled = true;
                Logger.append(_causeOfDisable, Logger.ERROR);

            }
            #endregion

            return;

        }

        /// <summary>
        /// Missing values map to 1, not 0. A MAX over an empty table gives DBNull and reads as 1,
        /// so views start at Sequence 1. It also makes GetSequenceNumberOfLastArchiveMarker report
        /// 1 when there are no marker rows. InvalidCastException also yields 1. FormatException
        /// from non-numeric text and OverflowException from a negative number are not caught here.
        /// </summary>
        public static ulong GetUInt64Value(object recordValue)
        {
            ulong Result = 0;

            if ((null != recordValue)
                && (!(recordValue is DBNull)))
            {
                try
                {
                    Result = Convert.ToUInt64(recordValue);
                }
                catch (InvalidCastException)
                {
                    Result = (ulong)1;
                }
            }
            else
            {
                Result = (ulong)1;
            }
            return Result;
        }

        /// <summary>
        /// Summary description for GetMaxEvents for ces databases such as non-server sqlserver provider
        /// there is no data adapter associated with these providers
        /// </summary>
        /// <param name="maxRecordsViewable"></param>
        /// <param name="RawData"></param>
        private void SQLCompactGetMaxEvents(ulong maxRecordsViewable, ref DataSet RawData)
        {
            if (_disabled)
            {
                return;
            }

            string _FileDBName = String.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName
            DBCredentials dbc = new DBCredentials(_dbReaderName, _dbReaderPwd, false, EventLog.FileBaseDBPath);

            #endregion

            #region sqlserverCompact code version

            try
            {
                ulong _startView;
                ulong _currentMaxRecords;
                String connect = MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer);
                using (SqlCeConnection conn = new System.Data.SqlServerCe.SqlCeConnection(connect))
                {
                    int filter = 255;

                    conn.Open();

                    // frame up the command for execution
                    SqlCeCommand myCommand = new SqlCeCommand();
                    myCommand.Connection = conn;

                    // since we are tracking this as events are detected as the event
                    // triggers of a createevent save the notification to this
                    // recection property
                    // create a mechanism to support the fact that this could be zero with no impact
                    // now since we are getting this as we create new events and there may be a variable number of ms
                    // between the event we are retrieving it each time anyway
                    long longIdentity = Interlocked.Read(ref EventLogWriter.LastIdentityResult);
                    // 0 means no identity is cached yet, so the table is queried. Otherwise the
                    // cached value is used as the top. Rows with a Sequence above it fall outside
                    // BETWEEN until the cache moves.
                    if (longIdentity == 0)
                    {
                        // if the longIdentity is zero then most likely this is
                        // the first time in this application context that the writing mechanism has been used
                        // so query for the latest insertion and save it
                        // create a select to get the most recent identity value
                        myCommand.CommandText = String.Format("SELECT MAX(Sequence) FROM {0}", EVENT_TABLE_NAME);

                        // execute the select to retrieve the latest sequence number inserted in the table
                        _currentMaxRecords = GetUInt64Value(myCommand.ExecuteScalar());
                    }
                    else
                    {
                        // since the application writing to this log is sure to be this same context
                        // that this log is actually being polled it should be totally safe to
                        // only rely on the sequence number established as a global spot whenever table is written to
                        // just incase we are using databases that implement asynchronous record adding
                        _currentMaxRecords = (ulong)longIdentity;
                    }

                    // since we are storing the last Archive marker as a event just in case
                    // another context in this application has been told of the marker prior to this one
                    // then we should also store the inforamtion in a global variable
                    long longMarker = Interlocked.Read(ref EventLogWriter.LastArchiveMarker);
                    // The marker is re-read when nothing is cached or the cached marker is above
                    // the newest sequence.
                    if (longMarker == 0
                        || _currentMaxRecords < (ulong)longMarker)// lossing the latest queried for archive marker
                    {
                        // if the longMarker is zero then most likely this is
                        // the first time in this application context that the writing mechanism has been used
                        // so query for the latest insertion and save it
                        // create a select to determine the last archive marker
                        myCommand.CommandText = String.Format("SELECT Marker FROM {0}", ARCHIVE_TABLE_NAME);

                        // execute the expected select
                        _startView = GetUInt64Value(myCommand.ExecuteScalar());

                        // The value read is stored back, including 1 for an empty marker table.
                        // Because 1 is nonzero, later calls reuse it without querying until the
                        // cache changes or rises above the newest sequence.
                        Interlocked.Exchange(ref EventLogWriter.LastArchiveMarker, (long)_startView);
                    }
                    else
                    {
                        // if the archive marker which is about to be last is higher
                        // then we can only view since
                        _startView = (ulong)longMarker;
                    }

                    // check to see if Marker has changed
                    if (_currentMaxRecords > (maxRecordsViewable + _startView))
                    {
                        // Same cap as in the SQL Server version. Example: top 1000, limit 200
                        // gives a start of 801.
                        _startView = _currentMaxRecords - maxRecordsViewable + 1;
                    }
                    else
                    {
                        // When the window is not capped, the view starts one past the marker,
                        // leaving the marker sequence itself out. A start of 1, which is also how
                        // an empty marker table reads, is kept so Sequence 1 stays in view.
                        // Example: marker 500, top 600, limit 200 gives a start of 501.
                        if (_startView != 1)
                        {
                            _startView = _startView + 1;
                        }
                    }

                    // create a select to get marker and maximum between start and last row id
                    // since we are not filtering out the archive markers here
                    myCommand.CommandText = String.Format("SELECT * FROM {0} WHERE (Sequence BETWEEN {1} and {2}) and Type <> {3} ORDER BY Sequence DESC", EVENT_TABLE_NAME, _startView.ToString(), _currentMaxRecords.ToString(), filter.ToString());


                    // create a adapter to fill the datset in all cases
                    System.Data.SqlServerCe.SqlCeDataAdapter maxEventLogAdapter = new SqlCeDataAdapter(myCommand);

                    // user one table name for all the vents which are in the respective tables
                    // put a try catch block around this to catch the event that the table does not contain any events
                    maxEventLogAdapter.Fill(RawData, "EventLog");

                    conn.Close();
                }
            }
            catch (SqlCeException exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            catch (System.InvalidOperationException exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);

            }
            catch (Exception exp)
            {
                // Only exceptions other than SqlCeException and InvalidOperationException disable
                // the reader. Those two types are logged, and the next poll tries again.
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
                _disabled = true;
                _causeOfDisable = _FileDBName;

            }
            #endregion

            return;

        }

        private void AccessDBGetMaxEvents(ulong maxNumber, ref DataSet RawData)
        {
            if (_disabled)
            {
                return;
            }

            ulong _startView;
            ulong _currentMaxRecords;
            int filter = 255;
            string _FileDBName = String.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName

            //ALL SQLSERVER READ METHODS ARE DONE BY A READONLY USER AS DEFINED IN DBCREDENTIALS CLASS
            DBCredentials dbc;
            dbc = new DBCredentials(_dbReaderName, _dbReaderPwd, false, EventLog.FileBaseDBPath);
            String connectionString = MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer);
            #endregion

            #region get data process

            try
            {
                using (OleDbConnection conn = new OleDbConnection(connectionString))
                {

                    conn.Open();

                    // frame up the command for execution
                    OleDbCommand myCommand = new OleDbCommand();
                    myCommand.Connection = conn;

                    // read queries in development model did not include the filtering parameters
                    // including the filter params since we are filtering later
                    myCommand.CommandText = String.Format("SELECT MAX(Sequence) FROM {0} WHERE Type = {1}", EVENT_TABLE_NAME, filter.ToString());
                    // With no Type 255 rows this reads as 1, so the view can start at Sequence 1.
                    _startView = GetUInt64Value(myCommand.ExecuteScalar());

                    myCommand.CommandText = String.Format("SELECT MAX(Sequence) FROM {0}", EVENT_TABLE_NAME);
                    _currentMaxRecords = GetUInt64Value(myCommand.ExecuteScalar());

                    // check to see if Marker has changed
                    if (_currentMaxRecords > (maxNumber + _startView))
                    {
                        // Here the start is the highest Sequence with Type 255, read just above;
                        // with no such row it reads as 1. The marker row falls inside BETWEEN, but
                        // the Type filter removes it.
                        _startView = _currentMaxRecords - maxNumber + 1;
                    }

                    // for some reason the event log actually has archive markers displayed in the window
                    // possibly there is not a filter since we are copying where rows were obtained and
                    // then moving to our own dataset did not get the same filter since

                    // create a adapter to fill the datset in all cases
                    myCommand.CommandText = String.Format("SELECT * FROM {0} WHERE (Sequence BETWEEN {1} and {2}) and Type <> {3} ORDER BY Sequence DESC", EVENT_TABLE_NAME, _startView.ToString(), _currentMaxRecords.ToString(), filter.ToString());
                    System.Data.OleDb.OleDbDataAdapter maxEventLogAdapter = new OleDbDataAdapter(myCommand);


                    // user one table name for all the vents which are in the respective tables
                    // put a try catch block around this to catch the event that the table does not contain any events
                    maxEventLogAdapter.Fill(RawData, "EventLog");

                    conn.Close();
                }

            }
            catch (OleDbException exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);

            }

            catch (Exception exp)
            {
                // OleDbException is logged and retried on the next poll; any other exception
                // disables the reader.
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
                _disabled = true;
                _causeOfDisable = _FileDBName;
            }
            #endregion

            return;
        }

        /// <summary>
        /// Returns the highest Sequence among rows whose Type is not 255, not a row count. On an
        /// empty table the Access and SQL Server versions report 1 through GetUInt64Value, while
        /// SQL Compact reports 0. A failure or an unknown database type reports 0. EventLogII
        /// subtracts the archive marker from this value.
        /// </summary>
        public static ulong GetRecordCount()
        {

            ulong recordCount = 0;
            if (EventLog._usingDBType == TeltaNexDbTypes.Access)
            {
                recordCount = AccessGetRecordCount();
            }
            else if (EventLog._usingDBType == TeltaNexDbTypes.SqlCompact)
            {
                recordCount = SQLCompactGetRecordCount();
            }
            else if (EventLog._usingDBType == TeltaNexDbTypes.SqlExpress)
            {
                recordCount = SQLServerGetRecordCount();
            }

            return recordCount;
        }

        private static ulong SQLCompactGetRecordCount()
        {

            ulong recordCount = 0;

            // hide the maker columns from the reports
            uint filter = 255;
            string _FileDBName = string.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName
            DBCredentials dbc = new DBCredentials(_dbReaderName, _dbReaderPwd, false, EventLog.FileBaseDBPath);

            #region sqlserverCompact code version

            try
            {
                SqlCeConnection conn = new System.Data.SqlServerCe.SqlCeConnection(MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer));

                if (conn != null)
                {
                    conn.Open();

                    string SQLCommand = String.Format("SELECT MAX(Sequence) FROM {0} WHERE Type <> {1}",
                                                        EVENT_TABLE_NAME,
                                                        filter);
                    SqlCeCommand command = new SqlCeCommand(SQLCommand, conn);

                    // Handles null and DBNull itself instead of calling GetUInt64Value, so an
                    // empty table gives 0 here but 1 in the Access and SQL Server versions.
                    object result = command.ExecuteScalar();
                    if (result != null)
                    {
                        if (!(result is DBNull))
                        {
                            try
                            {
                                recordCount = Convert.ToUInt64(result);
                            }
                            catch (InvalidCastException)
                            {
                                recordCount = 0;
                            }

                        }
                    }

                    // don't return in order to release resources
                    conn.Close();
                }
            }
            catch (Exception exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            #endregion
            #endregion

            return recordCount;

        }
        private static ulong SQLServerGetRecordCount()
        {

            ulong recordCount = 0;

            // hide the maker columns from the reports
            uint filter = 255;
            string _FileDBName = string.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName
            DBCredentials dbc = new DBCredentials(EventLog.FileBaseDBPath, _dbReaderName, _dbReaderPwd, false);

            #region sqlserver code version

            try
            {
                SqlConnection conn = new SqlConnection(MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer));

                if (conn != null)
                {
                    conn.Open();

                    // Changed to MAX since O may be a valid value but not
                    // what we want to predict the standard recordCount Method
                    string SQLCommand = String.Format("SELECT MAX(Sequence) from {0} WHERE Type <> {1}",
                                                        EVENT_TABLE_NAME,
                                                        filter);
                    SqlCommand command = new SqlCommand(SQLCommand, conn);
                    recordCount = GetUInt64Value(command.ExecuteScalar());

                    // don't return in order to release resources
                    conn.Close();
                }
            }
            catch (Exception exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            #endregion
            #endregion

            return recordCount;

        }

        private static ulong AccessGetRecordCount()
        {
            ulong recordCount = 0;

            // hide the maker columns from the reports
            uint filter = 255;
            string _FileDBName = String.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName
            DBCredentials dbc = new DBCredentials(_dbReaderName, _dbReaderPwd, false, EventLog.FileBaseDBPath);
            String connectionString;

            connectionString = MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer);
            #endregion

            #region get data process

            try
            {
                OleDbConnection conn = new OleDbConnection(connectionString);

                if (conn != null)
                {
                    conn.Open();

                    // Changed to MAX since O may be a valid value but not
                    // what we want to predict the standard recordCount Method
                    string SQLCommand = String.Format("SELECT MAX(Sequence) from {0} WHERE Type <> {1}",
                                                        EVENT_TABLE_NAME,
                                                        filter);
                    OleDbCommand oleCommand = new OleDbCommand(SQLCommand, conn);
                    recordCount = GetUInt64Value(oleCommand.ExecuteScalar());
                    conn.Close();
                }
            }
            catch (Exception exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            #endregion
            return recordCount;
        }

        /// <summary>
        /// Takes MAX(Sequence) with no Type filter, so the entry can be one of the Type 255 rows.
        /// Returns null when the lookup finds anything other than exactly one row, or when any step
        /// throws.
        /// </summary>
        public static LogEntry GetLastLogEntry()
        {
            LogEntry lastEntryRead = null;
            if (EventLog._usingDBType == TeltaNexDbTypes.Access)
            {
                lastEntryRead = AccessGetLastLogEntry();
            }
            else if (EventLog._usingDBType == TeltaNexDbTypes.SqlCompact)
            {
                lastEntryRead = SQLCompactGetLastLogEntry();
            }
            else if (EventLog._usingDBType == TeltaNexDbTypes.SqlExpress)
            {
                lastEntryRead = SQLServerGetLastLogEntry();
            }

            return lastEntryRead;
        }

        /// <summary>
        /// Summary description for AccessGetLastLogEntry
        /// </summary>
        /// <returns></returns>
        public static LogEntry AccessGetLastLogEntry()
        {
            ulong startView;
            LogEntry Entry = null;

            String _FileDBName = String.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName
            DBCredentials dbc = new DBCredentials(_dbReaderName, _dbReaderPwd, false, EventLog.FileBaseDBPath);
            String connectionString;

            connectionString = MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer);
            #endregion

            #region get data process
            try
            {
                DataSet EventLogDS = new DataSet();

                OleDbConnection conn = new OleDbConnection(connectionString);

                if (conn != null)
                {
                    conn.Open();

                    // create a select to get the most recent identity value
                    string CommandString = String.Format("SELECT MAX(Sequence) from {0}", EVENT_TABLE_NAME);

                    OleDbCommand oleCommand = new OleDbCommand(CommandString, conn);

                    // get the prior max id
                    OleDbCommand select = new OleDbCommand(CommandString, conn);

                    // execute the expected select
                    startView = GetUInt64Value(oleCommand.ExecuteScalar());


                    // For an empty table the MAX reads as 1 here, while the SQL Compact and SQL
                    // Server versions fall back to 0. Either way no row matches and null is
                    // returned.
                    select.CommandText = String.Format("SELECT * FROM {0} WHERE Sequence = {1}", EVENT_TABLE_NAME, startView.ToString());

                    // create an adapter to fill the datset in all cases
                    // user one table name for all the vents which are in the respective tables
                    OleDbDataAdapter lastEventAdapter = new OleDbDataAdapter(select);

                    lastEventAdapter.Fill(EventLogDS, EVENT_TABLE_NAME);

                    conn.Close();

                    if (EventLogDS.Tables.Contains(EVENT_TABLE_NAME) &&
                        (EventLogDS.Tables[EVENT_TABLE_NAME].Rows.Count == 1))
                    {
                        DataSet LogDS = EventTableSchemaConverter.EnumDataSet();
                        DataRow Row = LogDS.Tables["EventLog"].NewRow();

                        EventTableSchemaConverter.CopyRowContent(EventLogDS.Tables[EVENT_TABLE_NAME].Rows[0], Row);
                        // ushort.Parse throws for an Address that is non-numeric or outside 0 to
                        // 65535. The catch below then leaves Entry null.
                        Entry = new LogEntry(ushort.Parse(Row["Address"].ToString()),
                                             (logType)Row["Type"],
                                             (logCategory)Row["Category"],
                                             (logPriority)Row["Priority"],
                                             (DateTime)Row["DateTime"],
                                             Row["Name"].ToString(),
                                             Row["Details"].ToString());// enum.parse converted from string to enums
                    }
                }
            }

            catch (Exception exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            #endregion

            return Entry;

        }

        /// <summary>
        /// Summary description for SQLCompactGetLastLogEntry
        /// </summary>
        /// <returns></returns>
        public static LogEntry SQLCompactGetLastLogEntry()
        {
            ulong startView = 0;
            LogEntry Entry = null;

            String _FileDBName = String.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName
            DBCredentials dbc = new DBCredentials(_dbReaderName, _dbReaderPwd, false, EventLog.FileBaseDBPath);

            String connectionString;

            connectionString = MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer);
            #endregion

            #region get data process
            try
            {
                DataSet EventLogDS = new DataSet();

                SqlCeConnection conn = new SqlCeConnection(connectionString);

                if (conn != null)
                {
                    conn.Open();

                    // create a select to get the most recent identity value
                    string CommandString = String.Format("SELECT MAX(Sequence) from {0}", EVENT_TABLE_NAME);

                    SqlCeCommand ceCommand = new SqlCeCommand(CommandString, conn);
                    object result = ceCommand.ExecuteScalar();
                    if (result != null)
                    {
                        if (!(result is DBNull))
                        {
                            try
                            {
                                startView = Convert.ToUInt64(result);
                            }
                            catch (InvalidCastException)
                            {
                                startView = 0;
                            }
                        }
                    }

                    ceCommand.CommandText = String.Format("SELECT * FROM {0} WHERE Sequence = {1}", EVENT_TABLE_NAME, startView.ToString());

                    // create an adapter to fill the datset in all cases
                    // user one table name for all the vents which are in the respective tables
                    SqlCeDataAdapter lastEventAdapter = new SqlCeDataAdapter(ceCommand);

                    lastEventAdapter.Fill(EventLogDS, EVENT_TABLE_NAME);

                    conn.Close();

                    if (EventLogDS.Tables.Contains(EVENT_TABLE_NAME) &&
                        (EventLogDS.Tables[EVENT_TABLE_NAME].Rows.Count == 1))
                    {
                        DataSet LogDS = EventTableSchemaConverter.EnumDataSet();
                        DataRow Row = LogDS.Tables["EventLog"].NewRow();

                        EventTableSchemaConverter.CopyRowContent(EventLogDS.Tables[EVENT_TABLE_NAME].Rows[0], Row);
                        Entry = new LogEntry(ushort.Parse(Row["Address"].ToString()),
                                             (logType)Row["Type"],
                                             (logCategory)Row["Category"],
                                             (logPriority)Row["Priority"],
                                             (DateTime)Row["DateTime"],
                                             Row["Name"].ToString(),
                                             Row["Details"].ToString());// enum.parse converted from string to enums
                    }
                }
            }

            catch (Exception exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            #endregion

            return Entry;

        }

        /// <summary>
        /// Summary description for SQLServerGetLastLogEntry
        /// </summary>
        /// <returns></returns>
        public static LogEntry SQLServerGetLastLogEntry()
        {
            ulong startView = 0;
            LogEntry Entry = null;

            String _FileDBName = String.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName
            DBCredentials dbc = new DBCredentials(EventLog.FileBaseDBPath, _dbReaderName, _dbReaderPwd, false);
            String connectionString;

            connectionString = MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer);

            #endregion

            #region sqlserver code version

            try
            {
                DataSet EventLogDS = new DataSet();
                SqlConnection conn = new SqlConnection(connectionString);

                if (conn != null)
                {
                    conn.Open();

                    // create a select to get the most recent identity value
                    string CommandString = String.Format("SELECT MAX(Sequence) from {0}", EVENT_TABLE_NAME);

                    SqlCommand command = new SqlCommand(CommandString, conn);
                    object result = command.ExecuteScalar();
                    if (result != null)
                    {
                        if (!(result is DBNull))
                        {
                            try
                            {
                                startView = Convert.ToUInt64(result);
                            }
                            catch (InvalidCastException)
                            {
                                startView = 0;
                            }
                        }
                    }

                    command.CommandText = String.Format("SELECT * FROM {0} WHERE Sequence = {1}", EVENT_TABLE_NAME, startView.ToString());

                    // create a adapter to fill the datset in all cases
                    // user one table name for all the vents which are in the respective tables
                    System.Data.SqlClient.SqlDataAdapter lastEventAdapter = new SqlDataAdapter(command);

                    lastEventAdapter.Fill(EventLogDS, EVENT_TABLE_NAME);

                    conn.Close();

                    if (EventLogDS.Tables.Contains(EVENT_TABLE_NAME) &&
                        (EventLogDS.Tables[EVENT_TABLE_NAME].Rows.Count == 1))
                    {
                        DataSet LogDS = EventTableSchemaConverter.EnumDataSet();
                        DataRow Row = LogDS.Tables["EventLog"].NewRow();

                        EventTableSchemaConverter.CopyRowContent(EventLogDS.Tables[EVENT_TABLE_NAME].Rows[0], Row);
                        Entry = new LogEntry(ushort.Parse(Row["Address"].ToString()),
                                             (logType)Row["Type"],
                                             (logCategory)Row["Category"],
                                             (logPriority)Row["Priority"],
                                             (DateTime)Row["DateTime"],
                                             Row["Name"].ToString(),
                                             Row["Details"].ToString());// enum.parse converted from string to enums
                    }
                }
            }

            catch (Exception exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            #endregion

            return Entry;

        }

        /// <summary>
        /// Same lookup as GetLastLogEntry, returning the converted row instead of a LogEntry. The
        /// row comes from a fresh table but is never added to it, so its RowState is Detached.
        /// </summary>
        public static DataRow GetLastLogEntryRow()
        {
            DataRow lastEntryRead = null;
            if (EventLog._usingDBType == TeltaNexDbTypes.Access)
            {
                lastEntryRead = AccessGetLastLogEntryRow();
            }
            else if (EventLog._usingDBType == TeltaNexDbTypes.SqlCompact)
            {
                lastEntryRead = SQLCompactGetLastLogEntryRow();
            }
            else if (EventLog._usingDBType == TeltaNexDbTypes.SqlExpress)
            {
                lastEntryRead = SQLServerGetLastLogEntryRow();
            }

            return lastEntryRead;
        }

        /// <summary>
        /// Summary description for AccessGetLastLogEntryRow
        /// </summary>
        /// <returns></returns>
        public static DataRow AccessGetLastLogEntryRow()
        {
            ulong startView;
            String _FileDBName = String.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName
            DBCredentials dbc = new DBCredentials(_dbReaderName, _dbReaderPwd, false, EventLog.FileBaseDBPath);
            String connectionString;

            connectionString = MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer);
            #endregion

            #region get data process
            try
            {
                DataSet EventLogDS = new DataSet();

                OleDbConnection conn = new OleDbConnection(connectionString);

                if (conn != null)
                {
                    conn.Open();

                    // create a select to get the most recent identity value
                    string CommandString = String.Format("SELECT MAX(Sequence) from {0}", EVENT_TABLE_NAME);

                    OleDbCommand oleCommand = new OleDbCommand(CommandString, conn);

                    // get the prior max id
                    // execute the expected select
                    startView = GetUInt64Value(oleCommand.ExecuteScalar());

                    oleCommand.CommandText = String.Format("SELECT * FROM {0} WHERE Sequence = {1}", EVENT_TABLE_NAME, startView.ToString());

                    // create an adapter to fill the datset in all cases
                    // user one table name for all the vents which are in the respective tables
                    OleDbDataAdapter lastEventAdapter = new OleDbDataAdapter(oleCommand);

                    lastEventAdapter.Fill(EventLogDS, EVENT_TABLE_NAME);

                    conn.Close();

                    if (EventLogDS.Tables.Contains(EVENT_TABLE_NAME) &&
                        (EventLogDS.Tables[EVENT_TABLE_NAME].Rows.Count == 1))
                    {
                        DataSet LogDS = EventTableSchemaConverter.EnumDataSet();
                        DataRow Row = LogDS.Tables["EventLog"].NewRow();

                        EventTableSchemaConverter.CopyRowContent(EventLogDS.Tables[EVENT_TABLE_NAME].Rows[0], Row);

                        return Row;
                    }
                }
            }

            catch (Exception exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            #endregion

            return null;

        }

        /// <summary>
        /// Summary description for SQLCompactGetLastLogEntryRow
        /// </summary>
        /// <returns></returns>
        public static DataRow SQLCompactGetLastLogEntryRow()
        {
            ulong startView = 0;

            String _FileDBName = String.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName
            DBCredentials dbc = new DBCredentials(_dbReaderName, _dbReaderPwd, false, EventLog.FileBaseDBPath);

            String connectionString;

            connectionString = MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer);
            #endregion

            #region get data process
            try
            {
                DataSet EventLogDS = new DataSet();

                SqlCeConnection conn = new SqlCeConnection(connectionString);

                if (conn != null)
                {
                    conn.Open();

                    // create a select to get the most recent identity value
                    string CommandString = String.Format("SELECT MAX(Sequence) from {0}", EVENT_TABLE_NAME);

                    SqlCeCommand ceCommand = new SqlCeCommand(CommandString, conn);
                    startView = GetUInt64Value(ceCommand.ExecuteScalar());

                    ceCommand.CommandText = String.Format("SELECT * FROM {0} WHERE Sequence = {1}", EVENT_TABLE_NAME, startView.ToString());

                    // create an adapter to fill the datset in all cases
                    // user one table name for all the vents which are in the respective tables
                    SqlCeDataAdapter lastEventAdapter = new SqlCeDataAdapter(ceCommand);

                    lastEventAdapter.Fill(EventLogDS, EVENT_TABLE_NAME);

                    conn.Close();

                    if (EventLogDS.Tables.Contains(EVENT_TABLE_NAME) &&
                        (EventLogDS.Tables[EVENT_TABLE_NAME].Rows.Count == 1))
                    {
                        DataSet LogDS = EventTableSchemaConverter.EnumDataSet();
                        DataRow Row = LogDS.Tables["EventLog"].NewRow();

                        EventTableSchemaConverter.CopyRowContent(EventLogDS.Tables[EVENT_TABLE_NAME].Rows[0], Row);

                        return Row;
                    }
                }
            }

            catch (Exception exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            #endregion

            return null;

        }

        /// <summary>
        /// Summary description for SQLServerGetLastLogEntryRow
        /// </summary>
        /// <returns></returns>
        public static DataRow SQLServerGetLastLogEntryRow()
        {
            ulong startView = 0;

            String _FileDBName = String.Empty;

            #region variables used for strategy
            // 1. connect may be by port number
            // 2. connect may be by ip address
            // 3. Connect string method may also be used for this provider

            // note this is for sqlserver database
            // this is a server based DB connected by a _FileDBName
            DBCredentials dbc = new DBCredentials(_dbReaderName, _dbReaderPwd, false, EventLog.FileBaseDBPath);
            String connectionString;

            connectionString = MSSQLdbEnumerator.ConnectStringFromCredentials(dbc, _defaultServer);

            #endregion

            #region sqlserver code version

            try
            {
                DataSet EventLogDS = new DataSet();
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // create a select to get the most recent identity value
                    string CommandString = String.Format("SELECT MAX(Sequence) from {0}", EVENT_TABLE_NAME);

                    SqlCommand command = new SqlCommand(CommandString, conn);

                    startView = GetUInt64Value(command.ExecuteScalar());

                    command.CommandText = String.Format("SELECT * FROM {0} WHERE Sequence = {1}", EVENT_TABLE_NAME, startView.ToString());

                    // create a adapter to fill the datset in all cases
                    // user one table name for all the vents which are in the respective tables
                    System.Data.SqlClient.SqlDataAdapter lastEventAdapter = new SqlDataAdapter(command);

                    lastEventAdapter.Fill(EventLogDS, EVENT_TABLE_NAME);

                    conn.Close();

                    if (EventLogDS.Tables.Contains(EVENT_TABLE_NAME) &&
                        (EventLogDS.Tables[EVENT_TABLE_NAME].Rows.Count == 1))
                    {
                        DataSet LogDS = EventTableSchemaConverter.EnumDataSet();
                        DataRow Row = LogDS.Tables["EventLog"].NewRow();

                        EventTableSchemaConverter.CopyRowContent(EventLogDS.Tables[EVENT_TABLE_NAME].Rows[0], Row);

                        return Row;
                    }
                }
            }

            catch (Exception exp)
            {
                Logger.append(RenriRa.dumpException(exp), Logger.ERROR);
            }
            #endregion

            return null;

        }
        #endregion

        /// <summary>
        /// Event notification waiting to be delivered once the handlers are attached
        /// </summary>
        public class LogEventItem
        {
            public logPriority Priority;
            public logType EType;
            public logCategory Category;
            public ulong RecordID;

            /// <summary>
            /// Holds the arguments of one NotifyUserOfError call until all three priority events
            /// have subscribers.
            /// </summary>
            public LogEventItem(logPriority priority, logType type, logCategory category, ulong recID)
            {
                Priority = priority;
                EType = type;
                Category = category;
                RecordID = recID;
            }
        }
    }
}
