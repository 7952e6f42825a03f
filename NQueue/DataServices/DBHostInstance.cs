/*
 * Stores and reads host instances, the per-server records tied to a host ID. An insert returns an
 * entity filled from the arguments plus the ID read back from a return-value parameter. Both list
 * queries share PopulateHostInstanceList, which opens the caller's connection and maps four
 * columns. The single-row lookup maps its own columns, in a different order. Each public method
 * owns and disposes its connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

namespace NQueue.DataServices {
    public class DBHostInstance {

        public static NQueue.Entities.HostInstance InsertHostInstance(int hostID, string serverName) {            
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_HostInstanceInsert");
                cmd.Parameters.Add("@HostID", System.Data.SqlDbType.Int).Value = hostID;
                cmd.Parameters.Add("@ServerName", System.Data.SqlDbType.VarChar, 256).Value = serverName;
                SqlParameter p = DBCommon.ReturnValueParameter(cmd);
                cnn.Open();
                cmd.ExecuteNonQuery();
                // Only HostID, ServerName and HostInstanceID are set here; HostName is not
                // returned by the insert, so it stays at the entity's default.
                var hostInstance = new NQueue.Entities.HostInstance();
                hostInstance.HostID = hostID;
                hostInstance.ServerName = serverName;
                hostInstance.HostInstanceID = (int)p.Value;
                return hostInstance;
            }
        }

        public static void DeleteHostInstance(int hostInstanceID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_HostInstanceDelete");
                cmd.Parameters.Add("@HostInstanceID", System.Data.SqlDbType.Int).Value = hostInstanceID;
                cnn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public static List< NQueue.Entities.HostInstance > GetAllHostInstances() {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_HostInstancesSelectAll");
                // The connection is passed unopened because PopulateHostInstanceList opens it;
                // opening it here first would make that second Open throw.
                return PopulateHostInstanceList(cnn, cmd);
            }
        }
        public static List< NQueue.Entities.HostInstance > GetAllHostInstances(int hostID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_HostInstancesSelectAllForHost");
                cmd.Parameters.Add("@HostID", System.Data.SqlDbType.Int).Value = hostID;
                return PopulateHostInstanceList(cnn, cmd);
            }
        }

        /// <summary>
        /// Precondition: cnn must be closed and must be the connection cmd was created on. This
        /// method opens it but leaves closing to the caller's using block. Rows map by ordinal as
        /// instance ID, host ID, server name, host name, and no rows gives an empty list.
        /// </summary>
        private static List< NQueue.Entities.HostInstance > PopulateHostInstanceList(SqlConnection cnn, SqlCommand cmd) {
            cnn.Open();
            var ret = new List<NQueue.Entities.HostInstance >();
            var results = cmd.ExecuteReader();
            while (results.Read()) {
                var rec = new NQueue.Entities.HostInstance();
                rec.HostInstanceID = results.GetInt32(0);
                rec.HostID = results.GetInt32(1);
                rec.ServerName = results.GetString(2);
                rec.HostName = results.GetString(3);
                ret.Add(rec);
            }
            return ret;
        }

        public static NQueue.Entities.HostInstance GetHostInstance(int hostInstanceID) {
            using (var cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_HostInstancesSelectOne");
                cmd.Parameters.Add("@HostInstanceID", System.Data.SqlDbType.Int).Value = hostInstanceID;
                cnn.Open();
                var result = cmd.ExecuteReader();
                // A missing ID throws ArgumentOutOfRangeException instead of returning null.
                if (!result.Read()) {
                    throw new ArgumentOutOfRangeException("hostInstanceID", "HostInstance not found for host instance ID " + hostInstanceID.ToString());
                }
                NQueue.Entities.HostInstance hostInstance = new NQueue.Entities.HostInstance();
                // This result set starts at the host ID, not the instance ID, so its ordinals
                // differ from PopulateHostInstanceList; the instance ID is copied from the
                // argument instead of read.
                hostInstance.HostID = result.GetInt32(0);
                hostInstance.ServerName = result.GetString(1);
                hostInstance.HostName = result.GetString(2);
                hostInstance.HostInstanceID = hostInstanceID;
                return hostInstance;
            }
        }
    }
}
