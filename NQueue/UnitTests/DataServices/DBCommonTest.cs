/*
 * Checks that a connection from DBCommon.GetConnection opens and then closes, asserting the
 * connection state after each step.
 */
using System.Data.SqlClient;
using System.Data;

using NUnit.Framework;

using NQueue.DataServices;

namespace NQueue.UnitTests.DataServices
{
	[TestFixture]
	public class DBCommonTest
	{
		[Test]
		public void GetConnectionTest()
		{
			SqlConnection conn1 = DBCommon.GetConnection();
			conn1.Open();
			Assert.AreEqual( ConnectionState.Open, conn1.State );
			conn1.Close();
			Assert.AreEqual( ConnectionState.Closed, conn1.State );
		}
	}
}
