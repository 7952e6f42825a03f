using System;
using System.Data;
using System.Data.SqlClient;

namespace NQueue.Client.DataServices
{
	/// <summary>
	/// Static wrappers over the mutex stored procedures. ObtainMutex and the release helpers each
	/// open and dispose their own connection.
	/// </summary>
	public class DBMutex
	{

		public static void ExpireMutexes (string connectionString)
		{
			DBCommon.ExecuteParameterlessNonQuery (new SqlConnection(connectionString), "NQueue_ExpireMutexes");
		}

		public static bool ObtainMutex (string connectionString, string mutexName, string serverName, TimeSpan mutexTTL, out int? mutexID)
		{
			using (SqlConnection cnn = new SqlConnection(connectionString))
			{
				// create command
				SqlCommand cmd = DBCommon.GetCommand (cnn, "NQueue_ObtainMutex");

				cmd.Parameters.Add ("@MutexName", SqlDbType.VarChar, 500).Value = mutexName;
				cmd.Parameters.Add ("@ServerName", SqlDbType.VarChar, 256).Value = serverName;
				// The expiry is this machine's local clock plus the TTL. For example, 10:00 with a
				// 30-minute TTL gives 10:30.
				cmd.Parameters.Add ("@ExpiryDate", SqlDbType.DateTime).Value = System.DateTime.Now.Add(mutexTTL);

				SqlParameter mutexIDReturn = DBCommon.ReturnValueParameter(cmd);

				cnn.Open ();
				cmd.ExecuteNonQuery ();

				// The procedure's return value is the mutex ID, with 0 meaning not obtained. The
				// cast throws if no integer comes back.
				int returnedMutexID = (int)mutexIDReturn.Value;
				if (returnedMutexID == 0) {
					// mutex not obtained!
					mutexID = null;
					return false;
				} else {
					mutexID = returnedMutexID;
					return true;
				}
			}
		}

		/// <summary>
		/// Clears a mutex's server name field in the database,
		/// freeing it up to be used by a different server
		/// </summary>
		/// <param name="connectionString"></param>
		/// <param name="mutexID"></param>
		/// <param name="serverName"></param>
		public static void ReleaseMutex (string connectionString, int mutexID, string serverName)
		{
			ExecuteReleaseMutexProcedure (connectionString, mutexID, serverName, "NQueue_ReleaseMutex");	
		}

		/// <summary>
		/// Deletes a mutex from the queue
		/// </summary>
		/// <param name="connectionString"></param>
		/// <param name="mutexID"></param>
		/// <param name="serverName"></param>
		public static void DeleteMutex (string connectionString, int mutexID, string serverName)
		{
			// Takes the same parameters as ReleaseMutex; only the procedure name differs.
			ExecuteReleaseMutexProcedure (connectionString, mutexID, serverName, "NQueue_DeleteMutex");
		}

		/// <summary>
		/// Utility function to execute SPs that release or delete a mutex.
		/// </summary>
		/// <param name="connectionString"></param>
		/// <param name="mutexID"></param>
		/// <param name="serverName"></param>
		/// <param name="procedureName"></param>
		private static void ExecuteReleaseMutexProcedure (string connectionString, int mutexID, string serverName, string procedureName)
		{
			using (SqlConnection cnn = new SqlConnection(connectionString))
			{
				SqlCommand cmd = DBCommon.GetCommand (cnn, procedureName);
				cmd.Parameters.Add ("@MutexID", SqlDbType.Int).Value = mutexID;
				cmd.Parameters.Add ("@ServerName", SqlDbType.VarChar, 256).Value = serverName;
				cnn.Open ();
				cmd.ExecuteNonQuery ();
			}
		}
	}
}
