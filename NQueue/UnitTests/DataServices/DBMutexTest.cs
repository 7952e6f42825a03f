/*
 * Tests the database-backed named mutex by checking rows of the Mutex table directly with SQL
 * counts around calls that obtain, release and delete a mutex named by a fresh GUID.
 */
using System;
using NQueue.Client.DataServices;
using NUnit.Framework;

namespace NQueue.UnitTests.DataServices
{
    [TestFixture]
    public class DBMutexTest
    {
        private readonly string _machineName = Environment.MachineName;
        /// <summary>
        /// Passed explicitly to every DBMutex call.
        /// </summary>
        private readonly string _connectionString = DBCommon.ReadConnectionString(DBCommon.CONNECTIONSTRING_APP_KEY);

        [Test]
        public void GetAndDeleteMutex()
        {
            var testMutexGuid = Guid.NewGuid().ToString();
            // The GUID name is embedded as text in the query, so it matches only this test's rows.
            var getMutexCountSQL = string.Format("select count(*) from Mutex where MutexName = '{0}'", testMutexGuid);

            Assert.AreEqual(0, Common.ExecuteScalarInt(getMutexCountSQL));

            int? existingMutexIDForObtain;
            Assert.IsTrue(DBMutex.ObtainMutex(_connectionString, testMutexGuid, _machineName, new TimeSpan(0, 1, 0), out existingMutexIDForObtain));
            int? existingMutexIDForFailureObtain;
            // A second obtain for the same name must fail, even from the same machine, while the
            // first one-minute hold is in place; its out value is not used.
            Assert.IsFalse(DBMutex.ObtainMutex(_connectionString, testMutexGuid, _machineName, new TimeSpan(0, 1, 0), out existingMutexIDForFailureObtain));

            // The failed attempt must not add a row, so the count stays at 1.
            Assert.AreEqual(1, Common.ExecuteScalarInt(getMutexCountSQL));

            // The successful obtain filled the out ID; deleting by it removes the row, so this
            // test needs no SQL cleanup.
            DBMutex.DeleteMutex(_connectionString, existingMutexIDForObtain.Value, _machineName);
        }

        [Test]
        public void GetAndReleaseMutex()
        {
            var testMutexGuid = Guid.NewGuid().ToString();
            var getMutexNotReleasedCountSQL = string.Format("select count(*) from Mutex where MutexName = '{0}' and ServerWithLock is not null", testMutexGuid);
            var getMutexReleasedCountSQL = string.Format("select count(*) from Mutex where MutexName = '{0}' and ServerWithLock is null", testMutexGuid);

            Assert.AreEqual(0, Common.ExecuteScalarInt(getMutexNotReleasedCountSQL));

            int? existingMutexIDForObtain;
            Assert.IsTrue(DBMutex.ObtainMutex(_connectionString, testMutexGuid, _machineName, new TimeSpan(0, 1, 0), out existingMutexIDForObtain));

            Assert.AreEqual(1, Common.ExecuteScalarInt(getMutexNotReleasedCountSQL));

            // Releasing keeps the row but clears ServerWithLock, which the two counts below check
            // from both sides.
            DBMutex.ReleaseMutex(_connectionString, existingMutexIDForObtain.Value, _machineName);

            Assert.AreEqual(1, Common.ExecuteScalarInt(getMutexReleasedCountSQL));
            Assert.AreEqual(0, Common.ExecuteScalarInt(getMutexNotReleasedCountSQL));

            // Because release leaves the row in place, the test removes it with SQL.
            Common.ExecuteNonQuery(string.Format("delete Mutex where MutexName = '{0}'", testMutexGuid));
        }
    }
}
