using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.TeltaNexEventLog.Interfaces;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// Feeds an event log view: polls the log's database each second through an EventLogReader, hands the view the
    /// newest events when there are new ones, has it highlight the errors among them, and clears the log for it.
    /// </summary>
    public class EventLogPresenter
    {
        private const ulong MAX_VIEWED_EVENTS = 1000;
        private const int POLL_INTERVAL = 1000;

        private readonly EventLogReader _reader = new EventLogReader();
        private readonly Timer _pollTimer = new Timer();
        private readonly List<ulong> _errors = new List<ulong>();
        private IEventLogView _logView;

        public EventLogPresenter(IEventLogView view)
        {
            _pollTimer.Interval = POLL_INTERVAL;
            _pollTimer.Tick += delegate { Poll(); };
            LogView = view;
        }

        /// <summary>
        /// The view fed; null stops the feeding.
        /// </summary>
        public IEventLogView LogView
        {
            get { return _logView; }
            set
            {
                _logView = value;
                EventLogReader.HighPriorityEvent -= OnNewEvent;
                EventLogReader.MediumPriorityEvent -= OnNewEvent;
                EventLogReader.LowPriorityEvent -= OnNewEvent;
                if (_logView != null)
                {
                    EventLogReader.HighPriorityEvent += OnNewEvent;
                    EventLogReader.MediumPriorityEvent += OnNewEvent;
                    EventLogReader.LowPriorityEvent += OnNewEvent;
                    _logView.LogPresenter = this;
                    Poll();
                    _pollTimer.Start();
                }
                else
                {
                    _pollTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Archives what the log holds: the view shows only what is logged from now on.
        /// </summary>
        public void ClearLog()
        {
            RenriRa.ClearLog();
            _errors.Clear();
        }

        private void Poll()
        {
            if (_logView == null)
            {
                return;
            }
            DataSet events = null;
            if (_reader.GetMaxEvents(MAX_VIEWED_EVENTS, ref events) == RenriRaError.Success
                && events.Tables["EventLog"].Rows.Count > 0)
            {
                _logView.UpdateEventLogView(events);
                _logView.HighlightErrors(_errors);
            }
        }

        private void OnNewEvent(logPriority priority, logType type, logCategory category, ulong errID)
        {
            if (type == logType.Error)
            {
                _errors.Add(errID);
            }
        }
    }
}
