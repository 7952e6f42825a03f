/*
 * Runs one dequeued work item inside a new AppDomain, so the job's assemblies and configuration
 * load apart from the host and are discarded afterwards. On success it records the job's result in
 * the work queue; any exception propagates to the caller after the domain is unloaded.
 */
#region using statements
using System;
using System.IO;
using System.Diagnostics;
using NQueue.Entities;
using NQueue.DataServices;
using NQueue.Client;
using NQueue.Client.LoggingStrategies;
#endregion

namespace NQueue.BusinessServices.Jobs
{
    public class IsolatedJobInvoker
    {
        public ExecutionResults ExecuteJob(NQueue.Entities.DequeuedWorkItem job, IExecutionLoggingStrategy loggingStrategy)
        {
            AppDomainSetup currentSetup = AppDomain.CurrentDomain.SetupInformation;
            AppDomainSetup newSetup = new AppDomainSetup();
            newSetup.ApplicationBase = currentSetup.ApplicationBase;
            // PrivateBinPath is a semicolon-separated list of folders under ApplicationBase that
            // the child domain probes for the job's assemblies.
            newSetup.PrivateBinPath = "bin;bin\\Debug;bin\\Release";

            if (job.JobConfigFile != null && job.JobConfigFile != String.Empty)
            {
                FileInfo f = new FileInfo(job.JobConfigFile);
                newSetup.ConfigurationFile = f.FullName;
                // A job-specific config file also adds its own directory to the probe list, so
                // assemblies placed beside the config can load. FileInfo resolves a relative path
                // against the current directory.
                newSetup.PrivateBinPath += ";" + f.Directory.FullName;
            }
            else
            {
                newSetup.ConfigurationFile = currentSetup.ConfigurationFile;
            }
            string appDomainName = job.JobName;

            AppDomain appDomain = AppDomain.CreateDomain(appDomainName, AppDomain.CurrentDomain.Evidence, newSetup);

            ExecutionContext jobExecutionContext = new ExecutionContext(loggingStrategy, job.InstanceTTLTimeSpan);

            try
            {
                Job invokedObject = (Job)appDomain.CreateInstanceAndUnwrap(job.JobAssemblyStrongName, job.JobClassType);
                ExecutionResults results = invokedObject.ExecuteJob(job.JobParameters, jobExecutionContext);

                // The item is marked complete here only on success; an exception skips this and
                // propagates once the domain is unloaded.
                DBWorkQueue.MarkWorkItemComplete(job.WorkItemID, results);

                return results;
            }
            finally
            {
                //Attempt to unload the app domain - we will use exception handling here.
                try
                {
                    Trace.WriteLine("Attempting to unload app domain");
                    // Unloading runs whether or not the job threw. An unload failure is logged
                    // rather than rethrown, so it neither replaces the job's own exception nor
                    // discards its result.
                    AppDomain.Unload(appDomain);
                    Trace.WriteLine("App domain unloaded");
                }
                catch (CannotUnloadAppDomainException ex1)
                {
                    EventLogger.LogErrorEvent("Error unloading app domain for job", ex1);
                }
            }
        }
    }
}
