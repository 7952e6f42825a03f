/*
 * Integration test for the work queue: enqueue, dequeue, and marking items complete, checked
 * against a model item and against raw counts in the WorkQueue table. Fixture setup creates a host
 * and host instance and fixes a due date one minute in the past. The test then builds a job
 * definition and job instance inside nested try/finally blocks. Cleanup goes from the innermost
 * level outward: work items first through raw SQL, then the job instance, then the definition.
 */
using System;
using System.Linq;
using System.Data.SqlClient;

using NUnit.Framework;

using NQueue.Entities;
using NQueue.DataServices;
using NQueue.Client;

namespace NQueue.UnitTests.DataServices
{
	[TestFixture]
	public class DBWorkQueueTest
	{
		private Host _testHost;
		private HostInstance _testHostInstance;
		/// <summary>
		/// Set once in setup, so any item enqueued with this date is already due when it is
		/// dequeued.
		/// </summary>
		private DateTime _dateInPast;

		[OneTimeSetUp]
		public void MyClassInitialize()
		{
			string newHostName = "TestHost " + Guid.NewGuid().ToString();
			string newServerName = "Server " + Guid.NewGuid().ToString();
			_testHost = DBHost.InsertHost( newHostName );
			_testHostInstance = DBHostInstance.InsertHostInstance( _testHost.HostID, newServerName );
			_dateInPast = DateTime.Now.AddMinutes( -1 );
		}

		[OneTimeTearDown]
		public void MyClassCleanup()
		{
			DBHostInstance.DeleteHostInstance( _testHostInstance.HostInstanceID );
			DBHost.DeleteHost( _testHost.HostID );
		}

		[Test]
		public void DequeueWorkItemTest()
		{
			string newJobDefName = "Job def " + Guid.NewGuid().ToString();
			string newJobInstanceName = "Job inst" + Guid.NewGuid().ToString();
			// A very long parameter string with a Guid prefix, so the comparison after dequeue
			// checks that a large payload comes back whole.
			string newJobParams = Guid.NewGuid().ToString() + "JobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParamsJobParams";
			JobDefinition newJobDef = DBJobDefinition.InsertJobDefinition( newJobDefName, "JobDesc",
				"JobAsmSN", "JobCT", "JobConfigFile" );
			try
			{
				// The TimeSpan is 1 hour 15 minutes; the parameters are the long string above.
				JobInstance newJobInstance = DBJobInstance.InsertJobInstance( newJobDef.JobDefinitionID, newJobInstanceName, _testHost.HostID, new TimeSpan( 1, 15, 0 ), newJobParams, false );

				try
				{

					// make sure that queue is empty
					Assert.IsNull( DBWorkQueue.DequeueWorkItem( _testHostInstance.HostInstanceID ) );

					// The queue must start empty for this host instance, so any item dequeued
					// below comes from this test.
					try
					{
						// enque item
						long workItemId = DBWorkQueue.EnqueueWorkItem( newJobInstance.JobInstanceID, _dateInPast );

						// The model holds what the dequeued item should contain; its string values
						// must match the literals passed to InsertJobDefinition above.
						DequeuedWorkItem modelWorkItem = GetModelWorkItem( newJobDefName, newJobInstanceName, newJobParams, newJobDef, newJobInstance, workItemId );

						DequeuedWorkItem dbWorkItem = DBWorkQueue.DequeueWorkItem( _testHostInstance.HostInstanceID );

						AssertDequeuedWorkItem( modelWorkItem, dbWorkItem );

						// Once the single item has been dequeued, nothing else may be returned.
						Assert.IsNull( DBWorkQueue.DequeueWorkItem( _testHostInstance.HostInstanceID ) );

						// This is really what DBWorkQueue is all about: enqueueing multiple things AFTER other things have been run
						long firstEnqueue = DBWorkQueue.EnqueueWorkItem( newJobInstance.JobInstanceID, _dateInPast );
						long secondEnqueue = DBWorkQueue.EnqueueWorkItem( newJobInstance.JobInstanceID, _dateInPast );
						// The two items were enqueued with the same due date and must come back in
						// the order they were enqueued.
						DequeuedWorkItem firstDqWi = DBWorkQueue.DequeueWorkItem( _testHostInstance.HostInstanceID );
						DequeuedWorkItem secondDqWi = DBWorkQueue.DequeueWorkItem( _testHostInstance.HostInstanceID );
						// these shuold be in priority order
						modelWorkItem.WorkItemID = firstEnqueue;
						AssertDequeuedWorkItem( modelWorkItem, firstDqWi );
						// The same model is reused; only WorkItemID differs between the two items.
						modelWorkItem.WorkItemID = secondEnqueue;
						AssertDequeuedWorkItem( modelWorkItem, secondDqWi );
						Assert.IsNull( DBWorkQueue.DequeueWorkItem( _testHostInstance.HostInstanceID ) );

						// The status ID is added as a literal suffix, so one query counts items in
						// each status for this host instance.
						string countWorkItemsSql = @"select count(*) from WorkQueue where HostInstanceID = @HostInstanceID and WorkItemStatusID = ";
						// Three items were dequeued (workItemId, firstEnqueue and secondEnqueue),
						// and all three must now have status ID 2.
						Assert.AreEqual( 3, Common.ExecuteScalarInt( countWorkItemsSql + "2",
							new SqlParameter( "@HostInstanceID", _testHostInstance.HostInstanceID ) ) );

						// mark everything complete
						DBWorkQueue.MarkWorkItemComplete( workItemId, ExecutionResults.Success );
						DBWorkQueue.MarkWorkItemComplete( firstEnqueue, ExecutionResults.Success );
						DBWorkQueue.MarkWorkItemComplete( secondEnqueue, ExecutionResults.Success );

						// After all three are marked complete, all three must have status ID 3.
						Assert.AreEqual( 3, Common.ExecuteScalarInt( countWorkItemsSql + "3",
							new SqlParameter( "@HostInstanceID", _testHostInstance.HostInstanceID ) ) );
					}
					finally
					{
						// clean up the huge work queue item
						Common.ExecuteNonQuery( "delete from WorkQueue where JobInstanceID = @JobInstanceID",
							new SqlParameter( "@JobInstanceID", newJobInstance.JobInstanceID ) );
					}
				}
				finally
				{
					// delete job instance
					DBJobInstance.DeleteJobInstance( newJobInstance.JobInstanceID );
				}
			}
			finally
			{
				// clean up
				DBJobDefinition.DeleteJobDefinition( newJobDef.JobDefinitionID );
			}
			
		}

