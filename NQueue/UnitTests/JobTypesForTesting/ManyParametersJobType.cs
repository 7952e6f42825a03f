/*
 * A test job whose parameters type has many fields of different types (int, string, bool,
 * DateTime, TimeSpan, char, byte, double, decimal and a string array). ParametersType returns the
 * nested parameter class. ExecuteJobImplementation requires ParametersObject to be an instance of
 * that class, and only Param1 and Param2 decide the result.
 */
using System;

using NQueue.Client;

namespace NQueue.UnitTests
{
	public class ManyParametersJobType : Job
	{
		public override Type ParametersType
		{
			get { return typeof( ManyParameteredJobTypeParameters ); }
		}

		protected override string JobTypeName
		{
			get { return "ManyParametersJobType"; }
		}

		protected override ExecutionResults ExecuteJobImplementation(ExecutionContext context)
		{
			// The `is` check is also false for null, so a missing parameters object throws here
			// too.
			if( !( this.ParametersObject is ManyParameteredJobTypeParameters ) )
			{
				throw new InvalidOperationException( "Parameters object was not of type ManyParameteredJobTypeParameters" );
			}
			ManyParameteredJobTypeParameters pjtp = (ManyParameteredJobTypeParameters)this.ParametersObject;
			// For example, Param1 = 3 and Param2 = 3 gives Success, while 3 and 4 gives Failure;
			// the other fields are not read.
			if( pjtp.Param1 == pjtp.Param2 )
				return ExecutionResults.Success;
			else
				return ExecutionResults.Failure;
		}

		/// <summary>
		/// Marked Serializable, with a public getter and setter on every field, so instances can be
		/// serialized.
		/// </summary>
		[Serializable]
		public class ManyParameteredJobTypeParameters
		{
			private int _param1;
			private int _param2;
			private string _stringParam;
			private bool _boolParam;
			private DateTime _dtParam;
			private TimeSpan _timespanParam;
			private char _charParam;
			private byte _byteParam;
			private double _dblParam;
			private decimal _decParam;
			private string[] _stringArrayParam;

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
			public string StringParam
			{
				get
				{
					return _stringParam;
				}
				set
				{
					_stringParam = value;
				}
			}
			public bool BoolParam
			{
				get
				{
					return _boolParam;
				}
				set
				{
					_boolParam = value;
				}
			}
			public DateTime DtParam
			{
				get
				{
					return _dtParam;
				}
				set
				{
					_dtParam = value;
				}
			}
			public TimeSpan TimespanParam
			{
				get
				{
					return _timespanParam;
				}
				set
				{
					_timespanParam = value;
				}
			}
			public char CharParam
			{
				get
				{
					return _charParam;
				}
				set
				{
					_charParam = value;
				}
			}
			public byte ByteParam
			{
				get
				{
					return _byteParam;
				}
				set
				{
					_byteParam = value;
				}
			}
			public double DblParam
			{
				get
				{
					return _dblParam;
				}
				set
				{
					_dblParam = value;
				}
			}
			public decimal DecParam
			{
				get
				{
					return _decParam;
				}
				set
				{
					_decParam = value;
				}
			}
			public string[] StringArrayParam
			{
				get
				{
					return _stringArrayParam;
				}
				set
				{
					_stringArrayParam = value;
				}
			}
		}
	}
}
