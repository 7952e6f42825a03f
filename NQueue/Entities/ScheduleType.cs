/*
 * Describes a kind of schedule along with its processing bookkeeping. It records whether the type
 * is being processed, when it was last processed and when it is next due, which host instance is
 * processing it, and the strong name and class name of its implementing type. ToString shows only
 * the name.
 */
using System;

namespace NQueue.Entities
{
    public class ScheduleType
    {
        #region private fields

        private Int32 _scheduleTypeID;
        private String _scheduleTypeName;
        private Boolean _currentlyProcessing;
        /// <summary>
        /// LastProcessed and NextProcessDue are nullable. Null means no processing time or due time
        /// is recorded, rather than a value such as DateTime.MinValue.
        /// </summary>
        private DateTime? _lastProcessed;
        private DateTime? _nextProcessDue;
        /// <summary>
        /// Null when no processing host instance is recorded.
        /// </summary>
        private Int32? _processingHostInstanceID;
        /// <summary>
        /// The strong name and class name are kept as plain strings, like the assembly and class
        /// fields on JobDefinition.
        /// </summary>
        private String _scheduleTypeStrongName;
        private String _scheduleTypeClassName;

        #endregion

        #region public properties

        public Int32 ScheduleTypeID
        {
            get { return _scheduleTypeID; }
            set { _scheduleTypeID = value; }
        }

        public String ScheduleTypeName
        {
            get { return _scheduleTypeName; }
            set { _scheduleTypeName = value; }
        }

        public Boolean CurrentlyProcessing
        {
            get { return _currentlyProcessing; }
            set { _currentlyProcessing = value; }
        }

        public DateTime? LastProcessed
        {
            get { return _lastProcessed; }
            set { _lastProcessed = value; }
        }

        public DateTime? NextProcessDue
        {
            get { return _nextProcessDue; }
            set { _nextProcessDue = value; }
        }

        public Int32? ProcessingHostInstanceID
        {
            get { return _processingHostInstanceID; }
            set { _processingHostInstanceID = value; }
        }

        public String ScheduleTypeStrongName
        {
            get { return _scheduleTypeStrongName; }
            set { _scheduleTypeStrongName = value; }
        }

        public String ScheduleTypeClassName
        {
            get { return _scheduleTypeClassName; }
            set { _scheduleTypeClassName = value; }
        }
        #endregion

        #region public methods

        public override String ToString()
        {
            return ScheduleTypeName;
        }

        #endregion

    }
}
