/*
 * Drains log entries from a queue shared with other code and writes them in batches to the event
 * database: Access through OleDb, SQL Server Compact, or SQL Server, chosen by
 * EventLog._usingDBType. RenriRaEntryWriterThreadProc is a worker loop that calls
 * InsertRowsFromQue once a second. Each call takes a batch from the queue under a lock, writes it,
 * and publishes the last identity through the static LastIdentityResult and DidInsertRows fields.
 * When a returned identity reaches ROLLOVER_ROWCOUNT, the next batch first rolls SQL Compact over
 * to a fresh instance and records an archive marker. Stop gives the queue a short time to drain,
 * then ends the loop and discards what is left.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.CodeDom;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using Microsoft.VisualBasic;
using TELTANEX.VALRIBEX.SQLSrvrInstall;
using TELTANEX.VALRIBEX;
using TELTANEX.VALRIBEX.Utils;


using System.Data.OleDb;
using System.Data.SqlServerCe;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// Relies on flags not declared in this class, such as _disabled, _causeOfDisable, _addressSet
    /// and _instanceSet. Setting _disabled ends the worker loop.
    /// </summary>
    public class EventLogWriter : EventLog
    {
        /// <summary>
        /// Set to 1 with Interlocked.Exchange after a batch returns a positive identity and after
        /// every archive marker attempt; nothing in this class sets it back to 0.
        /// </summary>
        internal static int DidInsertRows = 0;
        /// <summary>
        /// Written after every non-empty batch, including 0 when the write failed, and reset to 0
        /// by RolloverDBFiles.
        /// </summary>
        internal static long LastIdentityResult = 0; //identity value of the last inserted Event
        /// <summary>
        /// Holds the MAX(Sequence) stored by the latest successful archive marker insert.
        /// </summary>
        internal static long LastArchiveMarker = 0; //sequence value of the last inserted Event

        /// <summary>
        /// Limits each batch taken from the queue and is also the identity threshold: once a batch
        /// returns an identity of 10000 or more, the next batch starts with RolloverDBFiles.
        /// </summary>
        private const int ROLLOVER_ROWCOUNT = 10000; //# rows in a SQL Compact DB
        /// <summary>
        /// Passed to PurgeCompactDatabase as the number of files to keep, and also used by Stop as
        /// its 100 ms sleep interval.
        /// </summary>
        private const int ROLLOVER_FILECOUNT = 100; //# SQL Compact DB files to keep.
        /// <summary>
        /// Static, so it is shared by every writer instance; InsertRowsFromQue sets it after a
        /// write and clears it at the next non-empty batch.
        /// </summary>
        private static bool _isRolloverDue = false;

        /// <summary>
        /// Dequeue and Clear here run under a lock on this queue object, so code that adds entries
        /// needs to take the same lock, because Queue&lt;T&gt; is not thread-safe.
        /// </summary>
        private Queue<LogEntry> _RenriRaEntryQueue;
        /// <summary>
        /// Cleared by Stop or by an exception in the worker loop; the loop checks it once per pass.
        /// </summary>
        private bool _Running;
        /// <summary>
        /// Batch buffer reused on every pass; it is cleared after each write even when the write
        /// failed, so entries from a failed batch are dropped.
        /// </summary>
        private List<LogEntry> _deQueuedLogEntries;
 
        /// <summary>
        /// Raised on the worker thread only after a batch returns a positive identity.
        /// </summary>
        public static event LogChangedDelegate LogChanged;
        /// <summary>
        /// Raised after every CreateArchiveMarker call with the rollover flag passed to it, whether
        /// or not the marker was stored.
        /// </summary>
        public static event ArchivedLogFile archivedLogFile;

        /// <summary>
        /// Placeholders: {0} table, {1} timestamp text, {2} to {5} address, type, category and
        /// priority, {6} name, {7} details.
        /// </summary>
        protected string _insertEvent =
            @"INSERT INTO {0} ([DateTime], Address, Type, Category, Priority, Name, Details) Values('{1}',{2},{3},{4},{5},'{6}', '{7}')";
        private const string _insertEventNamedParams =
            @"INSERT INTO {0} ([DateTime], Address, Type, Category, Priority, Name, Details) Values('{1}',{2},{3},{4},{5},@Name, @Details)";
        /// <summary>
        /// OleDb variant: OleDb binds ? placeholders by position, so Name must be added before
        /// Details.
        /// </summary>
        private const string _insertEventPositionalParams =
            @"INSERT INTO {0} ([DateTime], Address, Type, Category, Priority, Name, Details) Values('{1}',{2},{3},{4},{5},?, ?)";
        /// <summary>
        /// Header of the multi-row insert built by CreateLargeInsertQuery; each row is appended
        /// after it as a SELECT ... UNION ALL built from _selectUnionAll.
        /// </summary>
        protected string _insertEventUNIONALL = "INSERT INTO {0} ([DateTime], Address, Type, Category, Priority, Name, Details)\r\f";
        protected string _selectUnionAll = "SELECT {0}, {1}, {2}, {3}, '{4}', '{5}' UNION ALL";

        /// <summary>
        /// Keeps the caller's queue reference, so entries enqueued elsewhere are seen here; no work
        /// is done until RenriRaEntryWriterThreadProc runs.
        /// </summary>
        public EventLogWriter(Queue<LogEntry> sharedQueue)
        {
            _RenriRaEntryQueue = sharedQueue;
            _Running = true;
            _deQueuedLogEntries = new List<LogEntry>();
        }
        /// <summary>
        /// Reports _instanceSet, which is not assigned in this class.
        /// </summary>
        internal bool Initialized()
        {
            return _instanceSet;
        }
        /// <summary>
        /// Runs until Stop clears _Running or a failed write sets _disabled; each pass writes at
        /// most one batch and then sleeps a second, so a new entry can wait about a second before
        /// it is written.
        /// </summary>
        public void RenriRaEntryWriterThreadProc()
        {
            // The pushed culture governs how this thread formats numbers and dates into the SQL
            // text, including the ':' time separator; the finally block pops it on every exit
            // path.
            TeltaNexCulture.PushSerializationVenueCulture();
            try
            {
                while (_Running && !_disabled)
                {
                    InsertRowsFromQue();
                    Thread.Sleep(1000);
                }
            } catch (Exception e)
            {
                // Any exception that escapes a pass stops the writer for good: both flags are set
                // so the loop cannot continue, and the cause is kept in _causeOfDisable.
                _Running = false;
                _disabled = true;
                _causeOfDisable = string.Format("Event Log writer had exception: {0}", RenriRa.dumpException(e));
                // The modal MessageBox blocks this worker thread until the user closes it, and the
                // error is logged only after that.
                System.Windows.Forms.MessageBox.Show(_causeOfDisable, "Event log writer error", System.Windows.Forms.MessageBoxButtons.OK);
                Logger.append(_causeOfDisable, Logger.ERROR);
            } finally
            {
                TeltaNexCulture.PopVenueCulture();
            }
                
        }
        /// <summary>
        /// Waits for the queue to empty, then stops the loop and discards the remaining entries; a
        /// batch the worker has already dequeued still finishes writing.
        /// </summary>
        public void Stop()
        {
            int timeout = 5;
            // timeout-- > 0 compares before it decrements, so the values 5, 4, 3, 2 and 1 pass: at
            // most five 100 ms sleeps, about half a second in all.
            while (_RenriRaEntryQueue.Count > 0 && timeout-- > 0)
                System.Threading.Thread.Sleep(ROLLOVER_FILECOUNT); //wait a half-second
            _Running = false;
            lock (_RenriRaEntryQueue)
            {
                _RenriRaEntryQueue.Clear();
            }
        }
        private void DeleteDatabase()
        {
        }
        private bool CreateEventLogDatabase(string databaseNameToCreate)
        {
            return true;
        }
        /// <summary>
        /// Stores the highest Sequence in the event table as the archive table's marker and then
        /// notifies archivedLogFile listeners.
        /// </summary>
        public void CreateArchiveMarker(bool rollover)
        {
            // The credentials carry only the database file path; the connect string is built from
            // them and EventLog._defaultServer.
            DBCredentials cred = new DBCredentials(string.Empty, string.Empty, false, EventLog.FileBaseDBPath);
            string databaseName = string.Empty;
            ulong lastArchiveMarker;
            string connectString;
            connectString = MSSQLdbEnumerator.ConnectStringFromCredentials(cred, EventLog._defaultServer);
            try
            {
                using (SqlCeConnection Conn = new SqlCeConnection(connectString))
                {
                    SqlCeCommand comm = new SqlCeCommand();
                    Conn.Open();
                    comm.Connection = Conn;
                    comm.CommandText = string.Format("SELECT MAX(Sequence) FROM {0}", EVENT_TABLE_NAME);
                    lastArchiveMarker = EventLogReader.GetUInt64Value(comm.ExecuteScalar());
                    // When both the delete and the insert succeed, the new marker is the only row;
                    // a failed delete is only logged and the insert still runs.
                    comm.CommandText = string.Format("DELETE FROM {0}", ARCHIVE_TABLE_NAME);
                    try
                    {
                        comm.ExecuteNonQuery();
                    }
                    catch (SqlCeException e)
                    {
                        Logger.append(string.Format("Failed to truncate archive marker{0}", e.ToString()), Logger.ERROR);
                    }
                    try
                    {
                        comm.CommandText = string.Format("INSERT INTO {0} (Marker) VALUES ({1})", ARCHIVE_TABLE_NAME, lastArchiveMarker);
                        comm.ExecuteNonQuery();
                        // The static is updated only after the insert succeeds;
                        // Interlocked.Exchange makes the 64-bit write atomic for readers on other
                        // threads.
                        Interlocked.Exchange(ref LastArchiveMarker, (long)lastArchiveMarker);
                    }
                    catch (SqlCeException e)
                    {
                        Logger.append(string.Format("{0}", e.ToString()), Logger.ERROR);
                    }
                    Conn.Close();
                }
            } catch (SqlCeException e)
            {
                Logger.append(string.Format("{0}", e.ToString()), Logger.ERROR);
            } catch (InvalidOperationException e)
            {
                Logger.append(string.Format("{0}", e.ToString()), Logger.ERROR);
            } catch (Exception e)
            {
                // Unexpected exceptions disable the whole writer, whereas SQL CE and
                // invalid-operation errors are only logged.
                _causeOfDisable = RenriRa.dumpException(e);
                Logger.append(string.Format("{0}", _causeOfDisable), Logger.ERROR);
                _disabled = true;
            }
            // Runs whether or not the marker was stored, so listeners are told of every archive
            // attempt.
            Interlocked.Exchange(ref DidInsertRows, 1);
            if (archivedLogFile != null)
                archivedLogFile(rollover);
        }
        private ulong WriteToAccessDatabase(List<LogEntry> logEntries)
        {
            ulong rval = 0;
            DBCredentials cred = new DBCredentials(string.Empty, string.Empty, false, EventLog.FileBaseDBPath);
            string databaseName = string.Empty;
            string queryString = string.Empty;
            string escapedString = string.Empty;
            string connectString;
            connectString = MSSQLdbEnumerator.ConnectStringFromCredentials(cred, EventLog._defaultServer);
            try
            {
                using (OleDbConnection Conn = new OleDbConnection(connectString))
                {
                    OleDbCommand comm = new OleDbCommand();
                    Conn.Open();
                    comm.Connection = Conn;
                    foreach (LogEntry logEntry in logEntries)
                    {
                        escapedString = logEntry.EventName;
                        // Cuts the name to 50 characters: a 60-character name keeps its first 50.
                        // Math.Min keeps Substring in range for shorter names.
                        escapedString = escapedString.Substring(0,Math.Min(50,escapedString.Length));
                        int type = (int)logEntry.Type;
                        int priority = (int)logEntry.Priority;
                        int category = (int)logEntry.Category;
                        // An entry with Node 0 is stored under EventLog._systemArchAddress.
                        long address = logEntry.Node == 0 ? EventLog._systemArchAddress : logEntry.Node;
                        queryString = string.Format(_insertEventPositionalParams, 
                            FILEDB_EVENT_TABLENAME, 
                            logEntry.DateTime.ToString("yyyy-MM-dd HH:mm:ss.ff"),
                            address.ToString(), 
                            type.ToString(), 
                            category.ToString(), 
                            priority.ToString());
                        comm.CommandText = queryString;
                        // The same command object is reused for every row, so the previous row's
                        // parameters are removed first.
                        comm.Parameters.Clear();
                        comm.Parameters.AddWithValue("?", escapedString);
                        comm.Parameters.AddWithValue("?", logEntry.EventDetail);
                        comm.ExecuteNonQuery();
                    }
                    comm.Parameters.Clear();
                    // In Access, @@IDENTITY is scoped to the connection, so it has to run on the
                    // same open connection as the inserts.
                    comm.CommandText = "SELECT @@IDENTITY";
                    {
                        // The unboxing cast expects an Int32 scalar; any other type throws, and
                        // the general catch below then disables the writer.
                        int val = (int)comm.ExecuteScalar();
                        rval = (ulong)val;
                        Conn.Close();
                    }
                }
             } catch (OleDbException e)
             {
                 Logger.append(RenriRa.dumpException(e), Logger.ERROR);
             } catch (Exception e)
             {
                 Logger.append(RenriRa.dumpException(e), Logger.ERROR);
                 // Failures other than OleDbException set _disabled, which ends the worker loop
                 // after this pass.
                 _disabled = true;
             }

            return rval;
        }
        /// <summary>
        /// Dispatches on EventLog._usingDBType: Access and SQL Compact have their own writers, and
        /// any other type goes to SQL Server with the writer login credentials.
        /// </summary>
        private ulong InsertRenriRaRegularEntry(List<LogEntry> logEntries)
        {
            ulong rval = 0;
            LogEntry logEntry;

            if (EventLog._usingDBType == TeltaNexDbTypes.Access)
                return WriteToAccessDatabase(logEntries);
            if (EventLog._usingDBType == TeltaNexDbTypes.SqlCompact)
                return WriteToSqlCompact(logEntries);
            // Unlike the file-based paths, these credentials carry the writer name and password.
            DBCredentials cred = new DBCredentials(EventLog.FileBaseDBPath, EventLog._dbWriterName, EventLog._dbWriterPwd, false);
            string databaseName = string.Empty;
            string queryString = string.Empty;
            string escapedString = string.Empty;
            string connectString;
            connectString = MSSQLdbEnumerator.ConnectStringFromCredentials(cred, EventLog._defaultServer);
            try
            {
                using (SqlConnection Conn = new SqlConnection(connectString))
                {
                    SqlCommand comm = new SqlCommand();
                    Conn.Open();
                    comm.Connection = Conn;
                    foreach (LogEntry l in logEntries)
                    {
                        logEntry = (LogEntry)l;
                        escapedString = logEntry.EventName;
                        int type = (int)logEntry.Type;
                        int priority = (int)logEntry.Priority;
                        int category = (int)logEntry.Category;
                        long address = logEntry.Node == 0 ? EventLog._systemArchAddress : logEntry.Node;
                        queryString = string.Format(_insertEventNamedParams, 
                            EventLog.EVENT_TABLE_NAME, 
                            logEntry.DateTime.ToString("yyyy-MM-dd HH:mm:ss.ff"),
                            address.ToString(), 
                            type.ToString(), 
                            category.ToString(), 
                            priority.ToString());
                        comm.CommandText = queryString;
                        comm.Parameters.Clear();
                        comm.Parameters.AddWithValue("@Name", escapedString);
                        comm.Parameters.AddWithValue("@Details", logEntry.EventDetail);
                        comm.ExecuteNonQuery();
                    }
                    comm.Parameters.Clear();
                    // IDENT_CURRENT returns the last identity generated for the table in any
                    // session, not only by this connection's inserts.
                    comm.CommandText = string.Format("SELECT IDENT_CURRENT('{0}')", EventLog.EVENT_TABLE_NAME);
                    rval = EventLogReader.GetUInt64Value(comm.ExecuteScalar());
                    Conn.Close();
                }
            }
            catch (SqlException e)
            {
                Logger.append(string.Format("{0}", e.Message), Logger.ERROR);
            }
            catch (InvalidOperationException e)
            {
                Logger.append(string.Format("{0}", e.Message), Logger.ERROR);
            }
            catch (Exception e)
            {
                _causeOfDisable = RenriRa.dumpException(e);
                Logger.append(string.Format("{0}", _causeOfDisable), Logger.ERROR);
                _disabled = true;
            }
            return rval;

        }

        private ulong WriteToSqlCompact(List<LogEntry> logEntries)
        {
            ulong rval = 0;
            DBCredentials cred = new DBCredentials(string.Empty, string.Empty, false, EventLog.FileBaseDBPath);
            string databaseName = string.Empty;
            string queryString = string.Empty;
            string escapedString = string.Empty;
            string connectString=MSSQLdbEnumerator.ConnectStringFromCredentials(cred, EventLog._defaultServer);
            try
            {
                using (SqlCeConnection Conn = new SqlCeConnection(connectString))
                {
                    SqlCeCommand comm = new SqlCeCommand();
                    Conn.Open();
                    comm.Connection = Conn;
                    foreach (LogEntry logEntry in logEntries)
                    {
                        int type = (int)logEntry.Type;
                        int priority = (int)logEntry.Priority;
                        int category = (int)logEntry.Category;
                        long address = logEntry.Node == 0 ? EventLog._systemArchAddress : logEntry.Node;
                        string anEventDetail = logEntry.EventDetail;
                        // Details are cut to 4000 characters: a 5000-character detail keeps its
                        // first 4000. Names are passed in full on this path.
                        anEventDetail = anEventDetail.Substring(0,Math.Min(4000,anEventDetail.Length));
                        queryString = string.Format(_insertEventNamedParams, 
                            EventLog.EVENT_TABLE_NAME, 
                            logEntry.DateTime.ToString("yyyy-MM-dd HH:mm:ss.ff"),
                            address.ToString(), 
                            type.ToString(), 
                            category.ToString(), 
                            priority.ToString());
                        comm.CommandText = queryString;
                        comm.Parameters.Clear();
                        comm.Parameters.AddWithValue("@Name", logEntry.EventName);
                        comm.Parameters.AddWithValue("@Details", anEventDetail);
                        try
                        {
                            comm.ExecuteNonQuery();
                        }
                        catch (SqlCeException e)
                        {
                            Logger.append(string.Format("{0}", e.ToString()), Logger.ERROR);
                        }
                    }
                    comm.Parameters.Clear();
                    comm.CommandText = string.Format("SELECT @@IDENTITY");
                    rval = EventLogReader.GetUInt64Value(comm.ExecuteScalar());
                    Conn.Close();
                }
            }
            catch (SqlCeException e)
            {
                Logger.append(string.Format("{0}", e.ToString()), Logger.ERROR);
            }
            catch (InvalidOperationException e)
            {
                Logger.append(string.Format("{0}", e.ToString()), Logger.ERROR);
            }
            catch (Exception e)
            {
                _causeOfDisable = RenriRa.dumpException(e);
                Logger.append(string.Format("{0}", _causeOfDisable), Logger.ERROR);
                _disabled = true;
            }
            return rval;
        }
        /// <summary>
        /// Builds one INSERT ... SELECT ... UNION ALL statement with literal values, doubling
        /// single quotes to escape them and cutting names to 50 characters.
        /// </summary>
        private string CreateLargeInsertQuery(List<LogEntry> logEntries)
        {
            string escapedString;
            StringBuilder queryString = new StringBuilder();
            queryString.AppendFormat(_insertEventUNIONALL, EVENT_TABLE_NAME);
            foreach (LogEntry logEntry in logEntries)
            {
                escapedString = logEntry.EventName.Replace("'", "''");
                escapedString = escapedString.Substring(0,Math.Min(50,escapedString.Length));
                queryString.AppendFormat(_selectUnionAll, 
                    logEntry.DateTime.ToString("yyyy-MM-dd HH:mm:ss.ff"), 
                    logEntry.Node.ToString(), 
                    logEntry.Type.ToString(), 
                    logEntry.Category.ToString(),
                    logEntry.Priority.ToString(), 
                    escapedString,
                    logEntry.EventDetail.Replace("'", "''")
                    );
            }
            return queryString.ToString();
        }
        private void InsertRowsFromQue()
        {
            // Nothing is dequeued until _addressSet is true, so entries pile up in the queue
            // before then.
            if (!_addressSet)
                return;
            // Limits the batch to 10000 non-null entries; null entries are dequeued and dropped
            // without being counted.
            ulong count = ROLLOVER_ROWCOUNT;
            ulong insertIdentityResult = 0;
            LogEntry logEntry;
            // The lock is held only while entries are moved into _deQueuedLogEntries, so code
            // adding to the queue is not blocked during the database write.
            lock (_RenriRaEntryQueue)
            {
                while (count > 0 && _RenriRaEntryQueue.Count>0)
                {
                    if ( (logEntry=_RenriRaEntryQueue.Dequeue())!=null)
                    {
                        _deQueuedLogEntries.Add(logEntry);
                        count--;
                    }
                    
                }
            }
            if (_deQueuedLogEntries.Count > 0)
            {
                // A rollover flagged by the previous batch runs before this write, so the new
                // batch lands in the fresh database.
                if (_isRolloverDue)
                {
                    RolloverDBFiles();
                    _isRolloverDue = false;
                }
                insertIdentityResult = InsertRenriRaRegularEntry(_deQueuedLogEntries);
                _deQueuedLogEntries.Clear();
                Interlocked.Exchange(ref LastIdentityResult, (long)insertIdentityResult);
                // Example: a batch ending at identity 10012 sets the flag, and the next non-empty
                // batch rolls over first.
                if (insertIdentityResult >= ROLLOVER_ROWCOUNT)
                    _isRolloverDue = true;
            }

            // A failed write returns 0, so no change is announced.
            if (insertIdentityResult > 0)
            {
                Interlocked.Exchange(ref DidInsertRows, 1);
                if (LogChanged != null)
                    LogChanged();
            }

        }

        /// <summary>
        /// Acts only for SQL Compact, and only when SetDBInstance(true) succeeds. It then resets
        /// LastIdentityResult, writes an archive marker with rollover true, and purges old database
        /// files under the common application data folder, keeping ROLLOVER_FILECOUNT.
        /// </summary>
        private void RolloverDBFiles()
        {
            if (EventLog._usingDBType != TeltaNexDbTypes.SqlCompact)
                return;
            if (!this.SetDBInstance(true))
                return;

            Interlocked.Exchange(ref LastIdentityResult, 0);
            this.CreateArchiveMarker(true);
            PurgeCompactDatabase(ROLLOVER_FILECOUNT, Application.CommonAppDataPath);
        }
        
    }
}
