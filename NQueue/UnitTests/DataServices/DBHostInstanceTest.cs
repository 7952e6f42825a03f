/*
 * Integration tests for host-instance data access against a live database. Each test first inserts
 * a host, because an instance needs its HostID, and then inserts an instance under it. Nested
 * finally blocks delete the instance before the host, which reverses the order of creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NUnit.Framework;

using NQueue.Entities;
using NQueue.DataServices;

namespace NQueue.UnitTests.DataServices
{
	[TestFixture]
	public class DBHostInstanceTest
	{
		[Test]
		public void DeleteHostInstanceTest()
		{
			// The Guid suffixes make the names unique, so repeated or concurrent runs do not clash
			// with existing rows.
			string newHostName = "TestHost " + Guid.NewGuid().ToString();
			string newServerName = "Server " + Guid.NewGuid().ToString();

			// count the number of host instances to compare to later on
			// (so that we can avoid having to actually clean the HostInstances table)
			int hostInstanceCountCompare = DBHostInstance.GetAllHostInstances().Count;

			// The host is inserted outside the try, so the outer finally only runs once a host
			// exists to delete.
			Host newHost = DBHost.InsertHost( newHostName );

			try
			{
				HostInstance newHostInstance = DBHostInstance.InsertHostInstance( newHost.HostID, newServerName );

				try
				{
					DBHostInstance.DeleteHostInstance( newHostInstance.HostInstanceID );

					int count = DBHostInstance.GetAllHostInstances().Count;

					// This holds only if no other process adds or removes host instances between
					// the two counts.
					Assert.AreEqual( hostInstanceCountCompare, count );
				}
				finally
				{
					DBHostInstance.DeleteHostInstance( newHostInstance.HostInstanceID );
				}
			}
			finally
			{
				DBHost.DeleteHost( newHost.HostID );
			}
		}

		[Test]
		public void GetHostInstanceTest()
		{
			string newHostName = "TestHost " + Guid.NewGuid().ToString();
			string newServerName = "Server " + Guid.NewGuid().ToString();
			Host newHost = DBHost.InsertHost( newHostName );
			try
			{
				HostInstance newHostInstance = DBHostInstance.InsertHostInstance( newHost.HostID, newServerName );

				try
				{
					// The read-back must carry the HostName from the joined host as well as the
					// instance's own fields.
					HostInstance hostInstanceRetr = DBHostInstance.GetHostInstance( newHostInstance.HostInstanceID );

					Assert.AreEqual( newHostInstance.HostInstanceID, hostInstanceRetr.HostInstanceID );
					Assert.AreEqual( newHostName, hostInstanceRetr.HostName );
					Assert.AreEqual( newServerName, hostInstanceRetr.ServerName );
					Assert.AreEqual( newHost.HostID, hostInstanceRetr.HostID );

					// get the instance back via GetAllHostInstances
					List<HostInstance> hostInstances = DBHostInstance.GetAllHostInstances( newHost.HostID );

					// Exactly one instance is expected because the host was created fresh in this
					// test.
					Assert.AreEqual( 1, hostInstances.Count );
					HostInstance hostInstanceRetr2 = hostInstances[0];
					Assert.AreEqual( newHostInstance.HostInstanceID, hostInstanceRetr2.HostInstanceID );
					Assert.AreEqual( newServerName, hostInstanceRetr2.ServerName );
					Assert.AreEqual( newHost.HostID, hostInstanceRetr2.HostID );
				}
				finally
				{
					DBHostInstance.DeleteHostInstance( newHostInstance.HostInstanceID );
				}
			}
			finally
			{
				DBHost.DeleteHost( newHost.HostID );
			}
		}

		[Test]
		public void InsertHostInstanceTest()
		{
			string newHostName = "TestHost " + Guid.NewGuid().ToString();
			string newServerName = "Server " + Guid.NewGuid().ToString();
			Host newHost = DBHost.InsertHost( newHostName );
			try
			{
				// This checks the returned object, not a read-back, so it shows that the insert
				// fills in HostID and ServerName.
				HostInstance newHostInstance = DBHostInstance.InsertHostInstance( newHost.HostID, newServerName );

				try
				{
					Assert.AreEqual( newHost.HostID, newHostInstance.HostID );
					Assert.AreEqual( newServerName, newHostInstance.ServerName );
				}
				finally
				{
					DBHostInstance.DeleteHostInstance( newHostInstance.HostInstanceID );
				}
			}
			finally
			{
				DBHost.DeleteHost( newHost.HostID );
			}
		}
	}
}
