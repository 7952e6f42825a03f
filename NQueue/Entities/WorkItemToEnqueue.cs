/*
 * Carries a request to queue a job instance for execution at a given time, with optional
 * server-affinity text. The only constructor takes the job instance ID and the execution date, so
 * both are supplied whenever an object is created. ServerAffinity stays null until it is set.
 */
using System;

namespace NQueue.Entities
{
    public class WorkItemToEnqueue
    {
        #region private fields

        private String _serverAffinity;
        private Int32 _jobInstanceID;
        private DateTime _dateToExecute;


        #endregion
        #region public properties

        public string ServerAffinity
        {
            get { return _serverAffinity; }
            set { _serverAffinity = value; }
        }


        public int JobInstanceID
        {
            get { return _jobInstanceID; }
            set { _jobInstanceID = value; }
        }


        public DateTime DateToExecute
        {
            get { return _dateToExecute; }
            set { _dateToExecute = value; }
        }

        #endregion

        #region ctor

        public WorkItemToEnqueue(Int32 jobInstanceID, DateTime dateToExecute)
        {
            _jobInstanceID = jobInstanceID;
            _dateToExecute = dateToExecute;
        }



        #endregion
    }
}
