/*
 * Drives JobDequeuer against a live database and checks the resulting WorkQueue rows and work
 * logs. The fixture creates a host, host instance, job definition and job instance once. The first
 * two tests enqueue items for that shared instance and clear the queue in finally. The later tests
 * each build a fresh definition and instance through InsertInstance, run one item through
 * EnqueueAndExecute, and delete them again. Items are enqueued with a time one minute in the past,
 * so they are due when the dequeuer runs.
 */
using System;
using NUnit.Framework;
using NQueue.Client.DataServices;
using NQueue.Client.Entities;
using NQueue.BusinessServices.Jobs;
using NQueue.DataServices;
using NQueue.Entities;

namespace NQueue.UnitTests
{
    [TestFixture]
    public class JobDequeuerTest
    {
        private Host _testHost;
        private HostInstance _testHostInstance;
        private JobDefinition _testJobDef;
        private JobInstance _testJobInstance;
        /// <summary>
        /// Fixed at setup, one minute before setup time, so it stays in the past for the whole
        /// fixture run.
        /// </summary>
        private DateTime _dateInPast;

        [OneTimeSetUp]
        public void MyClassInitialize()
        {
            var jobParams = string.Format("<ParameteredJobTypeParameters><Param1>{0}</Param1><Param2>{1}</Param2></ParameteredJobTypeParameters>", 2, 2);
            var jobAssmStrongName = typeof(ParameteredJobType).Assembly.FullName;
            var jobClassType = typeof(ParameteredJobType).FullName;
            var jobConfigFile = @"TestBatchJobConfiguration.dll.config";
            _testHost = DBHost.InsertHost("TestHost " + Guid.NewGuid());
            _testHostInstance = DBHostInstance.InsertHostInstance(_testHost.HostID, "Server " + Guid.NewGuid());
            _testJobDef = DBJobDefinition.InsertJobDefinition("Job def " + Guid.NewGuid(), "JobDesc", jobAssmStrongName, jobClassType, jobConfigFile);
            // The last argument is false, so the shared instance is not a singleton.
            _testJobInstance = DBJobInstance.InsertJobInstance(_testJobDef.JobDefinitionID, "Job inst" + Guid.NewGuid(), _testHost.HostID, new TimeSpan(1, 15, 00), jobParams, false);
            _dateInPast = DateTime.Now.AddMinutes(-1);
        }

        [OneTimeTearDown]
        public void MyClassCleanup()
        {
            DBJobInstance.DeleteJobInstance(_testJobInstance.JobInstanceID);
            DBJobDefinition.DeleteJobDefinition(_testJobDef.JobDefinitionID);
            DBHostInstance.DeleteHostInstance(_testHostInstance.HostInstanceID);
            DBHost.DeleteHost(_testHost.HostID);
        }

        [Test]
        public void ExecuteTest()
        {
            try
            {
                DBWorkQueue.EnqueueWorkItem(_testJobInstance.JobInstanceID, _dateInPast);
                // One item and one run, then six more items and six more runs: 7 items in total,
                // all expected at status 3 for this host instance.
                JobDequeuer.Execute(_testHostInstance.HostInstanceID);
                for (var i = 0; i < 6; i++)
                    DBWorkQueue.EnqueueWorkItem(_testJobInstance.JobInstanceID, _dateInPast);
                for (var i = 0; i < 6; i++)
                    JobDequeuer.Execute(_testHostInstance.HostInstanceID);

                // Filters by host instance, so only items taken by this fixture's host instance
                // are counted.
                var sql = string.Format("select count(*) from WorkQueue where HostInstanceID = {0} and WorkItemStatusID = 3", _testHostInstance.HostInstanceID);
                Assert.AreEqual(7, Common.ExecuteScalarInt(sql));
            }
            finally
            {
                // The worklog rows are found through WorkQueue, so they must be deleted first;
                // deleting WorkQueue first would leave this subquery with nothing to match.
                Common.ExecuteNonQuery(string.Format("delete from worklog where workitemid in (select workitemid from workqueue where jobinstanceid = {0})", _testJobInstance.JobInstanceID));
                Common.ExecuteNonQuery("delete from WorkQueue where JobInstanceID = " + _testJobInstance.JobInstanceID);
            }
        }

