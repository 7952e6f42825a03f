/*
 * Maps host records to and from the database. Each static method opens its own connection and runs
 * one named command from DBCommon. Results come back either as nothing, as Host objects built from
 * reader columns by ordinal, or as an ID read from a return-value parameter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

namespace NQueue.DataServices {
    public class DBHost {
        public static NQueue.Entities.Host InsertHost(string hostName) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_HostInsert");
                cmd.Parameters.Add("@HostName", System.Data.SqlDbType.VarChar, 70).Value = hostName;
                // p is read only after ExecuteNonQuery, so the new host's ID comes from the
                // executed command; the cast expects the value to be an int.
                SqlParameter p = DBCommon.ReturnValueParameter(cmd);
                cnn.Open();
                cmd.ExecuteNonQuery();
                return new NQueue.Entities.Host((int)p.Value, hostName);
            }
        }

        public static void DeleteHost(int hostID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_HostDelete");
                cmd.Parameters.Add("@HostID", System.Data.SqlDbType.Int).Value = hostID;
                cnn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public static List< NQueue.Entities.Host > GetAllHosts() {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_HostsSelectAll");
                cnn.Open();
                SqlDataReader results = cmd.ExecuteReader();
                var ret = new List< NQueue.Entities.Host >();
                while (results.Read()) {
                    // Columns are read by position: ordinal 0 must be the integer ID and ordinal 1
                    // the name, so reordering the result set breaks this mapping.
                    ret.Add(new NQueue.Entities.Host(results.GetInt32(0), results.GetString(1)));
                }
                return ret;
            }
        }

        public static NQueue.Entities.Host GetHost(int hostID) {
            using (SqlConnection cnn = DBCommon.GetConnection()) {
                var cmd = DBCommon.GetCommand(cnn, "NQueue_HostsSelectOne");
                cmd.Parameters.Add("@HostID", System.Data.SqlDbType.Int).Value = hostID;
                cnn.Open();
                var results = cmd.ExecuteReader();
                // An unknown ID returns no row and surfaces as ArgumentOutOfRangeException rather
                // than a null return; only the first row is used.
                if (!results.Read()) {
                    throw new ArgumentOutOfRangeException("hostID", "Host ID not found for host " + hostID.ToString());
                }
                return new NQueue.Entities.Host(results.GetInt32(0), results.GetString(1));
            }
        }
    }
}
