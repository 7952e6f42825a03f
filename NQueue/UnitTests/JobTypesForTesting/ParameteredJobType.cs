/*
 * A test job that returns Success when Param1 equals Param2 in its ParameteredJobTypeParameters
 * and Failure otherwise. It throws when ParametersObject is null or of another type.
 */
using System;

using NQueue.Client;

namespace NQueue.UnitTests
{
	public class ParameteredJobType : Job
	{
		public override Type ParametersType
		{
			get
			{
				return typeof( ParameteredJobTypeParameters );
			}
		}

		protected override ExecutionResults ExecuteJobImplementation(ExecutionContext context)
		{
			if( !( this.ParametersObject is ParameteredJobTypeParameters ) )
			{
				throw new InvalidOperationException( "Parameters object was not of type ParameteredJobTypeParameters" );
			}
			ParameteredJobTypeParameters pjtp = (ParameteredJobTypeParameters)this.ParametersObject;
			// For example, the fixture's XML sets both values to 2, which gives Success.
			if( pjtp.Param1 == pjtp.Param2 )
				return ExecutionResults.Success;
			else
				return ExecutionResults.Failure;
		}

		protected override string JobTypeName
		{
			get
			{
				return "ParameteredJobType";
			}
		}
	}

	/// <summary>
	/// A serializable class with two public int properties, the shape of the parameter XML used by
	/// the scheduling tests.
	/// </summary>
	[Serializable]
	public class ParameteredJobTypeParameters
	{
		private int _param1;
		private int _param2;

		public int Param1
		{
			get
			{
				return _param1;
			}
			set
			{
				_param1 = value;
			}
		}
		public int Param2
		{
			get
			{
				return _param2;
			}
			set
			{
				_param2 = value;
			}
		}
	}
}
