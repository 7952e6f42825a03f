using System;
using NUnit.Framework;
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
                JobDequeuer.Execute(_testHostInstance.HostInstanceID);
                for (var i = 0; i < 6; i++)
                    DBWorkQueue.EnqueueWorkItem(_testJobInstance.JobInstanceID, _dateInPast);
                for (var i = 0; i < 6; i++)
                    JobDequeuer.Execute(_testHostInstance.HostInstanceID);

                var sql = string.Format("select count(*) from WorkQueue where HostInstanceID = {0} and WorkItemStatusID = 3", _testHostInstance.HostInstanceID);
                Assert.AreEqual(7, Common.ExecuteScalarInt(sql));
            }
            finally
            {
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
    }
}
