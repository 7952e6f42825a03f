/*
 * Tests the schedule processors and the scheduler against the database. The host, host instance
 * and job definition are created once per fixture. The job instance is recreated before each test,
 * so each test starts with no schedules and no work items. Most tests go through Process: it
 * attaches one schedule, optionally backdates its last run, runs the matching processor directly
 * and counts the work items enqueued. Tests that check a second schedule first call
 * CreateJobInstanceAfresh, so earlier items are not counted.
 */
using System;
using System.Data.SqlClient;
using NUnit.Framework;
using NQueue.BusinessServices.Scheduling;
using NQueue.BusinessServices.Scheduling.ScheduleProcessors;
using NQueue.DataServices;
using NQueue.Entities;

namespace NQueue.UnitTests
{
    [TestFixture]
    public class ScheduleProcessorTest
    {
        private Host _testHost;
        private HostInstance _testHostInstance;
        private JobDefinition _testJobDef;
        private JobInstance _testJobInstance;

        [OneTimeSetUp]
        public void MyClassInitialize()
        {
            _testHost = DBHost.InsertHost("TestHost " + Guid.NewGuid());
            // The host instance's server name is random. The tests drive processors and the
            // scheduler directly, so nothing needs to run on this machine.
            _testHostInstance = DBHostInstance.InsertHostInstance(_testHost.HostID, "Server " + Guid.NewGuid());
            _testJobDef = DBJobDefinition.InsertJobDefinition("Job def " + Guid.NewGuid(), "JobDesc", typeof(TestJobType).Assembly.FullName, typeof(TestJobType).FullName, "");
        }

        [OneTimeTearDown]
        public void MyClassCleanup()
        {
            // The job instance is not deleted here, because the per-test TearDown already removes
            // it.
            DBJobDefinition.DeleteJobDefinition(_testJobDef.JobDefinitionID);
            DBHostInstance.DeleteHostInstance(_testHostInstance.HostInstanceID);
            DBHost.DeleteHost(_testHost.HostID);
        }

        [SetUp]
        public void CreateJobInstance()
        {
            // Replaces the field each time, so TearDown always deletes the instance that the
            // current test used.
            _testJobInstance = DBJobInstance.InsertJobInstance(_testJobDef.JobDefinitionID, "Job inst" + Guid.NewGuid(), _testHost.HostID, new TimeSpan(0, 15, 0), "", false);
        }

        [TearDown]
        public void DeleteJobInstance()
        {
            // takes its schedules and work items with it
            DBJobInstance.DeleteJobInstance(_testJobInstance.JobInstanceID);
        }

        [Test]
        public void NewMinutelyScheduleIsEnqueuedByTheScheduler()
        {
            var minutely = GetScheduleType(typeof(MinutelyScheduleProcessor));
            // Backdates the minutely schedule type's LastProcessed by two minutes before the
            // scheduler runs. The test then expects a schedule that started yesterday to be
            // enqueued.
            Common.ExecuteNonQuery("update ScheduleTypes set LastProcessed = @LastProcessed where ScheduleTypeID = @ScheduleTypeID",
                new SqlParameter("@LastProcessed", DateTime.Now.AddMinutes(-2)), new SqlParameter("@ScheduleTypeID", minutely.ScheduleTypeID));
            ScheduleManager.InsertInstanceSchedule(_testJobInstance.JobInstanceID, minutely.ScheduleTypeID,
                new MinutelyScheduleProcessor.MinutelyScheduleParameters { EveryNMinutes = 1, StartDateAndTime = DateTime.Now.AddDays(-1) });

            Scheduler.CheckAndExecuteSchedules(_testHostInstance.HostInstanceID);

            // Dequeueing for the test's host instance is expected to yield this job instance's
            // item, which shows the scheduler queued it for that host.
            var workItem = DBWorkQueue.DequeueWorkItem(_testHostInstance.HostInstanceID);
            Assert.IsNotNull(workItem);
            Assert.AreEqual(_testJobInstance.JobInstanceID, workItem.JobInstanceID);
        }

        [Test]
        public void NewEveryNDaysScheduleIsEnqueued()
        {
            // DailyScheduleProcessorParameters is not a nested type, so Process falls back to
            // DailyScheduleProcessor as the schedule type. Every 3 days from yesterday, with no
            // last run, is expected to give one item.
            Assert.AreEqual(1, Process(new DailyScheduleProcessorParameters { DailyProcessVariant = DailyScheduleProcessorParameters.DayVariant.EveryNDays, EveryNDaysFrequency = 3, StartDateAndTime = DateTime.Today.AddDays(-1) }, null));
        }

        [Test]
        public void WeeklyOnDaysOfTheWeek()
        {
            // Today's day of the week, with a start of yesterday, is expected to give one item.
            var today = new WeeklyScheduleProcessor.WeeklyScheduleProcessorParameters { DaysToProcess = new[] { DateTime.Now.DayOfWeek }, StartDateAndTime = DateTime.Today.AddDays(-1) };
            Assert.AreEqual(1, Process(today, null));

            CreateJobInstanceAfresh();
            // Tomorrow's day of the week is expected to give no item today.
            var otherDay = new WeeklyScheduleProcessor.WeeklyScheduleProcessorParameters { DaysToProcess = new[] { DateTime.Now.AddDays(1).DayOfWeek }, StartDateAndTime = DateTime.Today.AddDays(-1) };
            Assert.AreEqual(0, Process(otherDay, null));
        }

