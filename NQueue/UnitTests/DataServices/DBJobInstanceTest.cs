/*
 * Exercises job instance storage and its schedules against a live database. A host and host
 * instance are created once for the fixture and removed at the end. Each test creates its own job
 * definition and instance inside nested try/finally blocks, so the instance is deleted before its
 * definition even when an assert fails. Names carry fresh GUIDs, so counts and lookups are not
 * disturbed by rows left by other runs.
 */
using System;
using NQueue.DataServices;
using NQueue.Entities;
using NUnit.Framework;

namespace NQueue.UnitTests.DataServices
{
    [TestFixture]
    public class DBJobInstanceTest
    {
        /// <summary>
        /// Shared by all tests; set in MyClassInitialize and read by every instance insert, which
        /// passes its HostID.
        /// </summary>
        private Host _testHost;
        /// <summary>
        /// No test in this fixture reads it; teardown deletes it by its ID before the host it
        /// belongs to.
        /// </summary>
        private HostInstance _testHostInstance;

        [OneTimeSetUp]
        public void MyClassInitialize()
        {
            var hostName = "TestHost " + Guid.NewGuid();
            var hostInstanceName = "Server " + Guid.NewGuid();
            _testHost = DBHost.InsertHost(hostName);
            // The host instance takes the host's ID, so the host must be inserted first.
            _testHostInstance = DBHostInstance.InsertHostInstance(_testHost.HostID, hostInstanceName);
        }

        [OneTimeTearDown]
        public void MyClassCleanup()
        {
            // Teardown runs in reverse creation order: the host instance goes before the host it
            // references.
            DBHostInstance.DeleteHostInstance(_testHostInstance.HostInstanceID);
            DBHost.DeleteHost(_testHost.HostID);
        }

        [Test]
        public void DeleteJobInstanceTest()
        {
            var jobName = "Job def " + Guid.NewGuid();
            var instName = "Job inst" + Guid.NewGuid();
            // A GUID prefix keeps the parameter value unique per run, and the repeated text makes
            // it long, so the test stores and deletes an instance that has a long parameter
            // string.
            var jobParams = Guid.NewGuid() + "JobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParams";
            var jobDef = DBJobDefinition.InsertJobDefinition(jobName, "JobDesc", "JobAsmSN", "JobCT", "JobConfigFile");
            try
            {
                var jobInstCount = DBJobInstance.GetAllJobInstances().Count;
                // TimeSpan(1, 15, 00) is a time to live of 1 hour 15 minutes; the final false is
                // the singleton flag, the value IsSingleton is compared against in the get test.
                var jobInstance = DBJobInstance.InsertJobInstance(jobDef.JobDefinitionID, instName, _testHost.HostID, new TimeSpan(1, 15, 00), jobParams, false);
                DBJobInstance.DeleteJobInstance(jobInstance.JobInstanceID);
                var endJobInstCount = DBJobInstance.GetAllJobInstances().Count;
                // Equal counts show that the delete removed exactly the row the insert added,
                // provided no other writer touches job instances in between.
                Assert.AreEqual(jobInstCount, endJobInstCount);
            }
            finally
            {
                DBJobDefinition.DeleteJobDefinition(jobDef.JobDefinitionID);
            }
        }

        [Test]
        public void GetJobInstanceTest()
        {
            var jobName = "Job def " + Guid.NewGuid();
            var instName = "Job inst" + Guid.NewGuid();
            // As in the delete test, a long GUID-prefixed value; AssertJobInstancesAreEqual then
            // checks that it comes back unchanged in full.
            var jobParams = Guid.NewGuid() + "JobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParams";
            var jobDef = DBJobDefinition.InsertJobDefinition(jobName, "JobDesc", "JobAsmSN", "JobCT", "JobConfigFile");
            try
            {
                var expectedJobInstance = DBJobInstance.InsertJobInstance(jobDef.JobDefinitionID, instName, _testHost.HostID, new TimeSpan(1, 15, 00), jobParams, false);
                try
                {
                    // Reads the row back by ID; the comparison covers each field the insert set,
                    // plus JobName, which must equal the name given to InsertJobDefinition and not
                    // anything passed to the instance insert.
                    var actualJobInstance = DBJobInstance.GetJobInstance(expectedJobInstance.JobInstanceID);
                    AssertJobInstancesAreEqual(expectedJobInstance, actualJobInstance, jobName);

                    // The definition was created fresh in this test, so filtering by its ID must
                    // return exactly the one instance just inserted.
                    var jobInstances = DBJobInstance.GetAllJobInstances(jobDef.JobDefinitionID);
                    Assert.AreEqual(1, jobInstances.Count);
                    AssertJobInstancesAreEqual(expectedJobInstance, jobInstances[0], jobName);
                }
                finally
                {
                    // This inner finally deletes the instance before the outer one deletes its
                    // definition, so cleanup follows reverse creation order.
                    DBJobInstance.DeleteJobInstance(expectedJobInstance.JobInstanceID);
                }
            }
            finally
            {
                DBJobDefinition.DeleteJobDefinition(jobDef.JobDefinitionID);
            }
        }

