/*
 * Represents one work item as it moves through the queue. It records which job instance it runs,
 * which host instance holds it, its server affinity, a set of timestamps from enqueue to
 * completion, and its WorkItemStatus. GetStatusFromInt turns an integer status code into the enum
 * and throws for codes outside 1 to 8.
 */
using System;

namespace NQueue.Entities
{
    public class WorkQueueItem
    {
        #region private fields

        private Int64 _workItemID;
        /// <summary>
        /// Starts at 0 until assigned.
        /// </summary>
        private Int32 _hostInstanceID;
        private Int32 _jobInstanceID;
        private String _serverAffinity;
        /// <summary>
        /// DateEnqueued and DateToExecute are not nullable. The dequeue, expiry and completion
        /// times below are nullable, so null there marks a step with no time recorded.
        /// </summary>
        private DateTime _dateEnqueued;
        private DateTime _dateToExecute;
        private DateTime? _dateDequeued;
        private DateTime? _dateToExpire;
        private DateTime? _dateWorkCompleted;
        /// <summary>
        /// Holds 0 until assigned, which is none of the named members, since they begin at 1.
        /// </summary>
        private WorkItemStatus _workItemStatus;

        #endregion
        #region public properties

        public long WorkItemID  
        {
            get { return _workItemID; }
            set { _workItemID = value; }
        }

        public int HostInstanceID
        {
            get { return _hostInstanceID; }
            set { _hostInstanceID = value; }
        }

        public int JobInstanceID
        {
            get { return _jobInstanceID; }
            set { _jobInstanceID = value; }
        }

        public string ServerAffinity
        {
            get { return _serverAffinity; }
            set { _serverAffinity = value; }
        }

        public DateTime DateEnqueued
        {
            get { return _dateEnqueued; }
            set { _dateEnqueued = value; }
        }


        public DateTime DateToExecute
        {
            get { return _dateToExecute; }
            set { _dateToExecute = value; }
        }

        public DateTime? DateDequeued
        {
            get { return _dateDequeued; }
            set { _dateDequeued = value; }
        }

        public DateTime? DateToExpire
        {
            get { return _dateToExpire; }
            set { _dateToExpire = value; }
        }

        public DateTime? DateWorkCompleted
        {
            get { return _dateWorkCompleted; }
            set { _dateWorkCompleted = value; }
        }

        public WorkItemStatus WorkItemStatus
        {
            get { return _workItemStatus; }
            set { _workItemStatus = value; }
        }

        #endregion

        #region static methods

        /// <summary>
        /// Maps 1 through 8 onto New, Processing, Completed, Failed, Expired, TimedOut, Duplicate
        /// and Disabled, the same numbers WorkItemStatus declares. Any other value, such as 0 or 9,
        /// throws InvalidOperationException. The message does not include the value that was
        /// rejected.
        /// </summary>
        public static WorkItemStatus GetStatusFromInt(int statusID)
        {
            switch (statusID)
            {
                case 1:
                    return WorkItemStatus.New;
                case 2:
                    return WorkItemStatus.Processing;
                case 3:
                    return WorkItemStatus.Completed;
                case 4:
                    return WorkItemStatus.Failed;
                case 5:
                    return WorkItemStatus.Expired;
                case 6:
                    return WorkItemStatus.TimedOut;
                case 7:
                    return WorkItemStatus.Duplicate;
                case 8:
                    return WorkItemStatus.Disabled;
                default:
                    throw new InvalidOperationException("Did not recognised status value for int");   
            }

        }

        #endregion

        #region ctor

        /// <summary>
        /// Leaves every field at its default: zero IDs, null strings, DateTime.MinValue for the two
        /// non-nullable dates, null for the nullable ones, and a status of 0.
        /// </summary>
        public WorkQueueItem()
        {
        }

        #endregion
    }
}
