/*
 * Static facade over the job data services for defining jobs, creating and deleting job instances,
 * checking which servers may run an instance, and enqueueing instances into the work queue.
 * Name-based overloads look the instance up by name and forward to the ID-based versions. Enqueue
 * overloads without an affinity pass null.
 */
#region Using Statements
using System;
using System.Runtime.Remoting;
using System.Collections.Generic;
using NQueue.Entities;
using NQueue.DataServices;
using NQueue.Client;
#endregion

namespace NQueue.BusinessServices.Jobs
{
	public class JobManager
	{
        public static void AddJobDefinition(string jobName, string jobDescription, string jobAssemblyStrongName, string jobClassType, string jobConfigFile)
        {
            DBJobDefinition.InsertJobDefinition(jobName, jobDescription, jobAssemblyStrongName, jobClassType, jobConfigFile);
        }

        public static void DeleteJobDefinition(JobDefinition jobDefinition)
        {
            DBJobDefinition.DeleteJobDefinition(jobDefinition.JobDefinitionID);
        }

        public static void InsertJobInstance(int jobDefinitionID, string jobInstanceName, int hostID, TimeSpan instanceTTLTimeSpan, object jobParameters, bool isSingleton)
        {
            // Parameters are stored as the string SerialisationHelper produces, so the object must
            // be serialisable by it.
            string jobParametersXml = NQueue.DataServices.SerialisationHelper.SerialiseObject(jobParameters);
            DBJobInstance.InsertJobInstance(jobDefinitionID, jobInstanceName, hostID, instanceTTLTimeSpan, jobParametersXml, isSingleton);
        }

        public static void UpdateJobInstanceState(int jobInstanceID, JobInstanceStates jobInstanceState)
        {
            DBJobInstance.UpdateJobInstanceState(jobInstanceID, jobInstanceState);
        }

        public static void DeleteJobInstance(JobInstance jobInstance)
        {
            DBJobInstance.DeleteJobInstance(jobInstance.JobInstanceID);
        }

        public static Job GetJobObject(int jobDefinitionID)
        {
            JobDefinition definition = DBJobDefinition.GetJobDefinition(jobDefinitionID);
            // Creates the job in the current AppDomain, unlike IsolatedJobInvoker. The cast fails
            // if the configured type is not a Job.
            ObjectHandle handle = Activator.CreateInstance(definition.JobAssemblyStrongName, definition.JobClassType);

            return (Job)handle.Unwrap();
        }

        public static bool CanJobInstanceExecuteOnServer(string jobInstanceName, string serverName)
        {
            JobInstance instance = DBJobInstance.GetJobInstance(jobInstanceName);
            // Resolves the name to an instance, then the ID overload loads that same instance
            // again by its ID.
            return CanJobInstanceExecuteOnServer(instance.JobInstanceID, serverName);
        }

        public static bool CanJobInstanceExecuteOnServer(int jobInstanceID, string serverName)
        {
            //returns true if the server specified can execute
            //the specified job instance.

            serverName = serverName.Trim().ToLower();

            JobInstance instance = DBJobInstance.GetJobInstance(jobInstanceID);

            // Matching ignores case and surrounding whitespace, so " WEB01 " matches a stored
            // "web01". The first match returns true. A host with no instances, or none on this
            // server, yields false.
            foreach (HostInstance hostInstance in DBHostInstance.GetAllHostInstances(instance.HostID))
            {
                if (serverName == hostInstance.ServerName.Trim().ToLower())
                {
                    return true;
                }
            }

            return false;
        }

        public static int GetJobInstanceStateID(int jobInstanceID)
        {
            JobInstance instance = DBJobInstance.GetJobInstance(jobInstanceID);
            return (int)instance.JobInstanceState;
        }

        public static void EnqueueJobInstanceNow(int jobInstanceID)
        {
            EnqueueJobInstanceNow(jobInstanceID, null);
        }

        public static void EnqueueJobInstanceNow(int jobInstanceID, string serverAffinity)
        {
            // Enqueues the item for the current local time. A null serverAffinity is passed
            // unchanged to DBWorkQueue. JobDequeuer later dequeues items by host instance ID and
            // machine name.
            DBWorkQueue.EnqueueWorkItem(jobInstanceID, serverAffinity, DateTime.Now);
        }

        public static void EnqueueJobInstanceNow(string jobInstanceName)
        {
            EnqueueJobInstanceNow(jobInstanceName, null);
        }

        public static void EnqueueJobInstanceNow(string jobInstanceName, string serverAffinity)
        {
            JobInstance instance = DBJobInstance.GetJobInstance(jobInstanceName);
            // The name lookup costs one extra query before the ID-based enqueue.
            EnqueueJobInstanceNow(instance.JobInstanceID, serverAffinity);
        }

        public static List<JobInstance> GetAllJobInstances()
        {
            return DBJobInstance.GetAllJobInstances();
        }

        public static List<JobInstance> GetAllJobInstances(int jobDefinitionID)
        {
            return DBJobInstance.GetAllJobInstances(jobDefinitionID);
        }

        public static List<JobDefinition> GetAllJobDefinitions()
        {
            return DBJobDefinition.GetAllJobDefinitions();
        }

        public static List<JobInstanceSchedule> GetSchedulesForInstance(JobInstance instance)
        {
            // Only the instance's ID is used; the passed object's other fields are ignored.
            return DBJobInstance.GetJobInstanceSchedulesForJobInstance(instance.JobInstanceID);
        }
	}
}
