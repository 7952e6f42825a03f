#region using statements
using System;
using System.Diagnostics;
using NQueue.Entities;
using NQueue.DataServices;
using NQueue.Client;
using NQueue.Client.LoggingStrategies;
#endregion

namespace NQueue.BusinessServices.Jobs
{
	/// <summary>
	/// This class controls the sequential execution of jobs in the
	/// work queue.  
	/// </summary>
	public class JobDequeuer
	{
		/// <summary>
		/// Drains the queue for one host instance on this thread, one item at a time, until the
		/// dequeue returns null. An empty queue exits at once with a count of zero.
		/// </summary>
		public static void Execute(int hostInstanceID)
		{
			string serverName = Environment.MachineName;
			DequeuedWorkItem item;
			int count = 0;

			while((item = DBWorkQueue.DequeueWorkItem(hostInstanceID, serverName)) != null)
			{
				Trace.WriteLine(string.Format("Dequeued Job {0}, instance {1}", item.JobName, item.JobInstanceName));
				// Counts every dequeued item, including ones later skipped as disabled or
				// duplicate, which is why the summary line says "attempted".
				count++;
				ExecuteWorkItem(item);
			}

			Trace.WriteLine(string.Format("Dequeued and attempted execution of {0} items from the work queue for host instance {1}", count, hostInstanceID));
		}

		private static void ExecuteWorkItem(DequeuedWorkItem itemToExecute)
		{
			Trace.WriteLine(string.Format("Executing work item {0}", itemToExecute.JobName));

			NQueueDatabaseLoggingStrategy logger = new NQueueDatabaseLoggingStrategy(itemToExecute.WorkItemID);

			// Checked before any mutex is requested, so a disabled instance never takes a mutex.
			if (itemToExecute.JobInstanceState == JobInstanceStates.Disabled)
			{
				Trace.WriteLine("Job instance was disabled, not executing");
				logger.WriteInfo("Job instance was disabled, not executing");
				DBWorkQueue.MarkWorkItemComplete(itemToExecute.WorkItemID, ExecutionResults.Disabled);
				return;
			}

			// The using block ends the MutexManager's lifetime on every path out of it: after the
			// job returns, after it throws, and on the early duplicate return.
			using(MutexManager mutexManager = new MutexManager())
			{
				//If the instance is marked as a singleton, then make sure it can obtain the mutex
				if (itemToExecute.IsSingleton)
				{
					logger.WriteInfo(string.Format("Executing on {0}.  Instance is a singleton.  Mutex name {1}, TTL {2}", Environment.MachineName, itemToExecute.JobInstanceName, itemToExecute.InstanceTTLTimeSpan));
					// The mutex is keyed on the job instance name, so two work items for the same
					// instance name contend for the same mutex.
					if (! mutexManager.ObtainMutex(itemToExecute.JobInstanceName, itemToExecute.InstanceTTLTimeSpan))
					{
						//Could not obtain the mutex for the job - it is already running on another server
						//Mark as a duplicate
						//Only way this could fail would be if another instance of this job is already running
						logger.WriteInfo(string.Format("Instance was marked as a singleton and the mutex could not be obtained, this processing instance will now end, marking as a duplicate (work item {0}).", itemToExecute.WorkItemID));
                        DBWorkQueue.MarkWorkItemComplete(itemToExecute.WorkItemID, ExecutionResults.Duplicate);
						return;
					}
					logger.WriteInfo("Mutex obtained");
				}
				else
				{
					logger.WriteInfo(string.Format("Executing on {0}.  Instance is not a singleton", Environment.MachineName));
				}


				IsolatedJobInvoker invoker = new IsolatedJobInvoker();

				try
				{
					//This method does the execution
					ExecutionResults results = invoker.ExecuteJob(itemToExecute, logger);
					Trace.WriteLine(results);

					logger.WriteInfo(string.Format("Executed job \"{0}\" without error.  Job result was {1}", itemToExecute.JobName, results.ToString()));
				}
				catch (Exception e)
				{
					// Marked as failed before logging, so an exception thrown by the logger cannot
					// leave the item unmarked.
					DBWorkQueue.MarkWorkItemComplete(itemToExecute.WorkItemID, ExecutionResults.Failure);
					logger.WriteError("Error executing work item " + itemToExecute.JobName, e);
				}
			}
		}
    }
}