        [Test]
        public void TestJobInstanceSchedules()
        {
            var jobName = "Job def " + Guid.NewGuid();
            var instName = "Job inst" + Guid.NewGuid();
            var jobParams = Guid.NewGuid() + "JobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParams";
            var jobDef = DBJobDefinition.InsertJobDefinition(jobName, "JobDesc", "JobAsmSN", "JobCT", "JobConfigFile");
            try
            {
                var jobInstance = DBJobInstance.InsertJobInstance(jobDef.JobDefinitionID, instName, _testHost.HostID, new TimeSpan(1, 15, 00), jobParams, false);
                try
                {
                    // A new instance starts with no schedules, so the later count of 1 can only
                    // come from the insert below.
                    var instanceSchedules = DBJobInstance.GetJobInstanceSchedulesForJobInstance(jobInstance.JobInstanceID);
                    Assert.AreEqual(0, instanceSchedules.Count);
                    // The same schedule type ID is used for the insert and for both type-wide
                    // counts.
                    const int scheduleTypeID = 1;

                    // Other instances may already hold schedules of this type, so the test records
                    // a baseline and checks relative changes: with a baseline of n, the count must
                    // be n + 1 after the insert and n again after the delete.
                    var initialInstanceSchedCount = DBJobInstance.GetJobInstanceSchedulesForScheduleType(scheduleTypeID).Count;

                    const string scheduleParams = "SCHEDPARAMS";
                    // Returns the new schedule's ID, which is later matched against
                    // JobInstanceScheduleID and used to delete the schedule.
                    var createdInstanceScheduleID = DBJobInstance.InsertInstanceSchedule(jobInstance.JobInstanceID, scheduleTypeID, scheduleParams);

                    instanceSchedules = DBJobInstance.GetJobInstanceSchedulesForJobInstance(jobInstance.JobInstanceID);
                    Assert.AreEqual(1, instanceSchedules.Count);
                    Assert.AreEqual(jobInstance.JobInstanceID, instanceSchedules[0].JobInstanceID);
                    Assert.AreEqual(createdInstanceScheduleID, instanceSchedules[0].JobInstanceScheduleID);
                    Assert.AreEqual(scheduleParams, instanceSchedules[0].ScheduleParameters);
                    Assert.AreEqual(scheduleTypeID, instanceSchedules[0].ScheduleTypeID);
                    Assert.AreEqual(initialInstanceSchedCount + 1, DBJobInstance.GetJobInstanceSchedulesForScheduleType(scheduleTypeID).Count);

                    // Deleting the schedule must undo both views: the per-instance list goes back
                    // to empty and the per-type count back to the baseline.
                    DBJobInstance.DeleteInstanceSchedule(createdInstanceScheduleID);
                    Assert.AreEqual(0, DBJobInstance.GetJobInstanceSchedulesForJobInstance(jobInstance.JobInstanceID).Count);
                    Assert.AreEqual(initialInstanceSchedCount, DBJobInstance.GetJobInstanceSchedulesForScheduleType(scheduleTypeID).Count);
                }
                finally
                {
                    DBJobInstance.DeleteJobInstance(jobInstance.JobInstanceID);
                }
            }
            finally
            {
                DBJobDefinition.DeleteJobDefinition(jobDef.JobDefinitionID);
            }
        }

        /// <summary>
        /// Compares a stored instance with the one returned by the insert, field by field; the job
        /// name is checked against the separately passed definition name, because the test expects
        /// it to equal the definition's name, which the instance insert never received.
        /// </summary>
        private void AssertJobInstancesAreEqual(JobInstance expectedJobInstance, JobInstance actualJobInstance, string expectedJobDefName)
        {
            Assert.AreEqual(expectedJobInstance.HostID, actualJobInstance.HostID);
            // TimeSpan equality compares ticks, so the stored time to live must survive the round
            // trip exactly.
            Assert.AreEqual(expectedJobInstance.InstanceTTLTimeSpan, actualJobInstance.InstanceTTLTimeSpan);
            Assert.AreEqual(expectedJobInstance.JobDefinitionID, actualJobInstance.JobDefinitionID);
            Assert.AreEqual(expectedJobInstance.JobInstanceID, actualJobInstance.JobInstanceID);
            Assert.AreEqual(expectedJobInstance.JobInstanceName, actualJobInstance.JobInstanceName);
            Assert.AreEqual(expectedJobDefName, actualJobInstance.JobName);
            Assert.AreEqual(expectedJobInstance.JobParameters, actualJobInstance.JobParameters);
            Assert.AreEqual(expectedJobInstance.IsSingleton, actualJobInstance.IsSingleton);
            // The state is compared against the insert's returned value, so whatever state the
            // insert reports must also be what a later read returns.
            Assert.AreEqual(expectedJobInstance.JobInstanceState, actualJobInstance.JobInstanceState);
        }
    }
}
