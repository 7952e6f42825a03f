/*
 * Runs the NQueueCmd executable as a separate process and checks its exit code and the work queue
 * it leaves. The fixture creates one host, one host instance, one job definition and one job
 * instance once for all tests, and deletes them after the last test. The host instance is named
 * for this machine, so the plain command finds a server able to run the job.
 */
using System;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;
using NQueue.DataServices;
using NQueue.Entities;

namespace NQueue.UnitTests
{
    [TestFixture]
    public class NQueueCmdTest
    {
        private Host _testHost;
        private HostInstance _testHostInstance;
        private JobDefinition _testJobDef;
        private JobInstance _testJobInstance;

        [OneTimeSetUp]
        public void MyClassInitialize()
        {
            _testHost = DBHost.InsertHost("TestHost " + Guid.NewGuid());
            // Environment.MachineName makes this machine the host instance's server, which the
            // success case relies on.
            _testHostInstance = DBHostInstance.InsertHostInstance(_testHost.HostID, Environment.MachineName);
            _testJobDef = DBJobDefinition.InsertJobDefinition("Job def " + Guid.NewGuid(), "JobDesc", typeof(TestJobType).Assembly.FullName, typeof(TestJobType).FullName, "");
            // The job instance name has no spaces, so it reaches the command as a single argument.
            _testJobInstance = DBJobInstance.InsertJobInstance(_testJobDef.JobDefinitionID, "Job-inst-" + Guid.NewGuid(), _testHost.HostID, new TimeSpan(0, 15, 0), "", false);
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
        public void EnqueuesTheNamedJobInstance()
        {
            // Exit code 0 with exactly one work item in state New means the command enqueued the
            // job and nothing ran it.
            Assert.AreEqual(0, RunNQueueCmd(_testJobInstance.JobInstanceName));
            var items = DBWorkLogReader.GetWorkQueueForJobInstance(_testJobInstance.JobInstanceID);
            Assert.AreEqual(1, items.Count);
            Assert.AreEqual(WorkItemStatus.New, items[0].WorkItemStatus);
            // The work item is deleted directly so that the other test's expectation of an empty
            // queue holds whatever order the tests run in.
            Common.ExecuteNonQuery("delete from WorkQueue where JobInstanceID = " + _testJobInstance.JobInstanceID);
        }

        [Test]
        public void RefusesAServerWithoutAHostInstanceForTheJob()
        {
            // The space splits this into a second argument naming a server. That server has no
            // host instance, so the test expects exit code 1 and no work item.
            Assert.AreEqual(1, RunNQueueCmd(_testJobInstance.JobInstanceName + " OtherServer"));
            Assert.AreEqual(0, DBWorkLogReader.GetWorkQueueForJobInstance(_testJobInstance.JobInstanceID).Count);
        }

        /// <summary>Runs NQueueCmd.exe from its own build folder, with its own configuration, as a user does.</summary>
        private static int RunNQueueCmd(string arguments)
        {
            var testDirectory = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
            // The path climbs four folders from the test directory and reuses the test directory's
            // own folder name beneath NQueueCmd's bin folder.
            var exe = Path.Combine(testDirectory.FullName, "..", "..", "..", "..", "NQueueCmd", "bin", testDirectory.Name, "net48", "NQueueCmd.exe");
            // Only the exe path is quoted, which keeps spaces in the path intact. The arguments
            // are appended unquoted, so spaces in them separate arguments.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // Output is read to the end before waiting, so the child cannot block on a full
                // redirected output pipe while the test waits for it to exit.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
