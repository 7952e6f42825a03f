/*
 * Reads and writes job instances and their schedules: insert, delete, lookup by ID or name,
 * schedule attachment and state updates. Job instance rows all pass through
 * PopulateJobInstanceFromReader and schedule rows through PopulateJobInstanceScheduleList, so both
 * depend on fixed column ordinals. Most methods open and dispose their own connection.
 * UpdateInstanceScheduleToShowProcessed instead runs on an open connection and transaction
 * supplied by a caller, so it can be grouped with other writes. The TTL travels as whole minutes
 * in both directions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

namespace NQueue.DataServices {
    public class DBJobInstance {
        public static NQueue.Entities.JobInstance InsertJobInstance(int jobDefinitionID, string jobInstanceName, int hostID, TimeSpan instanceTTLTimeSpan, string jobParameters, bool isSingleton) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                SqlCommand cmd = DBCommon.GetCommand(cnn, "NQueue_JobInstanceInsert");
                cmd.Parameters.Add("@JobDefinitionID", System.Data.SqlDbType.Int).Value = jobDefinitionID;
                cmd.Parameters.Add("@JobInstanceName", System.Data.SqlDbType.VarChar, 70).Value = jobInstanceName;
                cmd.Parameters.Add("@HostID", System.Data.SqlDbType.Int).Value = hostID;
                // The TTL is stored as whole minutes and the cast truncates: a TimeSpan of 90
                // seconds has TotalMinutes 1.5 and is sent as 1, and 30 seconds is sent as 0.
                cmd.Parameters.Add("@InstanceTTLTimeSpan", System.Data.SqlDbType.Int).Value = (int)instanceTTLTimeSpan.TotalMinutes;
                // Size -1 declares an NVarChar(max) parameter, so job parameters carry no length
                // limit here, unlike the 70-character instance name.
                cmd.Parameters.Add("@JobParameters", System.Data.SqlDbType.NVarChar, -1).Value = jobParameters;
                cmd.Parameters.Add("@Singleton", System.Data.SqlDbType.Bit).Value = isSingleton;
                SqlParameter p = DBCommon.ReturnValueParameter(cmd);
                cnn.Open();
                cmd.ExecuteNonQuery();
                // The returned entity is built from the arguments rather than re-read. The
                // original TimeSpan is kept untruncated, JobName is not set, and the state is
                // taken to be Enabled.
                var jobInstance = new NQueue.Entities.JobInstance();
                jobInstance.JobDefinitionID = jobDefinitionID;
                jobInstance.JobInstanceName = jobInstanceName;
                jobInstance.HostID = hostID;
                jobInstance.InstanceTTLTimeSpan = instanceTTLTimeSpan;
                jobInstance.JobParameters = jobParameters;
                jobInstance.JobInstanceID = (int)p.Value;
                jobInstance.JobInstanceState = NQueue.Entities.JobInstanceStates.Enabled;
                jobInstance.IsSingleton = isSingleton;
                return jobInstance;
            }
        }

        public static void DeleteJobInstance(int jobInstanceID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_JobInstanceDelete");
                cmd.Parameters.Add("@JobInstanceID", System.Data.SqlDbType.Int).Value = jobInstanceID;
                cnn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public static NQueue.Entities.JobInstance GetJobInstance(int jobInstanceID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_JobInstanceSelectOne");
                cmd.Parameters.Add("@JobInstanceID", System.Data.SqlDbType.Int).Value = jobInstanceID;
                cnn.Open();
                SqlDataReader results = cmd.ExecuteReader();
                if (!results.Read()) {
                    throw new ArgumentOutOfRangeException("jobInstanceID", "Job instance not found for Job Instance ID " + jobInstanceID.ToString());
                }
                return PopulateJobInstanceFromReader(results);
            }
        }

        public static NQueue.Entities.JobInstance GetJobInstance(string jobInstanceName) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_GetJobInstanceByName");
                cmd.Parameters.Add("@JobInstanceName", System.Data.SqlDbType.VarChar, 70).Value = jobInstanceName;
                cnn.Open();
                SqlDataReader result = cmd.ExecuteReader();
                if (!result.Read()) {
                    throw new ArgumentOutOfRangeException("jobInstanceName", "Job instance not found for Job Instance name " + jobInstanceName);
                }
                NQueue.Entities.JobInstance ret = PopulateJobInstanceFromReader(result);
                // A second row means the name matched more than one instance. Rather than pick
                // one, the lookup fails with InvalidOperationException; no rows gives
                // ArgumentOutOfRangeException instead.
                if (result.Read()) {
                    throw new InvalidOperationException("More than one job instance returned for job instance with name: " + jobInstanceName);
                }
                return ret;
            }
        }

        public static List< NQueue.Entities.JobInstance > GetAllJobInstances() {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_JobInstanceSelectAll");
                return GetJobInstanceListFromCommandObject(cnn, cmd);
            }
        }
        public static List< NQueue.Entities.JobInstance > GetAllJobInstances(int jobDefinitionID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_JobInstanceSelectAllForJob");
                cmd.Parameters.Add("@JobDefinitionID", System.Data.SqlDbType.Int).Value = jobDefinitionID;
                
                // As in the parameterless overload, the unopened connection is handed over and
                // opened inside GetJobInstanceListFromCommandObject.
                return GetJobInstanceListFromCommandObject(cnn, cmd);
            }
        }

        /// <summary>
        /// Requires cnn to be unopened and to belong to cmd. It opens the connection, maps every
        /// row through PopulateJobInstanceFromReader, and returns an empty list when no rows come
        /// back.
        /// </summary>
        private static List<NQueue.Entities.JobInstance> GetJobInstanceListFromCommandObject(SqlConnection cnn, SqlCommand cmd) {
            cnn.Open();
            var results = cmd.ExecuteReader();
            var ret = new List< NQueue.Entities.JobInstance >();
            while (results.Read()) {
                ret.Add(PopulateJobInstanceFromReader(results));
            }
            return ret;

        }

        /// <summary>
        /// Expects the reader on a row with nine columns in this order: instance ID, definition ID,
        /// instance name, host ID, TTL minutes, parameters, job name, state ID, singleton flag.
        /// None are null-checked, so a null in any of them throws on read.
        /// </summary>
        private static NQueue.Entities.JobInstance PopulateJobInstanceFromReader(SqlDataReader results) {
            var ret = new NQueue.Entities.JobInstance();
            ret.JobInstanceID = results.GetInt32(0);
            ret.JobDefinitionID = results.GetInt32(1);
            ret.JobInstanceName = results.GetString(2);
            ret.HostID = results.GetInt32(3);
            // Rebuilds the TTL from the stored minute count, so a stored 90 becomes a TimeSpan of
            // 1 hour 30 minutes.
            ret.InstanceTTLTimeSpan = new TimeSpan(0, results.GetInt32(4), 0);
            ret.JobParameters = results.GetString(5);
            ret.JobName = results.GetString(6);
            // The integer state ID goes through JobInstance.ConvertStateIDToState, while
            // UpdateJobInstanceState writes the enum's integer value directly.
            ret.JobInstanceState = NQueue.Entities.JobInstance.ConvertStateIDToState(results.GetInt32(7));
            ret.IsSingleton = results.GetBoolean(8);
            return ret;
        }

        /// <summary>
        /// Returns the new schedule's ID, read from the return-value parameter after the command
        /// runs; schedule parameters are sent as an unbounded NVarChar string.
        /// </summary>
        public static int InsertInstanceSchedule(int jobInstanceID, int scheduleTypeID, string scheduleParameters) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_JobInstance_InsertSchedule");
                cmd.Parameters.Add("@JobInstanceID", System.Data.SqlDbType.Int).Value = jobInstanceID;
                cmd.Parameters.Add("@ScheduleTypeID", System.Data.SqlDbType.Int).Value = scheduleTypeID;
                cmd.Parameters.Add("@ScheduleParameters", System.Data.SqlDbType.NVarChar, -1).Value = scheduleParameters;
                SqlParameter p = DBCommon.ReturnValueParameter(cmd);
                cnn.Open();
                cmd.ExecuteNonQuery();
                return (int)p.Value;
            }
        }

        public static void DeleteInstanceSchedule(int jobInstanceScheduleID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_JobInstance_DeleteSchedule");
                cmd.Parameters.Add("@JobInstanceScheduleID", System.Data.SqlDbType.Int).Value = jobInstanceScheduleID;

                cnn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public static List< NQueue.Entities.JobInstanceSchedule > GetJobInstanceSchedulesForJobInstance(int jobInstanceID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_JobInstanceSchedule_GetForJob");
                cmd.Parameters.Add("@JobInstanceID", System.Data.SqlDbType.Int).Value = jobInstanceID;
                cnn.Open();
                // The connection is opened here, before the helper runs, because
                // PopulateJobInstanceScheduleList executes the command without opening it, unlike
                // the job instance list helper.
                return PopulateJobInstanceScheduleList(cmd);
            }
        }

        /// <summary>
        /// Runs inside a caller's unit of work: cnn must already be open, or
        /// InvalidOperationException is thrown, and it is neither opened nor closed here.
        /// DBWorkQueue.TransactionallyEnqueueWorkScheduleListAndMarkComplete calls it so that
        /// marking a schedule processed commits or rolls back together with the enqueued work.
        /// </summary>
        public static void UpdateInstanceScheduleToShowProcessed(int jobInstanceScheduleID, System.Data.SqlClient.SqlConnection cnn, System.Data.SqlClient.SqlTransaction tran) {
            if (cnn.State != System.Data.ConnectionState.Open) {
                throw new InvalidOperationException("Connection passed in was not open, was: " + cnn.State.ToString());
            }
            var cmd = DBCommon.GetCommand(cnn, "NQueue_JobInstanceSchedule_MarkLastProcessed");
            // The transaction is assigned even when null, so when cnn has a pending transaction,
            // tran must be that transaction for the command to run.
            cmd.Transaction = tran;
            cmd.Parameters.Add("@JobInstanceScheduleID", System.Data.SqlDbType.Int).Value = jobInstanceScheduleID;
            cmd.ExecuteNonQuery();
        }

        public static List< NQueue.Entities.JobInstanceSchedule > GetJobInstanceSchedulesForScheduleType(int scheduleTypeID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_JobInstanceSchedule_GetForScheduleType");
                cmd.Parameters.Add("@ScheduleTypeID", System.Data.SqlDbType.Int).Value = scheduleTypeID;
                cnn.Open();
                return PopulateJobInstanceScheduleList(cmd);
            }
        }

        /// <summary>
        /// Precondition: the command's connection must already be open. Ordinal 3, the last run
        /// time, is the only column checked for null, and a null there becomes a null
        /// InstanceScheduleLastRun.
        /// </summary>
        private static List<NQueue.Entities.JobInstanceSchedule> PopulateJobInstanceScheduleList(SqlCommand cmd) {
            var results = cmd.ExecuteReader();
            var ret = new List<NQueue.Entities.JobInstanceSchedule>();
            while (results.Read()) {
                var rec = new NQueue.Entities.JobInstanceSchedule();
                rec.JobInstanceScheduleID = results.GetInt32(0);
                rec.JobInstanceID = results.GetInt32(1);
                rec.ScheduleTypeID = results.GetInt32(2);
                if (results.IsDBNull(3)) {
                    rec.InstanceScheduleLastRun = null;                  
                }
                else {
                    rec.InstanceScheduleLastRun = results.GetDateTime(3);
                }
                rec.ScheduleParameters = results.GetString(4);                
                rec.ScheduleTypeName = results.GetString(5);
                ret.Add(rec);
            }
            return ret;

        }

        public static void UpdateJobInstanceState(int jobInstanceID, NQueue.Entities.JobInstanceStates jobInstanceState) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_JobInstanceUpdateState");
                cmd.Parameters.Add("@JobInstanceID", System.Data.SqlDbType.Int).Value = jobInstanceID;
                // The enum is sent as its underlying integer, so the enum numbering must line up
                // with the state IDs stored in the database.
                cmd.Parameters.Add("@JobInstanceStateID", System.Data.SqlDbType.Int).Value = (int)jobInstanceState;
                cnn.Open();
                cmd.ExecuteNonQuery();
            }

        }

    }
}