        [Test]
        public void ExecuteServerAffinityDequeue()
        {
            try
            {
                for (var i = 0; i < 6; i++)
                    DBWorkQueue.EnqueueWorkItem(_testJobInstance.JobInstanceID, _dateInPast);
                for (var i = 0; i < 6; i++)
                    DBWorkQueue.EnqueueWorkItem(_testJobInstance.JobInstanceID, Environment.MachineName, _dateInPast);
                for (var i = 0; i < 6; i++)
                    DBWorkQueue.EnqueueWorkItem(_testJobInstance.JobInstanceID, "NonExistantServername", _dateInPast);

                // A single run: of 18 items, the 6 without a server and the 6 for this machine are
                // expected at status 3, and the 6 for the other server name stay at status 1, so
                // one Execute call can take more than one item.
                JobDequeuer.Execute(_testHostInstance.HostInstanceID);

                var sql = string.Format("select count(*) from WorkQueue where JobInstanceID = {0} and WorkItemStatusID = 3", _testJobInstance.JobInstanceID);
                Assert.AreEqual(12, Common.ExecuteScalarInt(sql));
                var sql2 = string.Format("select count(*) from WorkQueue where JobInstanceID = {0} and WorkItemStatusID = 1", _testJobInstance.JobInstanceID);
                Assert.AreEqual(6, Common.ExecuteScalarInt(sql2));
            }
            finally
            {
                Common.ExecuteNonQuery(string.Format("delete from worklog where workitemid in (select workitemid from workqueue where jobinstanceid = {0})", _testJobInstance.JobInstanceID));
                Common.ExecuteNonQuery("delete from WorkQueue where JobInstanceID = " + _testJobInstance.JobInstanceID);
            }
        }
        [Test]
        public void DisabledInstanceEndsDisabledWithoutRunning()
        {
            var instance = InsertInstance(typeof(ParameteredJobType), 2, 2, false);
            try
            {
                // The state is changed after the insert and before enqueueing, so the dequeuer
                // meets a disabled instance.
                JobManager.UpdateJobInstanceState(instance.JobInstanceID, JobInstanceStates.Disabled);
                var item = EnqueueAndExecute(instance);
                Assert.AreEqual(WorkItemStatus.Disabled, item.WorkItemStatus);
                // The absence of any log starting with "Starting job" shows that the job was never
                // started.
                Assert.IsFalse(DBWorkLogReader.GetLogsForWorkQueueItem(item.WorkItemID).Exists(l => l.StatusDescription.StartsWith("Starting job")));
            }
            finally
            {
                DeleteInstance(instance);
            }
        }

        [Test]
        public void SingletonWhoseMutexIsHeldEndsDuplicate()
        {
            var instance = InsertInstance(typeof(ParameteredJobType), 2, 2, true);
            // The mutex is taken under the instance's name for five minutes by a different server
            // name, so the dequeuer finds it held and is expected to mark the item Duplicate.
            var connectionString = NQueue.Client.DataServices.DBCommon.ReadConnectionString("cnn.NQueue");
            int? mutexID;
            Assert.IsTrue(DBMutex.ObtainMutex(connectionString, instance.JobInstanceName, "OtherServer", new TimeSpan(0, 5, 0), out mutexID));
            try
            {
                Assert.AreEqual(WorkItemStatus.Duplicate, EnqueueAndExecute(instance).WorkItemStatus);
            }
            finally
            {
                // Deleted with the same server name that obtained it.
                DBMutex.DeleteMutex(connectionString, mutexID.Value, "OtherServer");
                DeleteInstance(instance);
            }
        }

