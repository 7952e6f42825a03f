/*
 * Wraps one Host for listing its instances and deleting it, with static helpers to add and list
 * hosts, all delegating to DBHost and DBHostInstance. Deletion checks the host's instances first.
 */
#region using statements
using System;
using System.Collections.Generic;
using NQueue.Entities;
using NQueue.DataServices;
#endregion

namespace NQueue.BusinessServices.Jobs
{
		public class HostManager
        {
                private Host _host;

                public HostManager(Host host)
                {
                        _host = host;
                }

                public List<HostInstance> GetHostInstances()
                {
                        return DBHostInstance.GetAllHostInstances(_host.HostID);
                }

                public void DeleteHost()
                {
                        // Refuses deletion while any host instance still references this host.
                        // Remove those instances first, for example through
                        // HostInstanceManager.Delete, or this throws.
                        if (DBHostInstance.GetAllHostInstances(_host.HostID).Count > 0)
                        {
                                throw new InvalidOperationException("Cannot delete the host as it is associated with one or more instances");
                        }
                        DBHost.DeleteHost(_host.HostID);
                }

                public static void AddHost(string hostName)
                {
                        DBHost.InsertHost(hostName);
                }

				public static List<Host> GetAllHosts()
				{
					return DBHost.GetAllHosts();
				}
        }
}
