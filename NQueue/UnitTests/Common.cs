/*
 * Helpers that run raw SQL text against the test database, outside the data-service classes, so
 * tests can set up rows, clean them up or check them. Every call gets its own connection from
 * DBCommon.GetConnection and disposes the connection and command when it returns. The overloads
 * with parameters add SqlParameter values to the command. The ExecuteScalarInt overloads unbox the
 * first column of the first row as an int.
 */
using System.Data;
using System.Data.SqlClient;
using NQueue.DataServices;

namespace NQueue.UnitTests
{
	public class Common
	{
		public static void ExecuteNonQuery( string sql )
		{
			using( SqlConnection conn = DBCommon.GetConnection() )
			using( SqlCommand comm = new SqlCommand() )
			{
				comm.Connection = conn;
				comm.CommandText = sql;
				comm.CommandType = CommandType.Text;
				conn.Open();
				comm.ExecuteNonQuery();
			}
		}

		public static void ExecuteNonQuery( string sql, params SqlParameter[] parameters )
		{
			using( SqlConnection conn = DBCommon.GetConnection() )
			using( SqlCommand comm = new SqlCommand() )
			{
				comm.Connection = conn;
				comm.CommandText = sql;
				comm.CommandType = CommandType.Text;
				// When a caller passes null explicitly for the params array, no parameters are
				// added and the SQL runs as written.
				if( parameters != null )
					comm.Parameters.AddRange( parameters );
				conn.Open();
				comm.ExecuteNonQuery();
			}
		}

		public static int ExecuteScalarInt( string sql )
		{
			using( SqlConnection conn = DBCommon.GetConnection() )
			using( SqlCommand comm = new SqlCommand() )
			{
				comm.Connection = conn;
				comm.CommandText = sql;
				comm.CommandType = CommandType.Text;
				conn.Open();
				// An empty result gives null and a SQL NULL gives DBNull, so this unboxing cast
				// throws in both cases, as it does for any column type other than int.
				return (int)comm.ExecuteScalar();
			}
		}

		public static int ExecuteScalarInt( string sql, params SqlParameter[] parameters )
		{
			using( SqlConnection conn = DBCommon.GetConnection() )
			using( SqlCommand comm = new SqlCommand() )
			{
				comm.Connection = conn;
				comm.CommandText = sql;
				comm.CommandType = CommandType.Text;
				if( parameters != null )
					comm.Parameters.AddRange( parameters );
				conn.Open();
				return (int)comm.ExecuteScalar();
			}
		}
	}
}
