using System;

using NQueue.Client.DataServices;
using NQueue.Client.LoggingStrategies;

namespace NQueue.Client
{
	/// <summary>
	/// Summary description for MutexManager.
	/// </summary>
	public class MutexManager : IDisposable
	{
		private readonly string _machineName = Environment.MachineName;
		private bool _needsDisposing = false;
		private bool _mutexObtained = false;
		private int? _mutexID = null;
		private string _connectionString = null;

		public bool MutexObtained
		{
			get { return _mutexObtained; }
		}

		/// <summary>
		/// Lets ExecutionContext pass its connection string instead of reading configuration again.
		/// </summary>
		internal MutexManager (string connectionString)
		{
			_connectionString = connectionString;
		}

		public MutexManager ()
		{
			_connectionString = DBCommon.ReadConnectionString (DBCommon.CONNECTIONSTRING_APP_KEY);
		}

		/// <summary>
		/// Attempt to obtain the mutex with the given name.  The mutex will be obtained with
		/// a time-to-live in the database of mutexTTL.  If this time has passed since the
		/// method was called without the mutex being released the database will automatically
		/// release the mutex (it shouldn't persist in the database).
		/// 
		/// Mutexes are useful as they cause the database (and SQL Server's named table index locks)
		/// to be used as a single synchronisation point.  This does away with the sort of locking
		/// to ensure serial execution normally used (or in the case of SQL Server such locking caused
		/// by using the serializable transaction isolation level) which reduces the amount of
		/// deadlocks and increases performance..
		/// 
		/// Furthermore NQueue's Mutex Manager provides implicit release on Dispose()
		/// and so can be used in the following way:
		/// 
		/// // try to get the mutex for the given time-to-live
		/// using(MutexManager manager = context.GetMutexManager()) 
		/// {
		///		if(manager.ObtainMutex("myMutexName", mutexTTL) == false)
		///			// didn't get it, return
		///			return;
		///	}
		/// 
		/// </summary>
		/// <param name="mutexName"></param>
		/// <param name="mutexTTL"></param>
		/// <returns></returns>
		public bool ObtainMutex (string mutexName, TimeSpan mutexTTL)
		{
			// _mutexID is an out argument, so it is overwritten even when the mutex is not
			// obtained; on success it holds the ID used by release and delete.
			if (DBMutex.ObtainMutex (_connectionString, mutexName, _machineName, mutexTTL, out _mutexID)) {
				// _needsDisposing drives Dispose, while _mutexObtained guards ReleaseMutex and
				// DeleteMutex.
				_needsDisposing = true;
				_mutexObtained = true;
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Dispose of the object, causing the mutex to be released
		/// (but not deleted itself, just its ServerName to be set to NULL)
		/// </summary>
		public void Dispose ()
		{
			// If ReleaseMutex throws, the flag stays true, so a later Dispose tries the release
			// again.
			if (_needsDisposing) {
				ReleaseMutex ();
				_needsDisposing = false;
			}
		}

		/// <summary>
		/// Explicitly release the mutex, if it has been obtained.  The mutex row
		/// is not deleted, just its ServerName is set to NULL
		/// </summary>
		public void ReleaseMutex ()
		{
			// Does nothing when no mutex is held, so calling it twice or after DeleteMutex does
			// not touch the database.
			if (_mutexObtained) {
				try {
					DBMutex.ReleaseMutex (_connectionString, _mutexID.Value, _machineName);
					// Cleared only after the database call succeeds; on failure the mutex still
					// counts as held.
					_mutexObtained = false;
				}
				catch (Exception exc) {
					EventLogger.LogErrorEvent ("Error attempting to release the mutex at ID " + _mutexID.Value + " - this can cause jobs to fail as duplicate.  " + "The ServerName field for this mutex ID should be set to NULL to rectify this situation", exc);
					// Rethrown after logging so the caller sees the failure; the event log entry
					// keeps the mutex ID for manual cleanup.
					throw;
				}
			}
		}

		/// <summary>
		/// Explict - delete the mutex involved, if there is one.  Normally this is not needed
		/// as the dispose will release the mutex.  It is here for completeness.
		/// </summary>
		public void DeleteMutex ()
		{
			// After a successful delete, a following Dispose calls ReleaseMutex, which then does
			// nothing.
			if (_mutexObtained) {
				try {
					DBMutex.DeleteMutex (_connectionString, _mutexID.Value, _machineName);
					_mutexObtained = false;
				}
				catch (Exception exc) {
					EventLogger.LogErrorEvent ("Error attempting to delete the mutex at ID " + _mutexID.Value + " - this can cause jobs to fail as duplicate.  " + "The row for the mutex ID should be deleted to rectify this situation", exc);
					throw;
				}
			}
		}
	}
}
