/*
 * Sends messages to the console when Configuration.LogToConsole is set. Otherwise it writes them
 * to the Windows event log named Pelnotec ONE Collector, under the source passed to the
 * constructor.
 */
using System;
using System.Diagnostics;

namespace Pelnotec.ONE.Collector
{
    /// <summary>
    /// Simple eventlog wrapper.
    /// </summary>
    public class Logger
    {
        private string _source;
        private EventLog _eventlog;

        public Logger(string source)
        {
            _source = source;
            if (_eventlog == null)
                InitLogging();
        }

        public void LogInfo(string message)
        {
            Log(message, EventLogEntryType.Information);
        }

        public void Log(string message, EventLogEntryType logType)
        {
            // Console mode returns before the LogErrorsOnly check, so every level is printed,
            // coloured by its type.
            if (Configuration.LogToConsole)
            {
                switch (logType)
                {
                    case EventLogEntryType.Error:
                        Console.ForegroundColor = ConsoleColor.DarkRed;
                        break;
                    case EventLogEntryType.Warning:
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        break;
                    default:
                        Console.ForegroundColor = ConsoleColor.Gray;
                        break;
                }

                Console.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + message);

                return;
            }

            // In event log mode, information and warning messages are dropped when LogErrorsOnly
            // is set.
            if (logType != EventLogEntryType.Error && Configuration.LogErrorsOnly)
                return;

            // The event log is also opened lazily here, for a logger that was created while
            // console mode was on and is used after it was turned off.
            if (_eventlog == null)
                InitLogging();
            _eventlog.WriteEntry(message, logType);
        }

        private void InitLogging()
        {
            if (Configuration.LogToConsole)
                return;

            _eventlog = new EventLog("Pelnotec ONE Collector") { Source = _source };
            // The source is registered with this log only when it does not exist yet.
            if (!EventLog.SourceExists(_eventlog.Source))
            {
                EventLog.CreateEventSource(_eventlog.Source, _eventlog.Log);
            }
        }

        public void LogException(Exception e, string message)
        {
            Log(string.Format("{0}: {1}", message, e), EventLogEntryType.Error);
        }

        public void LogWarning(string message)
        {
            Log(message, EventLogEntryType.Warning);
        }

    }
}
