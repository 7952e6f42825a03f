/*
 * A test job that logs an event and then reads TestAppSetting from the application configuration.
 * It returns Success only when the value is "valueResult".
 */
using System;

using NQueue.Client;

namespace NQueue.UnitTests
{
	public class TestJobTypeConfigFile : Job
	{
		protected override ExecutionResults ExecuteJobImplementation( ExecutionContext context )
		{
			EventLogger.LogInformationEvent( "Running TestJobTypeConfigFile job" );
			System.Configuration.AppSettingsReader asr = new System.Configuration.AppSettingsReader();
			// AppSettingsReader.GetValue throws when the key is missing, so a missing setting ends
			// in an exception, not in Failure.
			string valueFromConfigFile = (string)asr.GetValue( "TestAppSetting", typeof( string ) );
			if( valueFromConfigFile == "valueResult" )
				return ExecutionResults.Success;
			else
				return ExecutionResults.Failure;
		}

		public override Type ParametersType
		{
			get
			{
				return typeof(string);
			}
		}

		protected override string JobTypeName
		{
			get
			{
				return "TestJobTypeConfigFile";
			}
		}
	}
}
