using System;
using System.Configuration;

using System.Data;
using System.Data.SqlClient;

namespace NQueue.Client.DataServices
{
	/// <summary>
	/// A class of general methods for using Data Blocks for the NQueue
	/// </summary>
	public class DBCommon
	{
		// handy ways to access the connectionstring to the NQueue database
		public const string CONNECTIONSTRING_APP_KEY = "cnn.NQueue";

		/// <summary>
		/// Uses the "cnn.NQueue" app setting and throws if it is missing or blank.
		/// </summary>
		public static SqlConnection GetConnection ()
		{
			return GetConnection(CONNECTIONSTRING_APP_KEY);
		}

		public static SqlConnection GetConnection (string databaseKey)
		{
			string connectionString = ReadConnectionString(databaseKey);

			// ReadConnectionString already throws on a missing key, so this check only adds the
			// empty or whitespace-only case.
			if (connectionString == null || connectionString.Trim() == "")
				throw new InvalidOperationException("Could not find the connection string given by the key: " + databaseKey);

			// create a SqlConnection object to open the database
			return new SqlConnection (connectionString);
		}

		public static string ReadConnectionString(string databaseKey)
		{
			string connectionString = ConfigurationManager.AppSettings [databaseKey];

			if (connectionString == null)
				throw new InvalidOperationException("Could not find the connection string given by the key: " + databaseKey);

			return connectionString;
		}

		/// <summary>
		/// A central function that gets a SqlCommand object
		/// </summary>
		/// <param name="cnn"></param>
		/// <param name="commandText"></param>
		/// <returns></returns>
		public static SqlCommand GetCommand (SqlConnection cnn, string commandText)
		{
			SqlCommand cmd = cnn.CreateCommand ();
			// Every command built here runs as a stored procedure, so commandText must be a
			// procedure name, not SQL text.
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = commandText;
			return cmd;
		}


		/// <summary>
		/// Creates an SqlParameter to retrieve the return code of a stored procedure
		/// </summary>
		/// <param name="cmd"></param>
		public static SqlParameter ReturnValueParameter(SqlCommand cmd)
		{
			// Read the returned parameter's Value only after the command has run; before that it
			// holds nothing from the procedure.
			SqlParameter ret = cmd.Parameters.Add ("@RETURN_VALUE", SqlDbType.Int);
			ret.Direction = ParameterDirection.ReturnValue;
			return ret;
		}

		public static object DBNull
		{
			get { return System.DBNull.Value;}
		}

		public static void ExecuteParameterlessNonQuery(SqlConnection cnn, string storedProcName)
		{
			// The using disposes the caller's connection, so it cannot be used again after this
			// call.
			using (cnn)
			{
				SqlCommand cmd = cnn.CreateCommand();
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = storedProcName;

				cnn.Open();

				cmd.ExecuteNonQuery();
			}
		}

	} // end of class
} // end of namespace
