/*
 * Integration tests for claiming schedule types and for the transactional step that enqueues work
 * and releases the claim. Fixture setup builds a chain of host, host instance, job definition and
 * job instance, and teardown deletes them in reverse order. Every test re-reads the schedule types
 * and works on the first one, which must already exist and must not be claimed. LastProcessed
 * serves as a concurrency token: a claim passes the value last read, and it succeeds only while
 * the stored value still matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;

using NUnit.Framework;

using NQueue.Entities;
using NQueue.DataServices;


namespace NQueue.UnitTests.DataServices
{
	[TestFixture]
	public class DBSchedulingTest
	{
		private Host _testHost;
		private HostInstance _testHostInstance;
		private JobDefinition _testJobDef;
		private JobInstance _testJobInstance;

		[OneTimeSetUp]
		public void MyClassInitialize()
		{
			// With Param1 and Param2 both 2, a ParameteredJobType run on these parameters returns
			// Success.
			string newParams = @"<ParameteredJobTypeParameters><Param1>" + 2.ToString() + "</Param1>" + 
				"<Param2>" + 2.ToString() + "</Param2></ParameteredJobTypeParameters>";
			
			_testHost = DBHost.InsertHost( "TestHost " + Guid.NewGuid().ToString() );
			_testHostInstance = DBHostInstance.InsertHostInstance( _testHost.HostID, "Server " + Guid.NewGuid().ToString() );
			// The assembly strong name and class type point at ParameteredJobType in this test
			// assembly, matching the parameter XML above.
			_testJobDef = DBJobDefinition.InsertJobDefinition( "Job def " + Guid.NewGuid().ToString(), "JobDesc",
				"NQueue.UnitTests, Version=1.0.0.0, Culture=neutral, PublicKeyToken=d5f1da7c501d0b59",
				"NQueue.UnitTests.ParameteredJobType", "TestBatchJobConfiguration.dll.config" );
			// The TimeSpan is 1 hour 15 minutes, and the parameters are the XML built above.
			_testJobInstance = DBJobInstance.InsertJobInstance( _testJobDef.JobDefinitionID, 
				"Job inst" + Guid.NewGuid().ToString(), _testHost.HostID, new TimeSpan( 1, 15, 0 ), newParams, false );
		}
		
		/// <summary>
		/// Deletes in reverse order of creation, so each row goes before the row it refers to.
		/// </summary>
		[OneTimeTearDown]
		public void MyClassCleanup()
		{
			DBJobInstance.DeleteJobInstance( _testJobInstance.JobInstanceID );
			DBJobDefinition.DeleteJobDefinition( _testJobDef.JobDefinitionID );
			DBHostInstance.DeleteHostInstance( _testHostInstance.HostInstanceID );
			DBHost.DeleteHost( _testHost.HostID );
		}

		[Test]
		public void ScheduleTypeProcessingTest()
		{
			// setup some unit test stuffd
			List<ScheduleType> scheduleTypes = DBScheduling.GetAllScheduleTypes();
			// The database must be seeded with at least one schedule type; the tests cannot create
			// one.
			Assert.IsTrue( scheduleTypes.Count > 0 );
			ScheduleType scheduleType = scheduleTypes[0];
			// A claim left behind by an earlier run makes this fail before any claim is tried
			// here.
			Assert.IsNull( scheduleType.ProcessingHostInstanceID );

			// mark it as being processed, and make sure that worked
			Assert.IsTrue( DBScheduling.MarkScheduleTypeAsBeingProcessed( scheduleType.ScheduleTypeID,
				scheduleType.LastProcessed, _testHostInstance.HostInstanceID ) );

			// Releases the claim, passing the LastProcessed value that was read as the token and
			// the current time as the new value.
			DBScheduling.MarkScheduleTypeProcessingComplete( scheduleType.ScheduleTypeID, scheduleType.LastProcessed,
				DateTime.Now, _testHostInstance.HostInstanceID );
		}

		[Test]
		public void ScheduleTypeProcessingTest_ConcurrencyViolation()
		{
			// setup some unit test stuffd
			List<ScheduleType> scheduleTypes = DBScheduling.GetAllScheduleTypes();
			Assert.IsTrue( scheduleTypes.Count > 0 );
			ScheduleType scheduleType = scheduleTypes[0];
			Assert.IsNull( scheduleType.ProcessingHostInstanceID );
			// Moving the stored LastProcessed one second later means the value read above no
			// longer matches, which simulates another host having processed the type in between.
			string sql = "update ScheduleTypes set LastProcessed = @LastProcessed where ScheduleTypeID = @ScheduleTypeID";
			Common.ExecuteNonQuery( sql,
				new SqlParameter( "@LastProcessed", DateTime.Now.AddSeconds( 1 ) ),
				new SqlParameter( "@ScheduleTypeID", scheduleType.ScheduleTypeID ) );
			// The claim must report false rather than throw when the token is stale.
			Assert.IsFalse( DBScheduling.MarkScheduleTypeAsBeingProcessed( scheduleType.ScheduleTypeID,
				scheduleType.LastProcessed, _testHostInstance.HostInstanceID ) );
		}

		[Test]
		public void ScheduleAndEnqueueProcessingTest()
		{
			// setup some unit test stuffd
			List<ScheduleType> scheduleTypes = DBScheduling.GetAllScheduleTypes();
			Assert.IsTrue( scheduleTypes.Count > 0 );
			ScheduleType scheduleType = scheduleTypes[0];
			Assert.IsNull( scheduleType.ProcessingHostInstanceID );

			// mark it as being processed, and make sure that worked
			Assert.IsTrue( DBScheduling.MarkScheduleTypeAsBeingProcessed( scheduleType.ScheduleTypeID,
				scheduleType.LastProcessed, _testHostInstance.HostInstanceID ) );

			// let's schedule 5 of these damn things (since it's probably fast, right?)
			int jobInstanceScheduleID1 = DBJobInstance.InsertInstanceSchedule( _testJobInstance.JobInstanceID,
				scheduleType.ScheduleTypeID, "PARAMS" );
			// Five schedules for the same job instance and schedule type, all handed to the
			// transactional call below.
			int jobInstanceScheduleID2 = DBJobInstance.InsertInstanceSchedule( _testJobInstance.JobInstanceID,
				scheduleType.ScheduleTypeID, "PARAMS" );
			int jobInstanceScheduleID3 = DBJobInstance.InsertInstanceSchedule( _testJobInstance.JobInstanceID,
				scheduleType.ScheduleTypeID, "PARAMS" );
			int jobInstanceScheduleID4 = DBJobInstance.InsertInstanceSchedule( _testJobInstance.JobInstanceID,
				scheduleType.ScheduleTypeID, "PARAMS" );
			int jobInstanceScheduleID5 = DBJobInstance.InsertInstanceSchedule( _testJobInstance.JobInstanceID,
				scheduleType.ScheduleTypeID, "PARAMS" );

			try
			{
				// get all the schedules
				List<JobInstanceSchedule> schedules = 
					DBJobInstance.GetJobInstanceSchedulesForJobInstance( _testJobInstance.JobInstanceID );

				// setup the work items to enqueue
				List<WorkItemToEnqueue> workItems = new List<WorkItemToEnqueue>();
				// Due times of 1, 2 and 3 minutes in the past make all three items ready to
				// dequeue at once.
				workItems.Add( new WorkItemToEnqueue( _testJobInstance.JobInstanceID, DateTime.Now.AddMinutes( -1 ) ) );
				workItems.Add( new WorkItemToEnqueue( _testJobInstance.JobInstanceID, DateTime.Now.AddMinutes( -2 ) ) );
				workItems.Add( new WorkItemToEnqueue( _testJobInstance.JobInstanceID, DateTime.Now.AddMinutes( -3 ) ) );

				// remove all existing work from the queue
				while( DBWorkQueue.DequeueWorkItem( _testHostInstance.HostInstanceID ) != null );

				// do it!
				DBWorkQueue.TransactionallyEnqueueWorkScheduleListAndMarkComplete(
					workItems,
					schedules,
					scheduleType.ScheduleTypeID,
					scheduleType.LastProcessed,
					DateTime.Now.AddSeconds( 1 ),
					_testHostInstance.HostInstanceID );

				// dequeue 3 items
				DequeueAndAssertWorkItem();
				// Each of the three dequeues must return an item, and each item must belong to the
				// test job instance.
				DequeueAndAssertWorkItem();
				DequeueAndAssertWorkItem();
			}
			finally
			{
				// The schedules are removed even when an assert fails; the fixture teardown then
				// removes the job instance.
				DBJobInstance.DeleteInstanceSchedule( jobInstanceScheduleID1 );
				DBJobInstance.DeleteInstanceSchedule( jobInstanceScheduleID2 );
				DBJobInstance.DeleteInstanceSchedule( jobInstanceScheduleID3 );
				DBJobInstance.DeleteInstanceSchedule( jobInstanceScheduleID4 );
				DBJobInstance.DeleteInstanceSchedule( jobInstanceScheduleID5 );
			}
		}

		/// <summary>
		/// Dequeues one item for the test host instance and asserts it is present and belongs to
		/// the test job instance.
		/// </summary>
		private void DequeueAndAssertWorkItem()
		{
			DequeuedWorkItem dqWI = DBWorkQueue.DequeueWorkItem( _testHostInstance.HostInstanceID );
			Assert.IsNotNull( dqWI );
			Assert.AreEqual( _testJobInstance.JobInstanceID, dqWI.JobInstanceID );
		}
	}
}
