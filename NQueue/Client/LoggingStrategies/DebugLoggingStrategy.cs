using System;
using System.Data.SqlClient;

using NQueue.Client;
using NQueue.Client.DataServices;

namespace NQueue.Client.LoggingStrategies
{
	/// <summary>
	/// This class is used when logging is not wanted
	/// for a job.  It can be used for development time job
	/// calling
	/// </summary>
	[Serializable]
	public class DebugLoggingStrategy : IExecutionLoggingStrategy
	{
		/// <summary>
		/// Every member discards its input, so nothing reaches the database or the event log.
		/// </summary>
		public void WriteInfo(string description)
		{
		}

		public void WriteWarning(string description)
		{
		}

		public void WriteError(string description)
		{
		}

		public void WriteError(string description, Exception exception)
		{
		}
	}
}
