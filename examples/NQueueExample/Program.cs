/*
 * Registers a sample job with NQueue and schedules it to run every minute on this machine; the job
 * logs a greeting a given number of times. Main creates a host, gives it an instance for this
 * machine, then adds the job's definition by assembly and type name, one instance of it with its
 * parameters, and a minutely schedule. Each created host, definition and instance is read back by
 * name or index before the next step needs its ID.
 */
using System;
using NQueue.BusinessServices.Jobs;
using NQueue.BusinessServices.Scheduling;
using NQueue.BusinessServices.Scheduling.ScheduleProcessors;
using NQueue.Client;
using NQueue.Entities;

namespace NQueueExample
{
	/// <summary>A job as a job author writes it: typed parameters, a log, a mutex.</summary>
	public class GreetingJob : Job
	{
		public override Type ParametersType
		{
			get { return typeof(GreetingParameters); }
		}

		protected override string JobTypeName
		{
			get { return "Greeting job"; }
		}

		protected override ExecutionResults ExecuteJobImplementation(ExecutionContext context)
		{
			GreetingParameters parameters = (GreetingParameters)this.ParametersObject;
			using (MutexManager mutex = context.GetMutexManager())
			{
				// The mutex name includes the greeting's Name, so greetings for different names
				// can run side by side. A second greeting for the same name logs a warning and
				// ends as Duplicate without greeting anyone.
				if (!mutex.ObtainMutex("GreetingJob " + parameters.Name, new TimeSpan(0, 5, 0)))
				{
					context.Logger.WriteWarning("Another greeting is running");
					return ExecutionResults.Duplicate;
				}
				for (int i = 0; i < parameters.Times; i++)
					context.Logger.WriteInfo(string.Format("Hello, {0} ({1})", parameters.Name, i + 1));
			}
			return ExecutionResults.Success;
		}
	}

	public class GreetingParameters
	{
		public string Name { get; set; }
		public int Times { get; set; }
	}

	/// <summary>
	/// What an administrator does to run GreetingJob every minute on this machine:
	/// a host with an instance here, the job's definition, an instance with its parameters
	/// and a minutely schedule.
	/// </summary>
	class Program
	{
		static void Main()
		{
			// Eight hex characters of a new GUID make this host name, and the job and instance
			// names built from it, differ on every run, so the Find lookups by name below meet
			// only this run's records.
			string hostName = "ExampleHost-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			HostManager.AddHost(hostName);
			Host host = HostManager.GetAllHosts().Find(h => h.HostName == hostName);
			HostInstanceManager.AddHostInstance(host.HostID, Environment.MachineName);
			// The host was just created and given this one instance, so index 0 is that instance.
			HostInstance hostInstance = new HostManager(host).GetHostInstances()[0];

			string jobName = "Greeting-" + hostName;
			JobManager.AddJobDefinition(jobName, "Says hello", typeof(GreetingJob).Assembly.FullName, typeof(GreetingJob).FullName, "");
			JobDefinition definition = JobManager.GetAllJobDefinitions().Find(d => d.JobName == jobName);
			string instanceName = "GreetTheWorld-" + hostName;
			JobManager.InsertJobInstance(definition.JobDefinitionID, instanceName, host.HostID, new TimeSpan(0, 10, 0),
				new GreetingParameters { Name = "world", Times = 2 }, false);
			JobInstance instance = JobManager.GetAllJobInstances(definition.JobDefinitionID)[0];

			ScheduleType minutely = ScheduleManager.GetAllScheduleTypes().Find(s => s.ScheduleTypeClassName == typeof(MinutelyScheduleProcessor).FullName);
			ScheduleManager.InsertInstanceSchedule(instance.JobInstanceID, minutely.ScheduleTypeID,
				new MinutelyScheduleProcessor.MinutelyScheduleParameters { EveryNMinutes = 1, StartDateAndTime = DateTime.Now });

			Console.WriteLine("Host instance ID: " + hostInstance.HostInstanceID);
			Console.WriteLine("Job instance name: " + instance.JobInstanceName);
		}
	}
}
