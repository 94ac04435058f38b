using System;
using System.Text;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    public class Logger
    {
        static private int _ALL = 100;  // log all messages
        static private int _INFO = 75;  // log error and info messages
        static private int _ERROR = 50; // log just error messages
        static private int _OFF = 0;    // log nothing
        static Stopwatch _stopWatch = null;
        static string logDirectory = Application.CommonAppDataPath; 


        static public string filePath
        {
            get
            {
                DateTime now = DateTime.Now;
                string filePath = logDirectory + "\\" + now.ToString(@"yyyyMMdd") + ".log";
                return (filePath);
            }
        }
        static public int ALL
        {
            get { return _ALL; }
        }

        static public int ERROR
        {
            get { return _ERROR; }
        }

        static public int INFO
        {
            get { return _INFO; }
        }

        static public int OFF
        {
            get { return _OFF; }
        }

        static public void Start(string format, params object[] p)
        {
            _stopWatch = Stopwatch.StartNew();
            WriteLine(format, p);
        }
        /// <summary>
        /// Stop the stop watch and write message to log
        /// </summary>
        /// <param name="message"></param>
        static public void Stop(string format, params object[] p)
        {
            if (_stopWatch != null) _stopWatch.Stop();
            WriteLine(format, p);
        }

        /// <summary>
        /// Reset the stop watch
        /// </summary>
        static public void Reset()
        {
            if (_stopWatch != null) _stopWatch.Reset();
        }

        /// <summary>
        /// This WriteLine formats the string builds a string from the
        /// passes variable
        /// </summary>
        /// <param name="format"></param>
        /// <param name="p"></param>
        static public void WriteLine(string format, params object[] p)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat(format, p);

            append(sb.ToString(), Logger.INFO);
        }

        /// <summary>
        /// Add a new log entry to the log file
        /// </summary>
        /// <param name="message">log entry to be added</param>
        static public void append(string message, int level)
        {
            if (_stopWatch != null && !_stopWatch.IsRunning) _stopWatch.Start();

            int loggerlevel = OFF;
            object tmp = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TalvitraPro", "LogLevel", "ERROR");
            if (tmp == null)
            {
                tmp = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\TalvitraPro", "LogLevel", "ERROR");
            }

            string LogLevelVal = (tmp == null) ? "ERROR" : tmp.ToString();

            switch (LogLevelVal)
            {
                case "ALL":
                    loggerlevel = ALL;
                    break;
                case "INFO":
                    loggerlevel = INFO;
                    break;
                case "ERROR":
                    loggerlevel = ERROR;
                    break;
                default:
                    loggerlevel = OFF;
                    break;
            }

            if (loggerlevel >= level)
            {
                if (_stopWatch != null && _stopWatch.IsRunning) _stopWatch.Stop();

                DateTime now = DateTime.Now;

                DirectoryInfo di = new DirectoryInfo(logDirectory);
                if (!di.Exists)
                {
                    di.Create();
                }
                
                string filePath = logDirectory + "\\" + now.ToString(@"yyyyMMdd") + ".log";

                if (!File.Exists(filePath))
                {
                    FileStream fs = File.Create(filePath);
                    fs.Close();
                }


                try
                {
                    // open the log file for appending via a stream writer
                    // making sure it is not read only and post the changes immediatly.
                    StreamWriter sw = File.AppendText(filePath);
                    sw.AutoFlush = true;
                    // initialize a string to blank
                    string text = string.Empty;
                    // create the string we want to post
                    // time since our stopwatch was last reset
                    if (_stopWatch != null)
                    {
                        text = string.Format("{0} | {1} | {2}", _stopWatch.Elapsed.TotalSeconds.ToString(), now.ToString("hh:mm:ss"), message);
                    }
                    else
                    {
                        text = string.Format("{0}  | {1}", now.ToString("hh:mm:ss"), message);
                    }
                    sw.WriteLine(text);
                    sw.WriteLine("------------------------------------------------------------------------------");
                    // close the stream and post to the file.
                    sw.Close();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message.ToString());
                }
                if (_stopWatch != null)
                {
                    _stopWatch.Reset();
                    _stopWatch.Start();
                }
            }
        }
    }
}
