/*
 * Stores, removes and reads job definitions through stored procedures. Each call opens its own
 * connection from the default key and disposes it when done. The insert builds the returned
 * JobDefinition from the caller's own arguments and uses the procedure's return value as the new
 * ID, rather than reading the row back. Both read methods map rows through
 * PopulateJobDefinitionFromReader, which depends on a fixed column order.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;


using NQueue.Entities;
using System.Collections.Generic;

namespace NQueue.DataServices
{
    public class DBJobDefinition
    {
        public static JobDefinition InsertJobDefinition(string jobName, string jobDescription, string jobAssemblyStrongName, string jobClassType, string jobConfigFile)
        {
            using (SqlConnection cnn = DBCommon.GetConnection())
            {
                SqlCommand cmd = DBCommon.GetCommand(cnn, "NQueue_JobDefinitionInsert");

                cmd.Parameters.Add("@JobName", SqlDbType.VarChar, 70).Value = jobName;
                cmd.Parameters.Add("@JobDescription", SqlDbType.VarChar, 300).Value = jobDescription;
                cmd.Parameters.Add("@JobAssemblyStrongName", SqlDbType.NVarChar, 256).Value = jobAssemblyStrongName;
                cmd.Parameters.Add("@JobClassType", SqlDbType.NVarChar, 256).Value = jobClassType;
                // A size of -1 maps to nvarchar(max), so the config file text has no length cap,
                // unlike the other fields.
                cmd.Parameters.Add("@JobConfigFile", SqlDbType.NVarChar, -1).Value = jobConfigFile;

                // This parameter is added before execution so that the procedure's RETURN value
                // can be taken as the new row's ID below.
                SqlParameter retVal = DBCommon.ReturnValueParameter(cmd);
          
                cnn.Open();
                cmd.ExecuteNonQuery();

                JobDefinition def = new JobDefinition();
                def.JobName = jobName;
                def.JobDescription = jobDescription;
                def.JobAssemblyStrongName = jobAssemblyStrongName;
                def.JobClassType = jobClassType;
                def.JobConfigFile = jobConfigFile;
                // The cast assumes the procedure returns an int ID. The value is only present
                // after ExecuteNonQuery has completed.
                def.JobDefinitionID = (int)retVal.Value;

                return def;

            }

        }

        public static void DeleteJobDefinition(int jobDefinitionID)
        {
            using (SqlConnection cnn = DBCommon.GetConnection())
            {
                SqlCommand cmd = DBCommon.GetCommand(cnn, "NQueue_JobDefinitionDelete");

                cmd.Parameters.Add("@JobDefinitionID", SqlDbType.Int).Value = jobDefinitionID;

                cnn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// When the procedure returns no rows, the result is an empty list, not null.
        /// </summary>
        public static List<JobDefinition> GetAllJobDefinitions()
        {
            using (SqlConnection cnn = DBCommon.GetConnection())
            {
                SqlCommand cmd = DBCommon.GetCommand(cnn, "NQueue_JobDefinitionSelectAll");

                cnn.Open();
                SqlDataReader results = cmd.ExecuteReader();
                List<JobDefinition> retVal = new List<JobDefinition>();

                while (results.Read())
                {
                    JobDefinition def = PopulateJobDefinitionFromReader(results);

                    retVal.Add(def);
                }

                return retVal;
            }
        }


        /// <summary>
        /// Columns are read by position: 0 is the ID, then name, description, assembly strong name,
        /// class type and config file. GetString throws on a NULL value, so a NULL in any of
        /// columns 1 to 5 makes the read fail.
        /// </summary>
        static JobDefinition PopulateJobDefinitionFromReader(SqlDataReader results)
        {
            JobDefinition def = new JobDefinition();
            def.JobDefinitionID = results.GetInt32(0);
            def.JobName = results.GetString(1);
            def.JobDescription = results.GetString(2);
            def.JobAssemblyStrongName = results.GetString(3);
            def.JobClassType = results.GetString(4);
            def.JobConfigFile = results.GetString(5);
            return def;
        }

        public static JobDefinition GetJobDefinition(int jobDefinitionID)
        {
            using (SqlConnection cnn = DBCommon.GetConnection())
            {
                SqlCommand cmd = DBCommon.GetCommand(cnn, "NQueue_JobDefinitionsSelectOne");

                cmd.Parameters.Add("@JobDefinitionID", SqlDbType.Int).Value = jobDefinitionID;

                cnn.Open();
                SqlDataReader results = cmd.ExecuteReader();


                // When the procedure returns zero rows, this throws with the parameter name. If it
                // returns several rows, only the first is used.
                if (!results.Read())
                {
                    throw new ArgumentOutOfRangeException("jobDefinitionID", "Job Definition not found for Job Definition ID " + jobDefinitionID.ToString());
                }

                return PopulateJobDefinitionFromReader(results);
            }
        }

    }
}
