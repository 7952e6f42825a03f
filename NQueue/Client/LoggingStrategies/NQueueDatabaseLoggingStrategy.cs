/*
 * Records a job's log messages as work-log rows tied to one work item, each call opening its own
 * connection through DBWorkLog. Errors go to two places: the Windows event log first, then the
 * database, so an error reaches the event log even if the database write throws. Only the
 * exception overload passes exception details, which DBWorkLog stores as the message and stack
 * trace.
 */
using System;
using System.Data.SqlClient;

using NQueue.Client;
using NQueue.Client.DataServices;
using NQueue.Client.Entities;

namespace NQueue.Client.LoggingStrategies
{
	/// <summary>
	/// This class is used to log a job's trace and error information
	/// into NQueue's database.
	/// </summary>
	[Serializable]
	public class NQueueDatabaseLoggingStrategy : IExecutionLoggingStrategy
	{
		#region Private Data Members
		
		/// <summary>
		/// Every row written by this instance is attached to this ID.
		/// </summary>
		private long _workItemID;
		private string _connectionString;

		#endregion

		public string ConnectionString
		{
			get {return _connectionString;}
			set {_connectionString = value;}
		}

		public NQueueDatabaseLoggingStrategy(long workItemID)
		{
			this._workItemID = workItemID;

			// Read once here; setting ConnectionString later redirects every following write.
			this._connectionString = DBCommon.ReadConnectionString (DBCommon.CONNECTIONSTRING_APP_KEY);
		}

		public long WorkItemID
		{
			get {return _workItemID;}
			set {_workItemID = value;}
		}

		#region IExecutionLoggingStrategy Members

		public void WriteInfo(string description)
		{
			DBWorkLog.AddWorkLogItem(this._connectionString, this._workItemID, WorkLogTypes.Information, description, null);
		}

		public void WriteWarning(string description)
		{
			DBWorkLog.AddWorkLogItem(this._connectionString, this._workItemID, WorkLogTypes.Warning, description, null);
		}


		/// <summary>
		/// Write a general error to the logging strategy
		/// </summary>
		/// <param name="description"></param>
		public void WriteError(string description)
		{
			EventLogger.LogErrorEvent (description);

			DBWorkLog.AddWorkLogItem(this._connectionString, this._workItemID, WorkLogTypes.Error, description, null);
		}

		public void WriteError(string description, Exception exception)
		{
			EventLogger.LogErrorEvent (description, exception);

			DBWorkLog.AddWorkLogItem(this._connectionString, this._workItemID, WorkLogTypes.Error, description, exception);
		}


		#endregion
	}
}
