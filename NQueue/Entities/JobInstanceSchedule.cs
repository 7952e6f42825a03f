/*
 * Links a job instance to a schedule type. It holds the parameter text for that type, the time the
 * schedule last ran and a flag marking it as just processed. The ScheduleProcessingDueResults enum
 * in the same file grades a schedule as not due, due now or overdue.
 */
using System;

namespace NQueue.Entities
{
    public class JobInstanceSchedule
    {
        #region private fields

        private Int32 _jobInstanceScheduleID;
        private Int32 _jobInstanceID;
        private Int32 _scheduleTypeID;
        private String _scheduleParameters;
        /// <summary>
        /// Nullable, so a schedule with no recorded run (null) can be told apart from one that has
        /// a real last-run time.
        /// </summary>
        private DateTime? _instanceScheduleLastRun;
        private String _scheduleTypeName;
        /// <summary>
        /// A plain flag that starts as false; nothing in this class sets or reads it.
        /// </summary>
        private Boolean _jobInstanceScheduleWasJustProcessed;

        #endregion

        #region public properties

        public Int32 JobInstanceScheduleID
        {
            get { return _jobInstanceScheduleID; }
            set { _jobInstanceScheduleID = value; }
        }

        public Int32 JobInstanceID
        {
            get { return _jobInstanceID; }
            set { _jobInstanceID = value; }
        }

        public Int32 ScheduleTypeID
        {
            get { return _scheduleTypeID; }
            set { _scheduleTypeID = value; }
        }

        public String ScheduleParameters
        {
            get { return _scheduleParameters; }
            set { _scheduleParameters = value; }
        }

        public DateTime? InstanceScheduleLastRun
        {
            get { return _instanceScheduleLastRun; }
            set { _instanceScheduleLastRun = value; }
        }

        public String ScheduleTypeName
        {
            get { return _scheduleTypeName; }
            set { _scheduleTypeName = value; }
        }

        public Boolean JobInstanceScheduleWasJustProcessed
        {
            get { return _jobInstanceScheduleWasJustProcessed; }
            set { _jobInstanceScheduleWasJustProcessed = value; }
        }

        #endregion
    }

    /// <summary>
    /// The values are explicitly 0, 1 and 2, so NotDue is also what an uninitialised variable of
    /// this type holds.
    /// </summary>
    public enum ScheduleProcessingDueResults
    {
        NotDue=0,
        DueNow=1,
        OverDue=2,
    }

}
