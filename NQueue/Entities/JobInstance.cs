/*
 * Describes one configured instance of a job definition: its name, owning host, parameters,
 * time-to-live, singleton flag and state. The static ConvertStateIDToState turns an integer state
 * code into a JobInstanceStates value, using the same 1 to 3 numbering the enum declares. ToString
 * shows only the instance name.
 */
using System;

namespace NQueue.Entities
{
    public class JobInstance
    {
        #region private fields

        private Int32 _jobDefinitionID;
        private String _jobName;
        private Int32 _jobInstanceID;
        private String _jobInstanceName;
        private Int32 _hostID;
        /// <summary>
        /// Stays at TimeSpan.Zero until assigned.
        /// </summary>
        private TimeSpan _instanceTTLTimeSpan;
        private String _jobParameters;
        private JobInstanceStates _jobInstanceState;
        private Boolean _isSingleton;

        #endregion

        #region public properties

        public Int32 JobDefinitionID
        {
            get { return _jobDefinitionID; }
            set { _jobDefinitionID = value; }
        }

        public String JobName
        {
            get { return _jobName; }
            set { _jobName = value; }
        }

        public Int32 JobInstanceID
        {
            get { return _jobInstanceID; }
            set { _jobInstanceID = value; }
        }

        public String JobInstanceName
        {
            get { return _jobInstanceName; }
            set { _jobInstanceName = value; }
        }

        public Int32 HostID
        {
            get { return _hostID; }
            set { _hostID = value; }
        }

        public TimeSpan InstanceTTLTimeSpan
        {
            get { return _instanceTTLTimeSpan; }
            set { _instanceTTLTimeSpan = value; }
        }

        public String JobParameters
        {
            get { return _jobParameters; }
            set { _jobParameters = value; }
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

        #endregion

        #region public static methods

        /// <summary>
        /// Maps 1, 2 and 3 to Enabled, Disabled and Paused, matching the enum's explicit values.
        /// Any other code, such as 0 or 4, throws InvalidOperationException, with the rejected
        /// number in the message. A plain cast to the enum would accept such values without any
        /// error.
        /// </summary>
        public static JobInstanceStates ConvertStateIDToState(int jobInstanceStateID)
        {
            switch (jobInstanceStateID)
            {
                case 1:
                    return JobInstanceStates.Enabled;
                case 2:
                    return JobInstanceStates.Disabled;
                case 3:
                    return JobInstanceStates.Paused;
                default:
                    throw new InvalidOperationException("Unrecognised job instance state ID: " + jobInstanceStateID.ToString());
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Returns null when no instance name has been assigned.
        /// </summary>
        public override String ToString()
        {
            return JobInstanceName;
        }


        #endregion
    }
}
