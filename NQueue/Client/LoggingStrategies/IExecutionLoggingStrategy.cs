using System;

namespace NQueue.Client.LoggingStrategies
{
	/// <summary>
	/// Should be implemented by any logging strategy
	/// used by a job
	/// </summary>
	public interface IExecutionLoggingStrategy
	{
		/// <summary>
		/// ExecutionContext is serializable and holds the strategy, so implementations must be
		/// serializable too.
		/// </summary>
		void WriteInfo(string description);
		void WriteWarning(string description);
		void WriteError(string description);
		void WriteError(string description, Exception exception);
	}
}
