/*
 * Base class for jobs: ExecuteJob turns a serialised parameter string into ParametersObject, logs
 * the start through the context's logger, then hands control to the subclass's
 * ExecuteJobImplementation. String parameters pass through unchanged; any other ParametersType is
 * read by XmlSerializer from the string's UTF-8 bytes. Deriving from MarshalByRefObject lets a job
 * be called by proxy across application domain boundaries.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using NQueue.Client;

namespace NQueue.Client
{
	/// <summary>
	/// Summary description for Job.
	/// </summary>
	public abstract class Job : MarshalByRefObject
	{
		private string _configFilePath;
		private object _parametersObject;

		public ExecutionResults ExecuteJob(string serialisedParameterInformation, ExecutionContext context)
		{
			// Parameters are set before the start log and the implementation call, so the
			// implementation can read them through ParametersObject.
			if (this.ParametersType == typeof (string))
				this.ParametersObject = serialisedParameterInformation;

			else
				this.ParametersObject = this.GetDeserialisedParametersObject(serialisedParameterInformation);

			context.Logger.WriteInfo("Starting job " + this.JobTypeName);

			return ExecuteJobImplementation(context);
		}

		protected abstract ExecutionResults ExecuteJobImplementation (ExecutionContext context);

		public string ConfigFilePath
		{
			get {return _configFilePath;}
			set {_configFilePath = value;}
		}

		protected abstract string JobTypeName
		{
			get;
		}

		public abstract System.Type ParametersType
		{
			get;
		}

		public object ParametersObject
		{
			get { return _parametersObject; }
			set { _parametersObject = value; }
		}

		public object GetBlankParametersObject ()
		{
			if (this.ParametersType == typeof (string))
				return String.Empty;

			// ParametersType needs a public parameterless constructor, or Activator throws.
			return Activator.CreateInstance(this.ParametersType);
		}

		/// <summary>
		/// XmlSerializer throws InvalidOperationException when the XML does not match
		/// ParametersType.
		/// </summary>
		public object GetDeserialisedParametersObject(string serialisedParameterInformation)
		{
			// input string to byte stream
			byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(serialisedParameterInformation);

			MemoryStream ms = new MemoryStream (inputBytes, 0, inputBytes.Length, writable: true, publiclyVisible: true);
			
			// create serialising engine
			XmlSerializer xs = new XmlSerializer (this.ParametersType);

			// DE-serialise
			return xs.Deserialize (ms);
		}
	}

	/// <summary>
	/// Summary description for ExecutionResults.
	/// </summary>
	public enum ExecutionResults
	{
		Success = 3,
		Failure = 4,
		Expired = 5,
		TimedOut = 6,
		Duplicate = 7,
		Disabled = 8
	};

}
