/*
 * Writes messages to the Windows Application event log under one fixed source name;
 * EnsureEventSource registers that source in the Application log if it is missing.
 */
using System;
using System.Diagnostics;

namespace NQueue.Client
{
	/// <summary>
	/// Summary description for EventLogger.
	/// </summary>
	public class EventLogger
	{
		public const string EVENTLOGSOURCE = "NQueue";

		public static void LogInformationEvent (string message)
		{
			EventLog.WriteEntry (EVENTLOGSOURCE, message, EventLogEntryType.Information);
		}

		public static void LogErrorEvent (string message)
		{
			EventLog.WriteEntry (EVENTLOGSOURCE, message, EventLogEntryType.Error);
		}

		public static void LogErrorEvent (string message, Exception exc)
		{
			// The exception appears as its message, then its full ToString text, which already
			// holds the stack trace, then the stack trace again.
			LogErrorEvent (String.Format ("Error:\n{0}\nException:\n{1}\n{2}\n{3}", message, exc.Message, exc, exc.StackTrace));
		}

		public static void EnsureEventSource ()
		{
			if (EventLog.SourceExists (EVENTLOGSOURCE) == false) {
				EventLog.CreateEventSource (EVENTLOGSOURCE, "Application");
			}
		}
	}
}
