#region using statements
using System;
using NQueue.Entities;
using NQueue.DataServices;
#endregion

namespace NQueue.BusinessServices.System
{
	/// <summary>
	/// Decides which NQueue service runs which host instance: one service
	/// per host instance, on the server that the host instance names.
	/// </summary>
	public class SystemManager
	{
		public static string GetNQueueServiceName(HostInstance hostInstance)
		{
			// One service name per host instance; for example, host "Reports" with ID 7 gives
			// "NQueue_Reports_7".
			return string.Format("NQueue_{0}_{1}", hostInstance.HostName, hostInstance.HostInstanceID);
		}

		public static bool CanServerRunHostInstance(int hostInstanceID)
		{
			HostInstance hostInstance = DBHostInstance.GetHostInstance(hostInstanceID);
			// A trimmed, lowercased comparison, so case and surrounding spaces in the stored
			// server name do not matter.
			return Environment.MachineName.Trim().ToLower() == hostInstance.ServerName.Trim().ToLower();
		}
	}
}
