using System;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
	/// <summary>
	/// This class defines a timer for benchmarking performance. Usage:
	/// RenriRaTimer myTimer;
	/// myTimer = new RenriRaTimer("This is a test of the timer.");
	/// myTimer.Start();
	/// ...optionally do some other stuff here if you want to test benchmark performance...
	/// myTimer.Stop();
	/// myTimer.Log("This string will be included in the log"); //you can log it as an event log entry
	/// myTimer.Write("Timer_Detail.txt","This string will be included in the log"); //or write it to a plain old file like this
	/// </summary>
	public sealed class RenriRaTimer
	{
		private string _tag;
		private DateTime _startTime;
		private DateTime _finishTime;
		private TimeSpan _duration;


		/// <summary>
		/// Constructs RenriRaTimer
		/// </summary>
		/// <param name="Tag">User definable string identifying the timer.</param>
		public RenriRaTimer(string Tag)
		{
			_tag = Tag;
		}//RenriRaTimer

		///<summary>
		///Gets/sets the user-definable identifier for the log entry.
		/// </summary> 
		public string Tag
		{
			get
			{
				return _tag;
			}
			set
			{
				_tag = value;
			}
		}//Tag

		///<summary>
		///Gets the start time of a started timer
		///</summary>
		public DateTime StartTime
		{
			get
			{
				return _startTime;
			}
		}//StartTime

		/// <summary>
		/// Returns the finish time of a stopped timer.
		/// </summary>
		public DateTime FinishTime
		{
			get
			{
				return _finishTime;
			}
		} //FinishTime

		/// <summary>
		/// Returns the difference in time between Start() and Stop()
		/// </summary>
		public TimeSpan Duration
		{
			get
			{
				if (_finishTime < _startTime)
				{
					_duration = TimeSpan.Zero;
				}
				else
				{
					_duration= (_finishTime - _startTime);
				}
				return _duration;
			}
		} //Duration
		
		/// <summary>
		/// Starts the timer. Sets the starting time to the current time.
		/// </summary>
		public void Start()
		{
			_startTime = DateTime.Now;
		} //Start()

		/// <summary>
		///Stops the timer. Sets the finish time to the current time.
		/// </summary>
		public void Stop()
		{			
			_finishTime = DateTime.Now;
		}//Stop


		/// <summary>
		///Logs the timer duration to the active log.
		/// </summary>
		/// <param name="msg">String, arbitrary but included in the log entry</param>
		public void Log(string msg)
		{
			LogEntry le = new LogEntry();
			le.Category = logCategory.Application;
			le.EventName = "Timer";
			le.Priority = logPriority.Low;
			le.Type = logType.Info;
			le.Node = 0;
			le.DateTime = DateTime.Now;
			le.EventDetail = string.Format("Timer:{0} duration of {1}\n{2}", _tag, this.Duration, msg);
			RenriRa.Log(le);
		}//Log.

		/// <summary>
		///Writes the timer duration to a specified file.
		/// </summary>
		/// <param name="fileName">Name of the file to which the information will be logged.</param>
		/// <param name="msg">String, arbitrary but included in the log entry</param>
		public void Write(string fileName, string msg)
		{
			System.IO.StreamWriter stringWriter = new System.IO.StreamWriter(fileName,true);
			stringWriter.WriteLine("Timer:{0} duration of {1}\n{2}", _tag, this.Duration, msg);
			stringWriter.Close();	
		}//Write.

	}//RenriRaTimer.
}
