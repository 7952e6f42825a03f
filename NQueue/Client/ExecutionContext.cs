/*
 * Carries what a running job needs: a logging strategy, a time-to-live and the NQueue connection
 * string, which is read from app settings when the context is built. GetMutexManager passes the
 * current connection string to each new MutexManager, so setting ConnectionString changes where
 * later mutexes are taken.
 */
using System;

using NQueue.Client.DataServices;
using NQueue.Client.LoggingStrategies;

namespace NQueue.Client
{
	/// <summary>
	/// Summary description for ExecutionContext.
	/// </summary>
	[Serializable]
	public class ExecutionContext
	{
		private IExecutionLoggingStrategy _loggingStrategy;
		private string _connectionString;
		private TimeSpan _timeToLive;

		public TimeSpan TimeToLive
		{
			get {return _timeToLive;}
			set {_timeToLive = value;}
		}

		public string ConnectionString
		{
			get {return _connectionString;}
			set {_connectionString = value;}
		}

		public ExecutionContext (IExecutionLoggingStrategy logger, TimeSpan timeToLive)
		{
			this._loggingStrategy = logger;

			this._timeToLive = timeToLive;

			// Throws InvalidOperationException if the app setting is absent; an empty value is
			// accepted here.
			this._connectionString = DBCommon.ReadConnectionString (DBCommon.CONNECTIONSTRING_APP_KEY);
		}

		public IExecutionLoggingStrategy Logger
		{
			get {return _loggingStrategy;}
			set {_loggingStrategy = value;}
		}

		public MutexManager GetMutexManager()
		{
			return new MutexManager (_connectionString);
		}
	}
}
