using System;

using NQueue.Client;

namespace NQueue.UnitTests
{
	/// <summary>
	/// A test job that writes info, warning and error messages through the execution logger from
	/// the context. It sleeps for one second and requires ParameteredJobTypeParameters. It returns
	/// Success when Param1 equals Param2.
	/// </summary>
	public class VerboseJobType : Job
	{
		protected override ExecutionResults ExecuteJobImplementation(ExecutionContext context)
		{
			NQueue.Client.LoggingStrategies.IExecutionLoggingStrategy logger = context.Logger;
			logger.WriteInfo( "Started verbose job" );
			logger.WriteInfo( "Checking parameters type" );
			if( !( this.ParametersObject is ParameteredJobTypeParameters ) )
			{
				throw new InvalidOperationException( "Parameters object was not of type ParameteredJobTypeParameters" );
			}
			logger.WriteWarning( "Having a sleep" );
			// Blocks the thread for 1000 ms, so the job runs for at least one second.
			System.Threading.Thread.Sleep( 1000 );
			logger.WriteInfo( "Slept" );
			ParameteredJobTypeParameters pjtp = (ParameteredJobTypeParameters)this.ParametersObject;
			// When the values differ, the job logs an error and throws instead of returning
			// Failure.
			if( pjtp.Param1 == pjtp.Param2 )
			{
				logger.WriteInfo( "About to return success" );
				return ExecutionResults.Success;
			}
			else
			{
				logger.WriteError( "Failure!" );
				throw new InvalidOperationException( "ERROR exception message" );
			}
		}

		protected override string JobTypeName
		{
			get
			{
				return "Verbose job type";
			}
		}

		public override Type ParametersType
		{
			get
			{
				return typeof(ParameteredJobTypeParameters);
			}
		}
	}
}
