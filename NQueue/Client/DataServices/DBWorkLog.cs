using System;
using System.Data.SqlClient;

using NQueue.Client.Entities;

namespace NQueue.Client.DataServices
{

	public class DBWorkLog
	{
		/// <summary>
		/// Adds a WorkLog item for a given WorkItemID
		/// </summary>
		/// <param name="connectionString"></param>
		/// <param name="WorkItemID"></param>
		/// <param name="logType"></param>
		/// <param name="statusDescription"></param>
		/// <param name="exc"></param>
		public static void AddWorkLogItem(string connectionString, long WorkItemID, WorkLogTypes logType, string statusDescription, Exception exc)
		{
			string excDetails = null;
			// Exception details are stored only for Error entries; for other log types exc is
			// ignored.
			if(logType == WorkLogTypes.Error && exc != null)
			{
				excDetails = string.Format("{0} -> {1}", exc.Message, exc.StackTrace);
			}

			using(SqlConnection cnn = new SqlConnection(connectionString))
			{
				// create command
				SqlCommand cmd = DBCommon.GetCommand (cnn, "NQueue_WorkLog_AddLogItem");

				// set parameters
				cmd.Parameters.Add ("@WorkItemID", System.Data.SqlDbType.BigInt).Value = WorkItemID;
				cmd.Parameters.Add ("@WorkLogTypeID", System.Data.SqlDbType.Int).Value = (int)logType;
				// At most 1000 characters of the description are sent.
				cmd.Parameters.Add ("@StatusDescription", System.Data.SqlDbType.NVarChar, 1000).Value = statusDescription;
				// Size -1 means nvarchar(max); DBNull is passed explicitly because a C# null would
				// leave the parameter unset.
				cmd.Parameters.Add ("@ExceptionStackTrace", System.Data.SqlDbType.NVarChar, -1).Value = excDetails ?? DBCommon.DBNull;



				cnn.Open ();

				cmd.ExecuteNonQuery();
			}
		}

	} // end of class

} // end of namespace
