/*
 * Integration tests for job-definition data access. A host and host instance are created once for
 * the whole fixture and removed after all tests have run. Each test inserts a uniquely named
 * definition and deletes it itself. Deletion is checked by comparing the table count before and
 * after, not by emptying the table.
 */
using System;

using NUnit.Framework;

using NQueue.Entities;
using NQueue.DataServices;

namespace NQueue.UnitTests.DataServices
{
	[TestFixture]
	public class DBJobDefinitionTest
	{
		private Host _testHost;
		private HostInstance _testHostInstance;

		/// <summary>
		/// NUnit runs this once before any test in the fixture, so all tests share these two rows.
		/// </summary>
		[OneTimeSetUp]
		public void MyClassInitialize()
		{
			string newHostName = "TestHost " + Guid.NewGuid().ToString();
			string newServerName = "Server " + Guid.NewGuid().ToString();
			_testHost = DBHost.InsertHost( newHostName );
			_testHostInstance = DBHostInstance.InsertHostInstance( _testHost.HostID, newServerName );
		}
		/// <summary>
		/// Runs once after every test, deleting the instance before its host, the reverse of the
		/// order of creation.
		/// </summary>
		[OneTimeTearDown]
		public void MyClassCleanup()
		{
			DBHostInstance.DeleteHostInstance( _testHostInstance.HostInstanceID );
			DBHost.DeleteHost( _testHost.HostID );
		}

		[Test]
		public void DeleteJobDefinitionTest()
		{
			string newJobDefName = "Job def " + Guid.NewGuid().ToString();

			// count the number of job definitions to compare to later on
			// (so that we can avoid having to actually clean the job definitions table)
			int jobDefinitionCountCompare = DBJobDefinition.GetAllJobDefinitions().Count;

			// Insert and delete happen back to back, so a matching count shows the delete removed
			// exactly the inserted row.
			JobDefinition newJobDef = DBJobDefinition.InsertJobDefinition( newJobDefName, "JobDesc",
				"JobAsmSN", "JobCT", "JobConfigFile" );

			DBJobDefinition.DeleteJobDefinition( newJobDef.JobDefinitionID );

			int count = DBJobDefinition.GetAllJobDefinitions().Count;

			Assert.AreEqual( jobDefinitionCountCompare, count );
		}

		[Test]
		public void GetJobDefinitionTest()
		{
			string newJobDefName = "Job def " + Guid.NewGuid().ToString();
			string newJobDesc = "JobDesc";
			string newJobAssemblyStrongName = "JobAsmSN";
			string newJobClassType = "JobCT";
			string newJobConfigFile = "JobConfigFile";
			JobDefinition newJobDef = DBJobDefinition.InsertJobDefinition( newJobDefName, newJobDesc,
				newJobAssemblyStrongName, newJobClassType, newJobConfigFile );

			// Checks the object returned by the insert before the read-back is checked against the
			// same values.
			AssertJobDetails( newJobDefName, newJobDesc, newJobAssemblyStrongName, newJobClassType,
				newJobConfigFile, newJobDef );

			try
			{
				// get the instance back now
				JobDefinition retrJobDef = DBJobDefinition.GetJobDefinition( newJobDef.JobDefinitionID );
				Assert.AreEqual( newJobDef.JobDefinitionID, retrJobDef.JobDefinitionID );
				AssertJobDetails( newJobDefName, newJobDesc, newJobAssemblyStrongName, newJobClassType,
				newJobConfigFile, retrJobDef );
			}
			finally
			{
				// clean up
				DBJobDefinition.DeleteJobDefinition( newJobDef.JobDefinitionID );
			}
		}

		/// <summary>
		/// Compares the five descriptive fields; the ID is compared separately by the caller.
		/// </summary>
		private void AssertJobDetails( string jobName, string jobDesc, string jobAsmName, string jobClassType, string jobConfigFile,
			JobDefinition newJobDef )
		{
			Assert.AreEqual( jobName, newJobDef.JobName );
			Assert.AreEqual( jobDesc, newJobDef.JobDescription );
			Assert.AreEqual( jobAsmName, newJobDef.JobAssemblyStrongName );
			Assert.AreEqual( jobClassType, newJobDef.JobClassType );
			Assert.AreEqual( jobConfigFile, newJobDef.JobConfigFile );
		}
	}
}
