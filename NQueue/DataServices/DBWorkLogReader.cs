/*
 * Reads the work queue and log history for monitoring. It can fetch every work item of one job
 * instance, or every log entry of one work item. Each method opens its own connection, runs a
 * stored procedure and maps each row by column position into entity objects. Nullable columns
 * become defaults or nullable DateTime values through DateTimeOrNull.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;

using NQueue.Entities;



namespace NQueue.DataServices
{
    public class DBWorkLogReader
    {
        public static List<WorkQueueItem> GetWorkQueueForJobInstance(int jobInstanceID)
        {
            using (SqlConnection cnn = DBCommon.GetConnection())
            {
                SqlCommand cmd = DBCommon.GetCommand(cnn, "NQueue_GetAllWorkItemsForJobInstance");
                cmd.Parameters.Add("@JobInstanceID", SqlDbType.Int).Value = jobInstanceID;

                List<WorkQueueItem> retVal = new List<WorkQueueItem>();

                cnn.Open();
                SqlDataReader results = cmd.ExecuteReader();
                while (results.Read())
                {
                    WorkQueueItem item = new WorkQueueItem();
                    // Columns 0 to 9 are read by position. The work item ID is a bigint read as
                    // Int64, while the job instance ID is a plain int. A NULL host instance
                    // becomes 0.
                    item.WorkItemID = results.GetInt64(0);
                    //Change of data type if no host data available
                    item.HostInstanceID = results.IsDBNull(1) ? 0 : results.GetInt32(1);
                    item.JobInstanceID = results.GetInt32(2);
                    // A NULL server affinity becomes an empty string, so afterwards "" and NULL
                    // cannot be told apart.
                    item.ServerAffinity = results.IsDBNull(3) ? "" : results.GetString(3);
                    item.DateEnqueued = results.GetDateTime(4);
                    item.DateToExecute = results.GetDateTime(5);
                    // The dequeue, expiry and completion dates stay null until the item reaches
                    // that stage.
                    item.DateDequeued = DateTimeOrNull(results, 6);
                    item.DateToExpire = DateTimeOrNull(results, 7);
                    item.DateWorkCompleted = DateTimeOrNull(results, 8);
                    // The status is stored as an int and converted by GetStatusFromInt.
                    item.WorkItemStatus = WorkQueueItem.GetStatusFromInt(results.GetInt32(9));

                    retVal.Add(item);
                }



                return retVal;
            }

        }

        public static List<WorkLogItem> GetLogsForWorkQueueItem(long workQueueItemID)
        {
            using (SqlConnection cnn = DBCommon.GetConnection())
            {
                SqlCommand cmd = DBCommon.GetCommand(cnn, "NQueue_GetWorkLogForWorkItem");
                cmd.Parameters.Add("@WorkItemID", SqlDbType.BigInt).Value = workQueueItemID;

                List<WorkLogItem> retVal = new List<WorkLogItem>();

                cnn.Open();
                SqlDataReader results = cmd.ExecuteReader();
                while (results.Read())
                {
                    WorkLogItem workLog = new WorkLogItem();
                    // The log ID is a Guid. The status description in column 4 must not be NULL or
                    // GetString throws, while a NULL stack trace becomes "".
                    workLog.WorkLogItemID = results.GetGuid(0);
                    workLog.WorkItemID = results.GetInt64(1);
                    workLog.WorkLogType = WorkLogItem.IntToWorkLogType(results.GetInt32(2));
                    workLog.LogTime = results.GetDateTime(3);
                    workLog.StatusDescription = results.GetString(4);
                    workLog.ExceptionStackTrace = results.IsDBNull(5) ? "" :  results.GetString(5);
                    retVal.Add(workLog);
                }

                return retVal;
            }

        }

        /// <summary>
        /// Returns null for a NULL column instead of letting GetDateTime throw. For example, an
        /// undequeued item gives null for index 6.
        /// </summary>
        private static DateTime? DateTimeOrNull(SqlDataReader results, int index)
        {
            if (results.IsDBNull(index))
                return null;
            else
                return results.GetDateTime(index);
        }

    }
}
