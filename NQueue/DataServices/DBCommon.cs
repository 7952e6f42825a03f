/*
 * Builds SQL Server connections and stored-procedure commands from named configuration entries.
 * GetConnection resolves a key through ReadConnectionString, which looks in the connectionStrings
 * section first and then in appSettings, and returns the connection unopened. GetCommand and
 * ReturnValueParameter prepare stored-procedure calls whose integer return value can be read after
 * execution.
 */
using System;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;




using NQueue.Entities;

namespace NQueue.DataServices
{
    public class DBCommon
    {
        public static SqlConnection GetConnection()
        {
            return GetConnection(NQueue.Client.DataServices.DBCommon.CONNECTIONSTRING_APP_KEY);
        }

        public static SqlConnection GetConnection(string databaseKey)
        {
            string cnnString = ReadConnectionString(databaseKey);

            // An entry that exists but is blank or only whitespace is rejected here, so a value of
            // "   " fails the same way as a missing key.
            if (cnnString == null || cnnString.Trim() == "")
            {
                throw new InvalidOperationException("Could not find the connection string given by the key: " + databaseKey);
            }
            
            return new SqlConnection(cnnString);
        }

        public static string ReadConnectionString(string databaseKey)
        {
            ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings[databaseKey];
            // A connectionStrings entry wins over an appSettings entry with the same key, and the
            // lookup falls through only when it is absent.
            if (cs != null) 
                return cs.ConnectionString;

            string unencrypted = ConfigurationManager.AppSettings[databaseKey];

            // A key missing from both sections throws here, while an empty appSettings value is
            // returned as-is and left for GetConnection to reject.
            if (unencrypted == null)
            {
                throw new InvalidOperationException("Could not find the connection string given by the key: " + databaseKey);
            }

            return unencrypted;
        }

        public static SqlCommand GetCommand(SqlConnection cnn, string commandText)
        {
            SqlCommand cmd = cnn.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = commandText;
            return cmd;
        }

        public static SqlParameter ReturnValueParameter(SqlCommand cmd)
        {
            // The value of this parameter can only be read after the command has been executed.
            SqlParameter retVal = cmd.Parameters.Add("@RETURN_VALUE", SqlDbType.Int);
            retVal.Direction = ParameterDirection.ReturnValue;
            return retVal;
        }

        public static object DBNull
        {
            get { return System.DBNull.Value; }
        }

        public static void ExecuteParameterlessNonQuery(SqlConnection cnn, string storedProcName)
        {
            // The using block disposes the connection the caller passed in, so that connection
            // cannot be reused after this call.
            using (cnn)
            {
                SqlCommand command = cnn.CreateCommand();
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = storedProcName;
                cnn.Open();
                command.ExecuteNonQuery();

            } //end using

        }
    }
}
