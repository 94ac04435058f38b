using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Data;


using System.Xml;
using System.Xml.Serialization;

using TELTANEX.VALRIBEX.TeltaNexApp;
using System.Reflection;
using System.Net.NetworkInformation;

using System.Net.Mail;
using TELTANEX.VALRIBEX.SQLSrvrInstall;


namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// Logger class. Usage:
    ///
    ///// Start the logger by calling the Start method:
    ///RenriRa.Start(name, swVersion, feedback);//Might be first method call of the main form..
    /// </summary>
	public sealed class RenriRa
	{
		/// <summary>
        /// Is raised by a call to StopDBReaders()
        /// </summary>
		public static event StopDBReaders stopDbReaders;

        /// <summary>
        /// Is raised by a call to StartDBReaders()
        /// </summary>
		public static event StartDBReaders startDbReaders;
		
		static private string Name;	
		static private string SwVersion;

		static private bool Logging = false;
		static public ushort MaxMessageLength = 65535;

		static public bool MsgBoxOut=false;


		static private Queue<LogEntry> LogQueue = null;

		static private EventLogWriter dbWriter;
		private static Thread writerThread = null;

		static private bool _catastrophicOccured = false;
		static private IApplicationFeedback _feedbackInterface = null;


		public delegate void LogPrefsChanged();
		static private LogPrefsChanged LogPrefsChangedCallback;

		static public event LogPrefsChanged LogPreferenecesChanged
		{
			add
			{
				LogPrefsChangedCallback = (LogPrefsChanged)Delegate.Combine(LogPrefsChangedCallback, value);
			}
			remove
			{
				LogPrefsChangedCallback = (LogPrefsChanged)Delegate.Remove(LogPrefsChangedCallback, value);
			}
		}

        static private ILogPrefs _Prefs = new LogPrefs();

		static private Thread M = null;
		static private Queue MailQue = Queue.Synchronized(new Queue());


		/// <summary>
		/// Called by UI when it wants to change the log preferences.  Calls LogPreferenceChanged, to 
		/// effect the change.
		/// </summary>
		static public ILogPrefs Preferences
		{
			get { return _Prefs; }

			set
			{

				_Prefs = value;

				if (dbWriter != null)
				{
					dbWriter.Preferences = _Prefs;
				}

				if (null != LogPrefsChangedCallback)
				{
					LogPrefsChangedCallback.Invoke();
				}
			}
		} 

		
		/// <summary>
		/// Intializes log file and spawns logger thread (starts logging)
		/// ANY CALL THAT USES RenriRa WILL CALL THIS AND INIT THE SYSTEM IF NEEDED
		/// 
		/// Can not make this method private it is called from HprResourceSet
		/// </summary>
		static public bool Initialize()
		{
            LogQueue = new Queue<LogEntry>();


            string path = Path.Combine(System.Windows.Forms.Application.CommonAppDataPath, "Preferences.xml");

			try
			{
                if (File.Exists(path))
                {
                    //
                    // load from the file system.
                    using (XmlReader xReader = XmlReader.Create(path))
                    {
                        if (xReader.ReadToFollowing("LogPrefs"))
                        {
                            // Creates a new XmlReader that iterates over the current node and its 
                            // descendants. 
                            using (XmlReader subReader = xReader.ReadSubtree())
                            {

                                // now it should be safe to deserialize
                                XmlSerializer prefsserializer = new XmlSerializer(typeof(LogPrefs));
                                _Prefs = (LogPrefs)prefsserializer.Deserialize(xReader);
                            }
                        }
                    }
                }
			}
			catch (Exception ex)
			{
                string str = String.Format("Caught exception: {0}", RenriRa.dumpException(ex));
                Logger.append(str, Logger.ALL);
                Logger.append("No preferences file, using defaults", Logger.ALL);
			}

			// dbWriter is allocated her and we take a chance that the dataBase has been created
			// this is the major drawback to this method of database use they system is only determined
			// current at th time the event log is initialized and used.  THis is not a big issue but
			// does mean that the product can not be started without creating a database first and a
			// restart.  If the program is run and the event log is started before the DB exists the 
			// user has to shut down the program, install the DB and start the program back up

			// we save the event log and the info it contains until the dataBase is available somewhere down the line in test
			dbWriter = new EventLogWriter(LogQueue);

			if (dbWriter.Initialized() == false)
			{
				return false;
			}

			dbWriter.Preferences = _Prefs;

			writerThread = new Thread(new ThreadStart(dbWriter.RenriRaEntryWriterThreadProc));
			writerThread.Name = "EventLogWriter";

			return true;
		}

        /// <summary>
        /// Debug tool to make program development easier
        /// </summary>
        /// <param name="ex"></param>
        static public string dumpException(Exception ex)
        {
            if (ex == null) return String.Empty;

            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("Exception : {0}\r\n\r\n{1}",
                ex.GetType().ToString(), ex.ToString());

            return sb.ToString();
        }

		/// <summary>
		/// A problem has occured.
		/// This method is public so that it can be called from HRR.
		/// </summary>
		/// <param name="ex"></param>
		static public void Catastrophic(Exception ex)
		{
			try
			{
				_catastrophicOccured = true;

				StopDBReaders();

				StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0} Catastrophic Failure:\r\n{1}", System.DateTime.Now,
                                RenriRa.dumpException(ex));

				System.Console.WriteLine(sb.ToString());
				Logger.append(sb.ToString(), Logger.ERROR);

				if (_feedbackInterface != null)
				{
					_feedbackInterface.DisplayCatastrophic(sb.ToString(), "Catastrophic Error");
				}
			}
			catch (Exception ex2)
			{
				Logger.append(RenriRa.dumpException(ex2), Logger.ERROR);
			}
		}


		/// <summary>
		/// Trace Thread - Writes a debug message
		/// </summary>
		/// <param name="DiagnosticsLevel"></param>
		/// <param name="ex"></param>
		/// <param name="extra"></param>
		static public void Trace(int DiagnosticsLevel, Exception ex, string extra)
		{
			if (Preferences.DiagnosticsLevel == 0)
			{
				return;
			}

			if (Preferences.DiagnosticsLevel > 0)
			{
				if (DiagnosticsLevel <= (Preferences.DiagnosticsLevel > 10 ? Preferences.DiagnosticsLevel - 10 : Preferences.DiagnosticsLevel))
				{
					string info = "none";

					if (Preferences.DiagnosticsLevel < 10)
					{
                        info = string.Format(System.DateTime.Now.ToString() + " Trace(0x{0:x4}) ({1}) ({2})", Thread.CurrentThread.ManagedThreadId, extra, RenriRa.dumpException(ex));
					}
					else
					{
                        info = string.Format(System.DateTime.Now.ToString() + " Trace(0x{0:x4}) ({1}) ({2})", Thread.CurrentThread.ManagedThreadId, extra, Environment.StackTrace);
					}
					System.Console.WriteLine(info);

					Info(info);
				}
			}
		}

		/// <summary>
		///Queues a diagnostics message string for which the log message type is "Info" 
		/// </summary>
		/// <param name="DiagnosticsLevel">Scope of diagnostics to perform</param>
		/// <param name="extra">Arbitrary String to define as extra diagnostics message</param>
		static public void Trace(int DiagnosticsLevel, string extra)
		{
			if (Preferences.DiagnosticsLevel == 0)
			{
				return;
			}

			if (Preferences.DiagnosticsLevel > 0)
			{
                // do not let the Preferences.DiagnosticsLevel be above 10
				if (DiagnosticsLevel <= (Preferences.DiagnosticsLevel > 10 ? Preferences.DiagnosticsLevel - 10 : Preferences.DiagnosticsLevel))
				{
					string info = "none";
					if (Preferences.DiagnosticsLevel < 10)
					{
						info = string.Format(System.DateTime.Now.ToString() + " Trace(0x{0:x4}) ({1})", Thread.CurrentThread.ManagedThreadId, extra);
					}
					else
					{
						info = string.Format(System.DateTime.Now.ToString() + " Trace(0x{0:x4}) ({1}) ({2})", Thread.CurrentThread.ManagedThreadId, extra, Environment.StackTrace);
					}
					System.Console.WriteLine(info);
					Info(info);
				}
			}
		}
		/// <summary>
		///Queues a diagnostics message string including the Name of the calling process,
		///and the log message type of "Info" 
		/// </summary>
		/// <param name="DiagnosticsLevel"></param>
		/// <param name="Name"></param>
		/// <param name="extra"></param>
		static public void Trace(int DiagnosticsLevel, string Name, string extra)
		{
			if (Preferences.DiagnosticsLevel == 0)
			{
				return;
			}

			if (Preferences.DiagnosticsLevel > 0)
			{
				if (DiagnosticsLevel <= (Preferences.DiagnosticsLevel > 10 ? Preferences.DiagnosticsLevel -10 : Preferences.DiagnosticsLevel))
				{
					string info = "none";
					if (Preferences.DiagnosticsLevel < 10)
					{
                        info = string.Format(System.DateTime.Now.ToString() + " Trace(0x{0:x4}) ({1})", Thread.CurrentThread.ManagedThreadId, extra);
					}
					else
					{
                        info = string.Format(System.DateTime.Now.ToString() + " Trace(0x{0:x4}) ({1}) ({2})", Thread.CurrentThread.ManagedThreadId, extra, Environment.StackTrace);
					}
					System.Console.WriteLine(info);
					Info(Name, info);
				}
			}
			else if (DiagnosticsLevel < 0)
			{
				string info = "none";
				if (-DiagnosticsLevel < 10)
				{
                    info = string.Format(System.DateTime.Now.ToString() + " Trace(0x{0:x4}) ({1})", Thread.CurrentThread.ManagedThreadId, extra);
				}
				else
				{
                    info = string.Format(System.DateTime.Now.ToString() + " Trace(0x{0:x4}) ({1}) ({2})", Thread.CurrentThread.ManagedThreadId, extra, Environment.StackTrace);
				}
				System.Console.WriteLine(info);
				Info(Name, info);
			}
		}

		/// <summary>
		///Queues an Info-type log message with "Info" as the event 
		///name and the str string as the event detail
		///  
		/// </summary>
		/// <param name="str"></param>
		private static void Info(string str)
		{
			Log(new LogEntry(0, logType.Info, logCategory.Application, logPriority.Low, DateTime.Now, "Info", str));
		}


		/// <summary>
		///Queues an Info-type log message with Name as the event 
		///name and the str string as the event detail
		/// </summary>
		/// <param name="Name"></param>
		/// <param name="str"></param>
		private static void Info(string Name, string str)
		{
			Log(new LogEntry(0, logType.Info, logCategory.Application, logPriority.Low, DateTime.Now, Name, str));
		}

		/// <summary>
		///Create an Error-type log entry from ex, wrapped in a general exception
		///also dipaly the message if enabled
		/// </summary>
		/// <param name="ex">Exception to log</param>
		/// <param name="Extra">String to wrap the ex (exception)</param>
		/// <returns></returns>
		static public string Log(Exception ex, string Extra)
		{
			Exception ex2 = new Exception(Extra,ex);
			return Log(0,ex2);
		}

		/// <summary>
		///Create an Error-type log entry from ex. Also displays the message when enabled.
		/// </summary>
		/// <param name="ex">Exception to log</param>
		/// <returns></returns>
		static public string Log(Exception ex)
		{
			return Log(0, ex);
		}

		/// <summary>
		///Create an Error-type log entry from ex. Also displays the message when enabled.
		/// </summary>
		/// <param name="nodeAddress">The integer COPA network address of the node that the event pertains to.</param>
		/// <param name="ex">THe exception to log and display.</param>
		/// <returns></returns>
		static public string Log(ushort nodeAddress, Exception ex)
		{
			string str = dumpException(ex);
			Log(new LogEntry(nodeAddress, logType.Error, logCategory.Application, logPriority.High, DateTime.Now, ex.GetType().ToString(), str));
			return str;
		}

		

		static public void Log(ushort node, logType type, logCategory cat, logPriority pri, DateTime dt, string eventName, string eventDetail)
		{
			Log(new LogEntry(node, type, cat, pri, dt, eventName, eventDetail));
		}
		static public void Log(LogEntry li)
		{
			if (!Preferences.Disable)
			{
				_Log(li);
			}
		}
		static public void ClearLog()
        {
            dbWriter.CreateArchiveMarker(false);
		}
		static public ushort SystemArchitectAddress
		{
			get { return (ushort)dbWriter.SystemArchAddress; }
			set { dbWriter.SystemArchAddress = value; }
		}
		
		/// <summary>
		///True if Catastrophe has happened. (occured)
		/// </summary>
		static public bool CatastrophicOccured
		{
			get
			{
				return _catastrophicOccured;
			}
            set
            {
                _catastrophicOccured = value;
            }
		}

        /// <summary>
        /// Starts the event logging system
        /// </summary>
		static public bool Start(string name, string swVersion, IApplicationFeedback fbi)
		{
			_feedbackInterface = fbi;

			if (Initialize() == false)
			{
				return false;
			}

			// if our cycle type is cycled, clear it at program startup or will continue to only
            // fetch dates from the current archive marker regardless of the size of the event log.
            if (_Prefs.GrowthType == eLogGrowthType.Cycled)
            {
                dbWriter.CreateArchiveMarker(false);
            }

			Name = name;
			SwVersion = swVersion;

			string data = "(" + SwVersion + ") Log started: ";

			if (Preferences.DiagnosticsLevel > 0)
			{
				data = data + "Diagnostics Level(" + Preferences.DiagnosticsLevel.ToString() + ") ";
			}

			writerThread.Start();

			Logging = true;

			Log(0, logType.Info, logCategory.Application, logPriority.Low, System.DateTime.Now, "Event Log", data);

			return true;
		}

		static public void StartDBReaders()
		{
			if (startDbReaders != null)
			{
				startDbReaders.Invoke();
			}
		}

		static public void StopDBReaders()
		{
			if (stopDbReaders != null)
			{
				stopDbReaders.Invoke();
			}
		}

		static public void Stop()
		{
			Logging = false;

			if (dbWriter != null)
			{
				dbWriter.Stop();
			}
			try
			{
				if (writerThread != null)
				{
					writerThread.Join(new TimeSpan(TimeSpan.TicksPerSecond * 2));
				}
			}
			catch (ThreadStateException ee)
			{
				Logger.append(ee.ToString(), Logger.ERROR);
			}
			catch (ThreadInterruptedException ei)
			{
				Logger.append(ei.ToString(), Logger.ERROR);
			}
		}


		/// <summary>
		///Gets the last log entry out of the log data store (may be SQLSrvrExpress, SQLite, etc.)
		/// </summary>
		/// <returns></returns>
		static public LogEntry GetLastEntry()    // need to make this re-entrant
		{
            return EventLogReader.GetLastLogEntry();
		}

		/// <summary>
		///Gets the last log entry out of the log data store (may be SQLSrvrExpress, SQLite, etc.) 
		/// Entry is represented as a DataRow
		/// </summary>
		/// <returns>DataRow</returns>
		static public DataRow GetLastLogEntryRow()    // need to make this re-entrant
		{
            return EventLogReader.GetLastLogEntryRow();
		}

		/// <summary>
		/// Use this method to approximate the number of records in a database table.
        /// Works for: {SQLite & SQLSrvrExpress].
		/// </summary>
		/// <returns></returns>
		static public ulong GetRecordCount()
		{
            return EventLogReader.GetRecordCount();
		}

		static private void EnqueueLogEntry(LogEntry li)
		{
			lock (LogQueue)
			{
				LogQueue.Enqueue(li);
			}
		}

		static private void _Log(LogEntry li)
		{
			if (Logging == false)
			{
				return;
			}

			EnqueueLogEntry(li);

			if (Preferences.SendEmail)
			{
				SendMail(li);
			}
		}

		public static string DisplayObjectInfo(object o)
		{
			StringBuilder ret_str = new StringBuilder();

			Type t = o.GetType();

			// Display the type name.
			ret_str.Append("Type: " + t.Name);

			// Discover the fields of the type.
			ret_str.Append("\r\n\r\nFields:");
			FieldInfo[] fields = t.GetFields();
			if (fields.Length > 0)
			{
				foreach (FieldInfo fi in fields)
				{
					ret_str.Append("\r\n " + fi.ToString() + " = " +
						fi.GetValue(o));
				}
			}
			else
				ret_str.Append("\r\n None");

			// Discover the properties of the type.
			ret_str.Append("\r\n\r\nProperties:");
			PropertyInfo[] props = t.GetProperties();
			if (props.Length > 0)
			{
				foreach (PropertyInfo pi in props)
				{
					ret_str.Append("\r\n " + pi.ToString() + " = " +
						pi.GetValue(o, null));
				}
			}
			else
			{
				ret_str.Append("\r\n None");
				return ret_str.ToString();
			}
			return ret_str.ToString();
		}

		static private void SendMail(LogEntry li)
		{
			lock (MailQue)
			{
				MailQue.Enqueue(li);

				if (M == null)
				{
					M = new Thread(Mproc);
					M.Name = "RenriRaSendMail";
					M.Priority = ThreadPriority.BelowNormal;
					M.Start();
				}
			}
		}

		/// <summary>
		/// Send email thread.
		/// </summary>
		static private void Mproc()
		{
			while (true)
			{
				lock (MailQue)
				{
					if (!Logging || MailQue.Count == 0)
					{
						M = null;
						return;
					}
				}
				if (dbWriter.SystemArchAddress != 0)
				{
					MailIt((LogEntry)MailQue.Dequeue());
					continue;
				}

				Thread.Sleep(1000);
			}

		}



		/// <summary>
		/// Send email
		/// </summary>
		/// <param name="li"></param>
		static private void MailIt(LogEntry li)
		{
			// send mail
			if (li == null)
			{
				return;
			}

			bool doType = false;
			bool doCat = false;
			bool doPri = false;

			if (Preferences.EmailSendTypeError && li.Type == logType.Error)
			{
				doType = true;
			}

			if (Preferences.EmailSendTypeWarning && li.Type == logType.Warning)
			{
				doType = true;
			}

			if (Preferences.EmailSendTypeInfo && li.Type == logType.Info)
			{
				doType = true;
			}

			if (Preferences.EmailSendCategoryProtocol && li.Category == logCategory.Protocol)
			{
				doCat = true;
			}

			if (Preferences.EmailSendCategoryApplication && li.Category == logCategory.Application)
			{
				doCat = true;
			}

			if (Preferences.EmailSendCategoryDevice && li.Category == logCategory.Device)
			{
				doCat = true;
			}

			if (Preferences.EmailSendPriorityHigh && li.Priority == logPriority.High)
			{
				doPri = true;
			}

			if (Preferences.EmailSendPriorityMedium && li.Priority == logPriority.Medium)
			{
				doPri = true;
			}

			if (Preferences.EmailSendPriorityLow && li.Priority == logPriority.Low)
			{
				doPri = true;
			}

			if (doType == false || doCat == false || doPri == false)
			{
				return;
			}


			try
			{
				if (string.IsNullOrEmpty(Preferences.EmailAddress) || string.IsNullOrEmpty(Preferences.EmailFrom))
				{
					return;
				}	               

				IPGlobalProperties ipgp = IPGlobalProperties.GetIPGlobalProperties();
				String to = EventLog.Clean(Preferences.EmailAddress);

				String from;

				if (Preferences.EmailFrom.Contains("@"))
				{
					// if the email from contains the @ symbol it must be fully defined, so just clean it.
					from = EventLog.Clean(Preferences.EmailFrom);
				}
				else
				{
					// build a from string, if none defined, based on local machine domain name (none on Linux reads "(none)").
					bool noDomain = string.IsNullOrEmpty(ipgp.DomainName) || ipgp.DomainName == "(none)";
					from = string.Format(noDomain ? "{0}@{1}" : "{0}@{1}.{2}", EventLog.Clean(Preferences.EmailFrom), ipgp.HostName, ipgp.DomainName);
				}
				// message subject
				String subject = EventLog.Clean(Preferences.EmailSubject);

				// arbitrary node address set
				li.Node = (ushort)(li.Node == 0 ? dbWriter.SystemArchAddress : li.Node);

				string deviceName = string.Empty;

				if (_feedbackInterface != null)
				{
					deviceName = _feedbackInterface.GetDeviceName(li.Node);
				}
					StringBuilder body = new StringBuilder();
				// add the device name if any, always add the address, mail the log'd event data
				 
				if (String.IsNullOrEmpty(deviceName))
				{
					body.AppendFormat("Time:{0}\r\nAddress:{1}\r\nType:{2}\r\nCategory:{3}\r\nPriority:{4}\r\nName:{5}\r\nDetail:{6}\r\n",
						li.DateTime, li.Node, li.Type ,li.Category, li.Priority, EventLog.Clean(li.EventName), EventLog.Clean(li.EventDetail));
				}
				else
				{
					 body.AppendFormat("Time:{0}\r\nAddress:{1}\r\nDevice Name:{2}\r\nType:{3}\r\nCategory:{4}\r\nPriority:{5}\r\nName:{6}\r\nDetail:{7}\r\n",
                        li.DateTime, li.Node, deviceName, li.Type, li.Category, li.Priority, EventLog.Clean(li.EventName), EventLog.Clean(li.EventDetail));

				}

				MailMessage message = new MailMessage(from, to, subject, body.ToString());
				
				if (string.IsNullOrEmpty(Preferences.SMTPserver))
				{
					return; // no smtp server
				}

				SmtpClient client = new SmtpClient();

				client.Host = EventLog.Clean(Preferences.SMTPserver);

				if (Preferences.UseAdvancedOptions)
				{
					client.Port = (int)Preferences.ServerPort;
					// must authenticate server when user defined port
					client.Credentials = new System.Net.NetworkCredential(Preferences.UserName, Preferences.Password);
					client.UseDefaultCredentials = false;
				}

                client.Send(message);
			}
			catch (SmtpException smtpex)
			{
				// the following bit of logic could be calling our log reentrantly last
				// check was sucessfull so we need to stop this app from adding to the logger or EmailSendType__
				// will always be enabled.
				String mailerror;

				if (smtpex.StatusCode == SmtpStatusCode.MailboxUnavailable)
				{
					mailerror = String.Format("The destination mailbox {0} was not found or could not be accessed.", Preferences.EmailAddress);
				}
				else if (smtpex.StatusCode == SmtpStatusCode.ClientNotPermitted)
				{
					mailerror = String.Format("The SMTP user {0} was not authenticated or is not allowed to send mail using the specified SMTP host {1}.",
						Preferences.UserName, Preferences.SMTPserver);
				}
				else if (smtpex.StatusCode == SmtpStatusCode.MustIssueStartTlsFirst)
				{
					mailerror = String.Format("The SMTP server {0} is configured to accept only TLS connections, and the SMTP client is attempting to connect by using a non-TLS connection. The solution is for the user to set EnableSsl=true on the SMTP Client.",
						Preferences.SMTPserver);

				}
				else if (smtpex.StatusCode == SmtpStatusCode.GeneralFailure)
				{
					mailerror = String.Format("Could not contact smtp server {0}.", Preferences.SMTPserver);
				}
				else
				{
					mailerror = String.Format("Failed to deliver message to {0}", Preferences.EmailAddress);
				}

				LogEntry le = new LogEntry(0, logType.Error, logCategory.Application, logPriority.High, DateTime.Now, "Email Failure", mailerror);
				EnqueueLogEntry(le);
			}
			catch (Exception ex)
			{
				// the following bit of logic could be calling our log reentrantly.  If the first
				// check was sucessful so we need to stop this app from adding to the logger or EmailSendTypeWarning
				// will always be enabled.
				if (Preferences.SendEmail)
				{
					LogEntry le = new LogEntry(0, logType.Warning, logCategory.Application, logPriority.Low, DateTime.Now, "Email Failure", ex.ToString());
					EnqueueLogEntry(le);

					Preferences.SendEmail = false;  // disabled for now
				}
			}
		}
	}
}
