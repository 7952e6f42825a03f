/*
 * Checks two administration rules against the database: a host cannot be deleted while it still
 * has host instances, and a job instance inserted with a parameters object runs with that same
 * object. Each test creates its rows under Guid-suffixed names, so reruns and other fixtures do
 * not collide.
 */
using System;
using NUnit.Framework;
using NQueue.BusinessServices.Jobs;
using NQueue.DataServices;
using NQueue.Entities;

namespace NQueue.UnitTests
{
    [TestFixture]
    public class AdministrationTest
    {
        [Test]
        public void DeleteHostRefusedWhileItHasInstances()
        {
            var host = DBHost.InsertHost("TestHost " + Guid.NewGuid());
            var hostInstance = DBHostInstance.InsertHostInstance(host.HostID, "Server " + Guid.NewGuid());
            var manager = new HostManager(host);

            // The test expects the refusal as an InvalidOperationException, and the next assertion
            // checks that the refusal left the host row in place.
            Assert.Throws<InvalidOperationException>(() => manager.DeleteHost());
            Assert.IsTrue(HostManager.GetAllHosts().Exists(h => h.HostID == host.HostID));

            // With its only host instance removed, the same manager is expected to delete the
            // host.
            new HostInstanceManager(hostInstance).Delete();
            manager.DeleteHost();
            Assert.IsFalse(HostManager.GetAllHosts().Exists(h => h.HostID == host.HostID));
        }

        [Test]
        public void JobInstanceRunsWithTheParametersObjectItWasInsertedWith()
        {
            var host = DBHost.InsertHost("TestHost " + Guid.NewGuid());
            var hostInstance = DBHostInstance.InsertHostInstance(host.HostID, "Server " + Guid.NewGuid());
            var jobDef = DBJobDefinition.InsertJobDefinition("Job def " + Guid.NewGuid(), "JobDesc", typeof(ParameteredJobType).Assembly.FullName, typeof(ParameteredJobType).FullName, "");
            // JobManager.InsertJobInstance takes a parameters object, unlike
            // DBJobInstance.InsertJobInstance, which takes a string.
            JobManager.InsertJobInstance(jobDef.JobDefinitionID, "Job inst" + Guid.NewGuid(), host.HostID, new TimeSpan(0, 15, 0),
                new ParameteredJobTypeParameters { Param1 = 7, Param2 = 7 }, false);
            // Index 0 is this test's instance because the job definition was created just above
            // and has no other instances.
            var jobInstance = JobManager.GetAllJobInstances(jobDef.JobDefinitionID)[0];
            try
            {
                JobManager.EnqueueJobInstanceNow(jobInstance.JobInstanceID);
                // The item enqueued just before is dequeued and run here on the test's host
                // instance.
                JobDequeuer.Execute(hostInstance.HostInstanceID);

                // ParameteredJobType succeeds only when it sees both parameters, equal
                Assert.AreEqual(WorkItemStatus.Completed, DBWorkLogReader.GetWorkQueueForJobInstance(jobInstance.JobInstanceID)[0].WorkItemStatus);
            }
            finally
            {
                // Rows are removed in reverse order of creation: the job instance before its
                // definition, and the host instance before its host.
                JobManager.DeleteJobInstance(jobInstance);
                DBJobDefinition.DeleteJobDefinition(jobDef.JobDefinitionID);
                DBHostInstance.DeleteHostInstance(hostInstance.HostInstanceID);
                DBHost.DeleteHost(host.HostID);
            }
        }
    }
}
