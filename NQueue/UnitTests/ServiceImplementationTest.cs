/*
 * Checks that the service starts only for a host instance whose server is this machine, and
 * otherwise throws InvalidOperationException.
 */
using System;
using NUnit.Framework;
using NQueue.DataServices;
using NQueue.Entities;
using NQueue.Service.Server;

namespace NQueue.UnitTests
{
    [TestFixture]
    public class ServiceImplementationTest
    {
        [Test]
        public void StartsOnlyForAHostInstanceOfThisServer()
        {
            var host = DBHost.InsertHost("TestHost " + Guid.NewGuid());
            var otherServer = DBHostInstance.InsertHostInstance(host.HostID, "Server " + Guid.NewGuid());
            // Named for this machine, which is the name SystemManager.CanServerRunHostInstance
            // compares, trimmed and lower-cased.
            var thisServer = DBHostInstance.InsertHostInstance(host.HostID, Environment.MachineName);
            try
            {
                // A random server name is expected to make StartService throw.
                Assert.Throws<InvalidOperationException>(() => new ServiceImplementation(otherServer.HostInstanceID, false).StartService());

                var service = new ServiceImplementation(thisServer.HostInstanceID, false);
                service.StartService();
                service.StopService();
            }
            finally
            {
                // Cleanup runs even after a failed assertion, and host instances go before their
                // host.
                DBHostInstance.DeleteHostInstance(otherServer.HostInstanceID);
                DBHostInstance.DeleteHostInstance(thisServer.HostInstanceID);
                DBHost.DeleteHost(host.HostID);
            }
        }
    }
}