        [Test]
        public void JobThatThrowsEndsFailedWithAnErrorLogged()
        {
            // This test expects VerboseJobType to throw with Param1 = 1, while
            // WorkLogReaderGivesTheRunItemAndItsLog uses 2, 2 and expects it to complete.
            var instance = InsertInstance(typeof(VerboseJobType), 1, 2, false);
            try
            {
                var item = EnqueueAndExecute(instance);
                Assert.AreEqual(WorkItemStatus.Failed, item.WorkItemStatus);
                // The error entry must carry a non-empty stack trace that contains the job's
                // exception message.
                var error = DBWorkLogReader.GetLogsForWorkQueueItem(item.WorkItemID).Find(l => l.WorkLogType == WorkLogTypes.Error && l.ExceptionStackTrace != "");
                Assert.IsNotNull(error);
                StringAssert.Contains("ERROR exception message", error.ExceptionStackTrace);
            }
            finally
            {
                DeleteInstance(instance);
            }
        }

        [Test]
        public void WorkLogReaderGivesTheRunItemAndItsLog()
        {
            var instance = InsertInstance(typeof(VerboseJobType), 2, 2, false);
            try
            {
                var item = EnqueueAndExecute(instance);
                Assert.AreEqual(WorkItemStatus.Completed, item.WorkItemStatus);
                // The item records the host instance that ran it, here the fixture's own.
                Assert.AreEqual(_testHostInstance.HostInstanceID, item.HostInstanceID);
                Assert.IsNotNull(item.DateWorkCompleted);
                var logs = DBWorkLogReader.GetLogsForWorkQueueItem(item.WorkItemID);
                Assert.IsTrue(logs.TrueForAll(l => l.WorkItemID == item.WorkItemID));
                Assert.IsTrue(logs.Exists(l => l.WorkLogType == WorkLogTypes.Information && l.StatusDescription == "Started verbose job"));
                Assert.AreEqual(WorkLogTypes.Warning, logs.Find(l => l.StatusDescription == "Having a sleep").WorkLogType);
            }
            finally
            {
                DeleteInstance(instance);
            }
        }

        /// <summary>
        /// Builds parameter XML in the ParameteredJobTypeParameters format for whichever job type
        /// is given and passes an empty config file; each call makes its own definition, so
        /// DeleteInstance must remove both.
        /// </summary>
        private JobInstance InsertInstance(Type jobType, int param1, int param2, bool isSingleton)
        {
            var jobParams = string.Format("<ParameteredJobTypeParameters><Param1>{0}</Param1><Param2>{1}</Param2></ParameteredJobTypeParameters>", param1, param2);
            var jobDef = DBJobDefinition.InsertJobDefinition("Job def " + Guid.NewGuid(), "JobDesc", jobType.Assembly.FullName, jobType.FullName, "");
            return DBJobInstance.InsertJobInstance(jobDef.JobDefinitionID, "Job inst" + Guid.NewGuid(), _testHost.HostID, new TimeSpan(0, 15, 0), jobParams, isSingleton);
        }

        private void DeleteInstance(JobInstance instance)
        {
            DBJobInstance.DeleteJobInstance(instance.JobInstanceID);
            DBJobDefinition.DeleteJobDefinition(instance.JobDefinitionID);
        }

        /// <summary>Enqueues a work item for the instance, runs the dequeuer, and reads the item back.</summary>
        private WorkQueueItem EnqueueAndExecute(JobInstance instance)
        {
            DBWorkQueue.EnqueueWorkItem(instance.JobInstanceID, _dateInPast);
            JobDequeuer.Execute(_testHostInstance.HostInstanceID);
            // Index 0 relies on the instance being fresh from InsertInstance, so it has exactly
            // the one item just enqueued.
            return DBWorkLogReader.GetWorkQueueForJobInstance(instance.JobInstanceID)[0];
        }
    }
}