		/// <summary>
		/// Builds the expected item from the inputs; JobAssemblyStrongName, JobClassType and
		/// JobConfigFile are hard-coded, so they must be changed together with the insert call.
		/// </summary>
		private DequeuedWorkItem GetModelWorkItem( string newJobDefName, string newJobInstanceName, string jobParams, JobDefinition newJobDef, JobInstance newJobInstance, long workItemId )
		{
			DequeuedWorkItem retr = new DequeuedWorkItem();
			retr.JobAssemblyStrongName = "JobAsmSN";
			retr.JobClassType = "JobCT";
			retr.JobConfigFile = "JobConfigFile";
			retr.JobDefinitionID = newJobDef.JobDefinitionID;
			retr.JobInstanceID = newJobInstance.JobInstanceID;
			retr.JobInstanceName = newJobInstanceName;
			retr.JobName = newJobDefName;
			retr.JobParameters = jobParams;
			retr.WorkItemID = workItemId;
			return retr;
		}

		/// <summary>
		/// Compares nine fields one by one, so a failure names the field that differs.
		/// </summary>
		private void AssertDequeuedWorkItem( DequeuedWorkItem expected, DequeuedWorkItem actual )
		{
			Assert.AreEqual( expected.JobAssemblyStrongName, actual.JobAssemblyStrongName );
			Assert.AreEqual( expected.JobClassType, actual.JobClassType );
			Assert.AreEqual( expected.JobConfigFile, actual.JobConfigFile );
			Assert.AreEqual( expected.JobDefinitionID, actual.JobDefinitionID );
			Assert.AreEqual( expected.JobInstanceID, actual.JobInstanceID );
			Assert.AreEqual( expected.JobInstanceName, actual.JobInstanceName );
			Assert.AreEqual( expected.JobName, actual.JobName );
			Assert.AreEqual( expected.JobParameters, actual.JobParameters );
			Assert.AreEqual( expected.WorkItemID, actual.WorkItemID );
		}
	}
}
