/*
 * Checks that Scheduler.CheckAndExecuteSchedules turns a due daily schedule into a work item.
 * Setup creates a host, host instance, job definition and job instance once. The test attaches a
 * daily schedule of the first schedule type, backdates that type's LastProcessed, empties the
 * queue for the host instance, runs the scheduler and expects the next dequeued item to belong to
 * the test instance.
 */
using System;
using NUnit.Framework;
using NQueue.DataServices;
using NQueue.Entities;
using NQueue.BusinessServices.Scheduling;

namespace NQueue.UnitTests
{
    [TestFixture]
    public class SchedulerTest
    {
        private Host _testHost;
        private HostInstance _testHostInstance;
        private JobDefinition _testJobDef;
        private JobInstance _testJobInstance;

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
        public void CheckAndExecuteSchedulesTest()
        {
            var scheduleTypes = DBScheduling.GetAllScheduleTypes();
            Assert.IsTrue(scheduleTypes.Count > 0);
            var scheduleType = scheduleTypes[0];
            // The chosen type must not yet be claimed by any host instance.
            Assert.IsNull(scheduleType.ProcessingHostInstanceID);

            // Daily parameters with the EveryDay variant and a start time in the past, so the
            // schedule is already active.
            var schedParams =
                "<DailyScheduleProcessorParameters><DailyProcessVariant>EveryDay</DailyProcessVariant><EveryNDaysFrequency>0</EveryNDaysFrequency><StartDateAndTime>2008-04-22T00:30:33</StartDateAndTime></DailyScheduleProcessorParameters>";
            var instanceScheduleID = DBJobInstance.InsertInstanceSchedule(_testJobInstance.JobInstanceID, scheduleType.ScheduleTypeID, schedParams);
            try
            {
                const string updateScheduleSql = "update ScheduleTypes set LastProcessed = '{0}' where ScheduleTypeID = {1}";
                // Backdating LastProcessed by one day means at least a day has passed since this
                // type was last processed.
                var sql = string.Format(updateScheduleSql, DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd hh:mm:ss"), scheduleType.ScheduleTypeID);
                Common.ExecuteNonQuery(sql);

                // Drains every item already queued for this host instance, so the dequeue after
                // the scheduler runs can only return what the scheduler added; the loop dequeues
                // items rather than deleting them.
                while (DBWorkQueue.DequeueWorkItem(_testHostInstance.HostInstanceID) != null)
                {}

                Scheduler.CheckAndExecuteSchedules(_testHostInstance.HostInstanceID);

                var workItem = DBWorkQueue.DequeueWorkItem(_testHostInstance.HostInstanceID);
                Assert.IsNotNull(workItem);
                // The first item dequeued after the scheduler runs must belong to the test
                // instance.
                Assert.AreEqual(_testJobInstance.JobInstanceID, workItem.JobInstanceID);
            }
            finally
            {
                // Only the schedule is removed here; the job instance and the other fixture rows
                // go in the fixture teardown.
                DBJobInstance.DeleteInstanceSchedule(instanceScheduleID);
            }
        }

        /// <summary>
        /// Returns the test instance's only schedule, asserting that there is exactly one.
        /// </summary>
        private JobInstanceSchedule GetInsertedInstanceSchedule()
        {
            var jobInstanceSchedules = DBJobInstance.GetJobInstanceSchedulesForJobInstance(_testJobInstance.JobInstanceID);
            Assert.AreEqual(1, jobInstanceSchedules.Count);
            return jobInstanceSchedules[0];
        }
    }
}