        [Test]
        public void MonthlyOnFirstOrLastDayOnlyWhenTodayIs()
        {
            var now = DateTime.Now;
            var first = new MonthlyScheduleProcessor.MonthlyScheduleProcessorParameters { MonthlyProcessVariant = MonthlyScheduleProcessor.MonthlyScheduleProcessorParameters.MonthlyVariant.FirstDayOfMonth, StartDateAndTime = DateTime.Today.AddDays(-1) };
            // One item is expected only when the test runs on the 1st of the month.
            Assert.AreEqual(now.Day == 1 ? 1 : 0, Process(first, null));

            CreateJobInstanceAfresh();
            var last = new MonthlyScheduleProcessor.MonthlyScheduleProcessorParameters { MonthlyProcessVariant = MonthlyScheduleProcessor.MonthlyScheduleProcessorParameters.MonthlyVariant.LastDayOfMonth, StartDateAndTime = DateTime.Today.AddDays(-1) };
            // DaysInMonth gives the last day, for example 30 in a 30-day month. One item is
            // expected only when today is that day.
            Assert.AreEqual(now.Day == DateTime.DaysInMonth(now.Year, now.Month) ? 1 : 0, Process(last, null));
        }

        [Test]
        public void EveryNWeeksOrMonthsNotBeforeNHavePassed()
        {
            // Every 2 weeks, started 30 days ago. A last run 8 days back is under 14 days, so no
            // item is expected, while 15 days back expects one.
            var everyTwoWeeks = new WeeklyScheduleProcessor.WeeklyScheduleProcessorParameters { WeeklyProcessVariant = WeeklyScheduleProcessor.WeeklyScheduleProcessorParameters.WeeklyVariant.EveryNWeeks, EveryNWeeksValue = 2, StartDateAndTime = DateTime.Today.AddDays(-30) };
            Assert.AreEqual(0, Process(everyTwoWeeks, DateTime.Now.AddDays(-8)));

            CreateJobInstanceAfresh();
            Assert.AreEqual(1, Process(everyTwoWeeks, DateTime.Now.AddDays(-15)));

            CreateJobInstanceAfresh();
            var everyTwoMonths = new MonthlyScheduleProcessor.MonthlyScheduleProcessorParameters { MonthlyProcessVariant = MonthlyScheduleProcessor.MonthlyScheduleProcessorParameters.MonthlyVariant.EveryNMonths, EveryNMonthsValue = 2, StartDateAndTime = DateTime.Today.AddDays(-90) };
            // Every 2 months with a last run one month ago is not due, so no item is expected.
            Assert.AreEqual(0, Process(everyTwoMonths, DateTime.Now.AddMonths(-1)));
        }

        [Test]
        public void ScheduleNotYetStartedIsNotEnqueued()
        {
            // A start 30 seconds in the future means the schedule is not yet active, so no item is
            // expected even at one-minute frequency.
            Assert.AreEqual(0, Process(new MinutelyScheduleProcessor.MinutelyScheduleParameters { EveryNMinutes = 1, StartDateAndTime = DateTime.Now.AddSeconds(30) }, null));
        }

        private void CreateJobInstanceAfresh()
        {
            // Delete must come first, because CreateJobInstance overwrites the field that
            // DeleteJobInstance reads.
            DeleteJobInstance();
            CreateJobInstance();
        }

        private static ScheduleType GetScheduleType(Type processorType)
        {
            // List.Find returns null when no schedule type's class name matches the processor's
            // full name.
            return DBScheduling.GetAllScheduleTypes().Find(s => s.ScheduleTypeClassName == processorType.FullName);
        }

        /// <summary>
        /// Schedules the test job instance with the given parameters (having last run at lastRun),
        /// runs the processor of their schedule type, and counts the work items it enqueued.
        /// </summary>
        private int Process(object scheduleParameters, DateTime? lastRun)
        {
            // The parameter classes for minutely, weekly and monthly schedules are nested inside
            // their processors, so DeclaringType yields the processor type. A top-level parameter
            // type has a null DeclaringType and falls back to the daily processor.
            var scheduleType = GetScheduleType(scheduleParameters.GetType().DeclaringType ?? typeof(DailyScheduleProcessor));
            ScheduleManager.InsertInstanceSchedule(_testJobInstance.JobInstanceID, scheduleType.ScheduleTypeID, scheduleParameters);
            // The update touches every schedule of this job instance. That is only this one,
            // because each call to Process runs on a fresh instance.
            if (lastRun.HasValue)
                Common.ExecuteNonQuery("update JobInstanceSchedules set InstanceScheduleLastRun = @LastRun where JobInstanceID = @JobInstanceID",
                    new SqlParameter("@LastRun", lastRun.Value), new SqlParameter("@JobInstanceID", _testJobInstance.JobInstanceID));

            // The processor from GetScheduleProcessor gets its schedule type and host instance set
            // before ProcessSchedule is called.
            var processor = ScheduleManager.GetScheduleProcessor(scheduleType);
            processor.ScheduleTypeID = scheduleType.ScheduleTypeID;
            processor.HostInstanceID = _testHostInstance.HostInstanceID;
            // Passes the schedule type's stored LastProcessed. The assertion requires
            // ProcessSchedule to report success even when nothing was due.
            Assert.IsTrue(processor.ProcessSchedule(scheduleType.LastProcessed));

            return DBWorkLogReader.GetWorkQueueForJobInstance(_testJobInstance.JobInstanceID).Count;
        }
    }
}
