/*
 * A test job that always returns Success; its parameters type is string.
 */
using System;

using NQueue.Client;

namespace NQueue.UnitTests
{
	public class TestJobType : Job
	{
		protected override ExecutionResults ExecuteJobImplementation(ExecutionContext context)
		{
			return ExecutionResults.Success;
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
				return "TestJobType";
			}
		}
	}
}
