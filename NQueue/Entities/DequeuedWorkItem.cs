/*
 * Holds one work item's data together with details of the job definition and job instance it
 * belongs to, as a single flat object of settable properties. Each property reads and writes its
 * own field, except JobName, which puts a placeholder in place of a missing name. Numbers and
 * flags start at zero and false, and strings at null, until a caller assigns them.
 */
using System;

namespace NQueue.Entities
{
    public class DequeuedWorkItem
    {
        #region private fields

        private Int32 _jobDefinitionId;
        private Int32 _jobInstanceID;
        private String _jobName;
        private String _jobAssemblyStrongName;
        private String _jobClassType;
        private String _jobConfigurationFile;

        /// <summary>
        /// Declared as Int64, the same width as WorkQueueItem.WorkItemID, so an ID copied between
        /// the two types is not narrowed.
        /// </summary>
        private Int64 _workItemID;
        private String _jobParameters;
        private String _jobInstanceName;
        private JobInstanceStates _jobInstanceState;
        private Boolean _isSingleton;
        /// <summary>
        /// Stays at TimeSpan.Zero if never assigned.
        /// </summary>
        private TimeSpan _instanceTTLTimeSpan;

        #endregion

        #region public properties

        public String JobInstanceName
        {
            get { return _jobInstanceName; }
            set { _jobInstanceName = value; }
        }


        public String JobParameters
        {
            get { return _jobParameters; }
            set { _jobParameters = value; }
        }

        public Int64 WorkItemID
        {
            get { return _workItemID; }
            set { _workItemID = value; }
        }

        public int JobDefinitionID
        {
            get { return _jobDefinitionId; }
            set { _jobDefinitionId = value; }
        }

        public String JobName
        {
            // When no name has been set, the getter returns the four-character text NULL instead
            // of a null reference. This keeps formatting or concatenating JobName from meeting a
            // null. An empty string is returned unchanged.
            get { return _jobName ?? "NULL"; }
            set { _jobName = value;}
        }

        public String JobAssemblyStrongName
        {
            get { return _jobAssemblyStrongName; }
            set { _jobAssemblyStrongName = value;}
        }

        public String JobClassType
        {
            get { return _jobClassType; }
            set { _jobClassType = value;}
        }

        public string JobConfigFile
        {
            get { return _jobConfigurationFile; }
            set { _jobConfigurationFile = value; }
        }        

        public Int32 JobInstanceID
        {
            get { return _jobInstanceID; }
            set { _jobInstanceID = value; }
        }

        public JobInstanceStates JobInstanceState
        {
            get { return _jobInstanceState; }
            set { _jobInstanceState = value; }
        }

        public Boolean IsSingleton
        {
            get { return _isSingleton; }
            set { _isSingleton = value; }
        }

        public TimeSpan InstanceTTLTimeSpan
        {
            get { return _instanceTTLTimeSpan; }
            set { _instanceTTLTimeSpan = value; }
        }

        #endregion
    }
}
