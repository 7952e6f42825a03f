/*
 * Reads schedule types and manages their processing mark, with each write carrying the ID of the
 * host instance involved. MarkScheduleTypeAsBeingProcessed reports a database concurrency
 * violation as false rather than an exception. MarkScheduleTypeProcessingComplete writes the last
 * and next processing dates, either alone or inside a caller's transaction.
 * RemoveScheduleTypeProcessingMark clears the mark. Rows from both reads are mapped by
 * PopulateScheduleTypeRecord.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

namespace NQueue.DataServices {
    public class DBScheduling {

        public static List< NQueue.Entities.ScheduleType > GetAllScheduleTypes() {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_JobSchedule_GetAllSchedules");
                cnn.Open();
                SqlDataReader results = cmd.ExecuteReader();
                var ret = new List< NQueue.Entities.ScheduleType >();
                while (results.Read()) {
                    var rec = PopulateScheduleTypeRecord(results);
                    ret.Add(rec);
                }
                return ret;
            }
        }

        /// <summary>
        /// Expects eight columns in order: ID, name, processing flag, last processed, next due,
        /// processing host instance, strong name, class name. Ordinals 3 to 5 may be null and map
        /// to null nullable properties; the rest are read without null checks.
        /// </summary>
        private static NQueue.Entities.ScheduleType PopulateScheduleTypeRecord(SqlDataReader results) {
            var rec = new NQueue.Entities.ScheduleType();
            rec.ScheduleTypeID = results.GetInt32(0);
            rec.ScheduleTypeName = results.GetString(1);
            rec.CurrentlyProcessing = results.GetBoolean(2);
            if (!results.IsDBNull(3)) {
                rec.LastProcessed = results.GetDateTime(3);
            }
            else {
                rec.LastProcessed = null;
            }
            if (! results.IsDBNull(4)) {
                rec.NextProcessDue = results.GetDateTime(4);
            }
            else {
                rec.NextProcessDue = null;
            }
            // new int?() is a nullable with no value, the same null the if/else blocks above
            // produce for the two dates.
            rec.ProcessingHostInstanceID = results.IsDBNull(5) ? new int? () : results.GetInt32(5);
            rec.ScheduleTypeStrongName = results.GetString(6);
            rec.ScheduleTypeClassName = results.GetString(7);

            return rec;
        }

        public static bool MarkScheduleTypeAsBeingProcessed(int scheduleTypeID, DateTime? lastProcessingDate, int hostInstanceID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_JobSchedule_MarkScheduleTypeAsBeingProcessed");
                cmd.Parameters.Add("@ScheduleTypeID", System.Data.SqlDbType.Int).Value = scheduleTypeID;   
                // A null last-processing date is sent as DBCommon.DBNull instead of a C# null, so
                // the parameter is still supplied.
                cmd.Parameters.Add("@LastProcessedDate", System.Data.SqlDbType.DateTime).Value = lastProcessingDate ?? DBCommon.DBNull;
                cmd.Parameters.Add("@ProcessingHostInstanceID", System.Data.SqlDbType.Int).Value = hostInstanceID;
                cnn.Open();
                try {
                    cmd.ExecuteNonQuery();
                    return true;
                }
                catch (SqlException ex) {
                    // Only an error of severity class 16 whose first message is exactly
                    // "Concurrency violation" returns false. Any other SQL error, including the
                    // same condition with different message text, is logged and rethrown. Changing
                    // the message raised by the database would therefore turn false results into
                    // exceptions.
                    if (ex.Class == 16 && ex.Errors[0].Message == "Concurrency violation") {
                        return false;
                    }
                    else {
                        NQueue.Client.EventLogger.LogErrorEvent("Error trying to mark schedule type as in process", ex);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload that opens its own connection and passes a null transaction, so the
        /// update runs on its own.
        /// </summary>
        public static void MarkScheduleTypeProcessingComplete(int scheduleTypeID, DateTime? lastProcessingDate, DateTime nextProcessingDate, int hostInstanceID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                cnn.Open();
                MarkScheduleTypeProcessingComplete(scheduleTypeID, lastProcessingDate, nextProcessingDate, hostInstanceID, cnn, null);
            }
        }

        /// <summary>
        /// cnn must already be open, since this overload never opens it. The transaction is
        /// attached only when tran is not null, so the same code serves standalone calls and
        /// DBWorkQueue's transactional enqueue.
        /// </summary>
        public static void MarkScheduleTypeProcessingComplete(int scheduleTypeID, DateTime? lastProcessingDate, DateTime nextProcessingDate, int hostInstanceID, SqlConnection cnn, SqlTransaction tran) {
            var cmd = DBCommon.GetCommand(cnn, "NQueue_JobSchedule_ShowScheduleProcessed");
            if (tran != null) {
                cmd.Transaction = tran;
            }
            cmd.Parameters.Add("@ScheduleTypeID", System.Data.SqlDbType.Int).Value = scheduleTypeID;
            cmd.Parameters.Add("@LastProcessedDate", System.Data.SqlDbType.DateTime).Value = lastProcessingDate ?? DBCommon.DBNull;
            cmd.Parameters.Add("@NextProcessingDate", System.Data.SqlDbType.DateTime).Value = nextProcessingDate;
            cmd.Parameters.Add("@ProcessingHostInstanceID", System.Data.SqlDbType.Int).Value = hostInstanceID;
            try {
                cmd.ExecuteNonQuery();
            }
            catch (SqlException ex) {
                // The error is logged and then rethrown with throw;, so the caller still receives
                // the original exception and stack trace.
                NQueue.Client.EventLogger.LogErrorEvent("Error marking schedule processing as complete - schedule type table may be in an inconsistent state", ex);
                throw;
            }
        }

        public static void RemoveScheduleTypeProcessingMark(int scheduleTypeID, int hostInstanceID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_JobSchedule_RemoveProcessMark");
                cmd.Parameters.Add("@ScheduleTypeID", System.Data.SqlDbType.Int).Value = scheduleTypeID;
                cmd.Parameters.Add("@ProcessingHostInstanceID", System.Data.SqlDbType.Int).Value = hostInstanceID;
                cnn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public static NQueue.Entities.ScheduleType GetSchedule(int scheduleTypeID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_JobSchedule_GetScheduleType");
                cmd.Parameters.Add("@ScheduleTypeID", System.Data.SqlDbType.Int).Value = scheduleTypeID;
                cnn.Open();
                SqlDataReader results = cmd.ExecuteReader();
                // An unknown ID throws ArgumentOutOfRangeException instead of returning null.
                if (!results.Read()) {
                    throw new ArgumentOutOfRangeException("scheduleTypeID", "Schedule Type not found for Schedule Type ID " + scheduleTypeID.ToString());
                }
                return PopulateScheduleTypeRecord(results);
            }
        }
        
    }

}
