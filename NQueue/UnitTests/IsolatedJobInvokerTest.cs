/*
 * Runs job classes from this test assembly through IsolatedJobInvoker and expects
 * ExecutionResults.Success, once without and once with a job configuration file. Each
 * DequeuedWorkItem is filled by hand rather than dequeued.
 */
using NUnit.Framework;
using NQueue.BusinessServices.Jobs;
using NQueue.Client;
using NQueue.Client.DataServices;
using NQueue.Client.LoggingStrategies;
using NQueue.DataServices;
using NQueue.Entities;

namespace NQueue.UnitTests
{
    [TestFixture]
    public class IsolatedJobInvokerTest
    {
        /// <summary>
        /// Make sure this unit test has the correct config setting
        /// </summary>
        [Test]
        public void ExecuteJobTest()
        {
            var jobInvoker = new IsolatedJobInvoker();
            var dequeuedWorkItem = new DequeuedWorkItem();
            // The job type is given as the assembly's full name plus the class's full name, both
            // read from this assembly by reflection, so they follow any rename of the test types.
            dequeuedWorkItem.JobAssemblyStrongName = typeof (IsolatedJobInvokerTest).Assembly.FullName;
            dequeuedWorkItem.JobClassType = typeof (TestJobType).FullName;
            // The IDs and the name are fixed values; the test does not create matching database
            // rows.
            dequeuedWorkItem.JobDefinitionID = 1;
            dequeuedWorkItem.JobInstanceID = 1;
            dequeuedWorkItem.JobName = "Test Job Name";
            var expectedResult = ExecutionResults.Success;
            var actualResult = jobInvoker.ExecuteJob(dequeuedWorkItem, new DebugLoggingStrategy());
            Assert.AreEqual(expectedResult, actualResult, "NQueue.BusinessServices.Jobs.IsolatedJobInvoker.ExecuteJob did not return the expected value.");
        }

        [Test]
        public void ExecuteJobTestConfigFile()
        {
            var jobInvoker = new IsolatedJobInvoker();
            var dequeuedWorkItem = new DequeuedWorkItem();
            dequeuedWorkItem.JobAssemblyStrongName = typeof(IsolatedJobInvokerTest).Assembly.FullName;
            dequeuedWorkItem.JobClassType = typeof(TestJobTypeConfigFile).FullName;
            dequeuedWorkItem.JobDefinitionID = 1;
            dequeuedWorkItem.JobInstanceID = 1;
            dequeuedWorkItem.JobName = "Test Job Name";
            // A relative path, so whether the file is found depends on the directory it is
            // resolved against when the test runs.
            dequeuedWorkItem.JobConfigFile = @"../../TestBatchJobConfiguration.dll.config";
            var expectedResult = ExecutionResults.Success;
            var actualResult = jobInvoker.ExecuteJob(dequeuedWorkItem, new DebugLoggingStrategy());
            Assert.AreEqual(expectedResult, actualResult, "NQueue.BusinessServices.Jobs.IsolatedJobInvoker.ExecuteJob did not return the expected value.");
        }
    }
}
