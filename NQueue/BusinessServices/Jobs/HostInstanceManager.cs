/*
 * Thin pass-throughs to the DBHostInstance data layer: static calls add a host instance or fetch
 * one by ID, while an object wraps a single HostInstance so that it can be deleted.
 */
#region using statements
using NQueue.Entities;
using NQueue.DataServices;
#endregion

namespace NQueue.BusinessServices.Jobs
{
		public class HostInstanceManager
		{
			private HostInstance _hostInstance;

			public static void AddHostInstance(int hostID, string serverName)
			{
				DBHostInstance.InsertHostInstance(hostID, serverName);
			}

			public HostInstanceManager(HostInstance hostInstance)
            {
                    _hostInstance = hostInstance;
            }

			public void Delete()
			{
				// Deletes by ID only; the wrapped object's other fields are not read.
				DBHostInstance.DeleteHostInstance(_hostInstance.HostInstanceID);
			}

			public static HostInstance GetHostInstance(int hostInstanceID)
			{
				return DBHostInstance.GetHostInstance(hostInstanceID);
			}
		}
}
