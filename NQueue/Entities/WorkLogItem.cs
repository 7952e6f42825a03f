/*
 * Records one log entry about a work item: a GUID key, the work item's ID, the log type, the time,
 * a status description and an exception stack trace. The static IntToWorkLogType turns the integer
 * codes 1 to 3 into WorkLogTypes values; any other code throws.
 */
using System;
using NQueue.Client.Entities;

namespace NQueue.Entities
{
    public class WorkLogItem
    {
        #region private fields

        private Guid _workLogItemID;
        private Int64 _workItemID;
        /// <summary>
        /// WorkLogTypes comes from NQueue.Client.Entities, not from this namespace.
        /// </summary>
        private WorkLogTypes _workLogType;
        private DateTime _logTime;
        private String _statusDescription;
        private String _exceptionStackTrace;

        #endregion

        #region public properties

        public Guid WorkLogItemID  
        {
            get { return _workLogItemID; }
            set { _workLogItemID = value; }
        }

        public Int64 WorkItemID  
        {
            get { return _workItemID; }
            set { _workItemID = value; }
        }

        public WorkLogTypes WorkLogType
        {
            get { return _workLogType; }
            set { _workLogType = value; }
        }

        public DateTime LogTime
        {
            get { return _logTime; }
            set { _logTime = value; }
        }

        public String StatusDescription
        {
            get { return _statusDescription; }
            set { _statusDescription = value; }
        }

        public String ExceptionStackTrace
        {
            get { return _exceptionStackTrace; }
            set { _exceptionStackTrace = value; }
        }

        #endregion

        #region public static methods

        /// <summary>
        /// Maps 1, 2 and 3 to Information, Warning and Error. Any other integer, such as 0 or 4,
        /// throws InvalidOperationException. Unlike JobInstance.ConvertStateIDToState, the message
        /// here does not include the rejected value, so a caller that needs it has to log it
        /// separately.
        /// </summary>
        public static WorkLogTypes IntToWorkLogType(Int32 workLogTypeID)
        {
            switch (workLogTypeID)
            {
                case 1:
                    return WorkLogTypes.Information;
                case 2:
                    return WorkLogTypes.Warning;
                case 3:
                    return WorkLogTypes.Error;

                default:
                    throw new InvalidOperationException("Did not recognise work log type for int");
            }
        }
        #endregion
    }
}
