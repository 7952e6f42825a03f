/*
 * Exercises the host data service against a live database: each test inserts a host whose name
 * ends in a fresh GUID so runs never collide, checks one operation, and deletes the row again.
 */
using System;
using NQueue.DataServices;
using NQueue.Entities;
using NUnit.Framework;

namespace NQueue.UnitTests.DataServices
{
    [TestFixture]
    public class DBHostTest
    {
        [Test]
        public void DeleteHostTest()
        {
            var hosts = DBHost.GetAllHosts();
            // The count check assumes nothing else adds or removes hosts between these two reads.
            var startCount = hosts.Count;

            var host = DBHost.InsertHost("Test Host " + Guid.NewGuid());

            DBHost.DeleteHost(host.HostID);

            hosts = DBHost.GetAllHosts();
            var endCount = hosts.Count;

            Assert.AreEqual(startCount, endCount);
        }

        [Test]
        public void GetHostTest()
        {
            var testHostName = "Test Host " + Guid.NewGuid();
            var createdHost = DBHost.InsertHost(testHostName);
            Host host;
            try
            {
                host = DBHost.GetHost(createdHost.HostID);
                Assert.AreEqual(createdHost.HostID, host.HostID);
                Assert.AreEqual(testHostName, host.HostName);
            }
            finally
            {
                DBHost.DeleteHost(createdHost.HostID);
            }
        }

        [Test]
        public void InsertHostTest()
        {
            var testHostName = "Test Host " + Guid.NewGuid();
            var host = DBHost.InsertHost(testHostName);
            // Deleting before the assert removes the row even when the assert fails; the returned
            // object still holds the name to compare.
            DBHost.DeleteHost(host.HostID);
            Assert.AreEqual(testHostName, host.HostName);
        }
    }
}
