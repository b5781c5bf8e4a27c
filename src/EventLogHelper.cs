/*
 * Routes messages to the application logger and, when its event source is registered, also to the
 * Windows event log. The entry type picks the logger level.
 */
using System;
using System.Diagnostics;
using System.Security;
using Utilities;

namespace ZalraTro
{
    public static class EventLogHelper
    {
        public static void WriteTypeEntry(string msg, EventLogEntryType entryType)
        {
            try
            {
                // The logger is written first, so the message is still logged when the event-log
                // lookup below throws SecurityException; only that exception type is swallowed.
                WriteToLogger(msg, entryType);
                if (EventLog.SourceExists("ObsaDex Updater"))
                {
                    using (var eventLog = new EventLog())
                    {
                        eventLog.Source = "ObsaDex Updater";
                        eventLog.WriteEntry(msg, entryType);
                    }
                }
            }
            catch (SecurityException)
            {
            }
        }

        public static void WriteTypeEntry(Exception ex, EventLogEntryType entryType)
        {
            if (ex == null)
            {
                WriteTypeEntry("Unknown exception", entryType);
                return;
            }
            // Only the outer message and one level of inner exception are written, each as its own
            // entry; stack traces are not.
            WriteTypeEntry(ex.Message, entryType);
            if (ex.InnerException != null)
            {
                WriteTypeEntry(ex.InnerException.Message, entryType);
            }
        }

        private static void WriteToLogger(string message, EventLogEntryType entryType)
        {
            switch (entryType)
            {
                case EventLogEntryType.Error:
                    Logging.Error(message);
                    break;
                case EventLogEntryType.Warning:
                    Logging.Warning(message);
                    break;
                // Information and both audit types fall through to Info.
                default:
                    Logging.Info(message);
                    break;
            }
        }
    }
}
