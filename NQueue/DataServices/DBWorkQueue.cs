/*
 * Puts work items on the queue, hands the next one to a host instance, and records completion. The
 * public enqueue overloads open a connection and delegate to a private overload that can also join
 * a caller's transaction. TransactionallyEnqueueWorkScheduleListAndMarkComplete uses that overload
 * to enqueue a batch, mark the flagged instance schedules and complete the schedule type as one
 * atomic unit. Dequeue returns null when no row comes back, and otherwise a DequeuedWorkItem with
 * the job's assembly, class, config and instance settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using NQueue.Entities;
using NQueue.Client;


namespace NQueue.DataServices {
    public class DBWorkQueue {
        public static long EnqueueWorkItem(int jobInstanceID, string serverAffinity, DateTime dateToExecute) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                cnn.Open();
                return EnqueueWorkItem(jobInstanceID, serverAffinity, dateToExecute, cnn, null);
            }
        }

        /// <summary>
        /// Same as the affinity overload with serverAffinity null, which is then sent as
        /// DBCommon.DBNull.
        /// </summary>
        public static long EnqueueWorkItem(int jobInstanceID, DateTime dateToExecute) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                cnn.Open();
                return EnqueueWorkItem(jobInstanceID, null, dateToExecute, cnn, null);
            }
        }

        private static long EnqueueWorkItem(WorkItemToEnqueue workItem, SqlConnection cnn, SqlTransaction tran) {
            return EnqueueWorkItem(workItem.JobInstanceID, workItem.ServerAffinity, workItem.DateToExecute, cnn, tran);
        }

        /// <summary>
        /// Core enqueue used by every other overload; cnn must be open, and tran may be null for a
        /// standalone insert. Returns the new work item ID as a 64-bit value.
        /// </summary>
        private static long EnqueueWorkItem(int jobInstanceID, string serverAffinity, DateTime dateToExecute, SqlConnection cnn, SqlTransaction tran) {
            var cmd = DBCommon.GetCommand(cnn, "NQueue_WorkQueue_EnqueueWorkItem");
            if (tran != null) {
                cmd.Transaction = tran;
            }
            cmd.Parameters.Add("@JobInstanceID", System.Data.SqlDbType.Int).Value = jobInstanceID;
            cmd.Parameters.Add("@DateToExecute", System.Data.SqlDbType.DateTime).Value = dateToExecute;
            cmd.Parameters.Add("@ServerAffinity", System.Data.SqlDbType.VarChar, 256).Value = serverAffinity ?? DBCommon.DBNull;            
            // The return value is declared here as BigInt instead of through
            // DBCommon.ReturnValueParameter, and Convert.ToInt64 reads it as a long to match the
            // long work item IDs.
            var retval = cmd.Parameters.Add("@RETURN_VALUE", System.Data.SqlDbType.BigInt);
            retval.Direction = System.Data.ParameterDirection.ReturnValue;
            cmd.ExecuteNonQuery(); 
            return Convert.ToInt64(retval.Value);
        }

        public static DequeuedWorkItem DequeueWorkItem(int hostInstanceID) {
            // Defaults the dequeuing server name to Environment.MachineName, the local machine's
            // NetBIOS name.
            return DequeueWorkItem(hostInstanceID, Environment.MachineName);
        }

        public static DequeuedWorkItem DequeueWorkItem(int hostInstanceID, string dequeuingServerName) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_WorkQueue_DequeueWorkItem");
                cmd.Parameters.Add("@HostInstanceID", System.Data.SqlDbType.Int).Value = hostInstanceID;
                cmd.Parameters.Add("@ServerName", System.Data.SqlDbType.VarChar, 256).Value = dequeuingServerName ?? DBCommon.DBNull;
                cnn.Open();
                SqlDataReader results = cmd.ExecuteReader();
                // No row means nothing was handed out. This is reported as null rather than an
                // exception, so callers must check for null.
                if (!results.Read()) {
                    return null;
                }
                var ret = new DequeuedWorkItem();
                ret.WorkItemID = results.GetInt64(0);
                ret.JobInstanceID = results.GetInt32(1);
                ret.JobDefinitionID = results.GetInt32(2);
                ret.JobInstanceName = results.GetString(3);
                ret.JobParameters = results.GetString(4);
                ret.JobName = results.GetString(5);
                ret.JobAssemblyStrongName = results.GetString(6);
                ret.JobClassType = results.GetString(7);
                ret.JobConfigFile = results.GetString(8);
                ret.JobInstanceState = NQueue.Entities.JobInstance.ConvertStateIDToState(results.GetInt32(9));
                ret.IsSingleton = results.GetBoolean(10);
                // The TTL column holds whole minutes, as written by
                // DBJobInstance.InsertJobInstance; a stored 45 becomes a 45-minute TimeSpan.
                ret.InstanceTTLTimeSpan = new TimeSpan(0, results.GetInt32(11), 0);
                
                return ret;
            }
        }

        /// <summary>
        /// Marks a work item completed, *excludes* this work item from being 
        /// dequeued again - ie. does not allow for retries
        /// </summary>
        /// <param name="workItemID">Work Item to mark complete</param>
        /// <param name="result">Indicator of work item successful completion</param>
        public static void MarkWorkItemComplete(long workItemID, ExecutionResults result) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_WorkQueue_MarkItemCompleted");
                cmd.Parameters.Add("@WorkItemID", System.Data.SqlDbType.BigInt).Value = workItemID;
                // The ExecutionResults value is sent as its underlying integer, which serves as
                // the work item status ID.
                cmd.Parameters.Add("@WorkItemStatusID", System.Data.SqlDbType.Int).Value = Convert.ToInt32(result);
                cnn.Open();
                cmd.ExecuteNonQuery();
            }
        }
        

        /// <summary>
        /// Atomic batch on one connection and transaction: every work item is enqueued, each
        /// schedule flagged JobInstanceScheduleWasJustProcessed is marked processed, and the
        /// schedule type is marked complete with its next date. If any step throws, everything is
        /// rolled back, so no enqueued items remain without the matching schedule updates.
        /// </summary>
        public static void TransactionallyEnqueueWorkScheduleListAndMarkComplete(List<WorkItemToEnqueue> allWorkItemsToEnqueue, List< JobInstanceSchedule > instanceSchedules,
                                                                        int scheduleTypeID, DateTime? lastProcessedScheduleType, DateTime estimatedNextScheduleTypeProcessingDate,
                                                                        int hostInstanceID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                cnn.Open();
                //now do the inserts and update in a transaction
                var tran = cnn.BeginTransaction();
                try {
                    foreach (WorkItemToEnqueue itemToEnqueue in allWorkItemsToEnqueue) {
                        EnqueueWorkItem(itemToEnqueue, cnn, tran);
                    }
                    foreach (JobInstanceSchedule instanceSchedule in instanceSchedules) {
                        // Schedules without the flag are skipped, so only flagged schedules get
                        // their processed mark written.
                        if (instanceSchedule.JobInstanceScheduleWasJustProcessed) {                            
                            DBJobInstance.UpdateInstanceScheduleToShowProcessed(instanceSchedule.JobInstanceScheduleID, cnn, tran);
                        }
                    }
                    // Completing the schedule type comes last, just before Commit, so it takes
                    // effect only together with the enqueued items and schedule updates.
                    DBScheduling.MarkScheduleTypeProcessingComplete(scheduleTypeID, lastProcessedScheduleType, estimatedNextScheduleTypeProcessingDate, hostInstanceID, cnn, tran);
                    tran.Commit();
                }
                catch (Exception ex) {
                    // Rollback undoes every write from this call. The log then records how many
                    // items were attempted and for which schedule type, and the exception is
                    // rethrown unchanged.
                    tran.Rollback();
                    EventLogger.LogErrorEvent(string.Format("Failed to enqueue work items.  Tried to enqueue {0} items, for schedule type id {1}", allWorkItemsToEnqueue.Count, scheduleTypeID), ex);
                    throw;
                }
            }
        }
    }
}
