/*
 * Runs a host instance's background work on two thread-pool timers. One checks schedules every
 * minute, starting immediately; the other dequeues jobs every five seconds after a five-second
 * delay. StartService first checks that this server may run the host instance, unless
 * impersonation is allowed, and then creates both timers. StopService and Dispose share
 * DisposeTimers, which blocks until any running callbacks have finished.
 */
using System;
using System.Threading;
using NQueue.Client;
using NQueue.BusinessServices.Jobs;
using NQueue.BusinessServices.Scheduling;
using NQueue.BusinessServices.System;
namespace NQueue.Service.Server {

	#region ServiceImplementation Class
	public class ServiceImplementation:IDisposable {
		
		#region Instance Variables
		private int _hostInstanceID;

		private Timer _schedulingTimer;
		private Timer _dequeuingTimer;
		/// <summary>
		/// Set only after both timers exist. This makes DisposeTimers a no-op before StartService,
		/// and stops a second call (StopService then Dispose) from disposing the timers twice.
		/// </summary>
		private bool _timersNeedDisposing;
		private bool _allowImpersonation;
		#endregion

		#region Constructors
		public ServiceImplementation(int hostInstanceID,bool allowImpersonation) {
			_hostInstanceID = hostInstanceID;
			_allowImpersonation = allowImpersonation;
		}

		#endregion

		#region Public Methods

		#region StartService Method
		public void StartService() {
			// validate host instance against current server
			if (!SystemManager.CanServerRunHostInstance(_hostInstanceID)) {

				if (_allowImpersonation) {
                    // allow impersonation of other right.  this should never be used in production
					EventLogger.LogInformationEvent("Allowing service to run as impersonation was set to true.  If this is a production machine this is incorrect and should be changed");
				}
                else {
					// Throwing here happens before any timer is created, so the flag stays false.
					throw new InvalidOperationException("Server is not authorised to run this host instance");
				}
			}

			// check schedules every minute
			_schedulingTimer = new Timer(new TimerCallback(OnSchedule),null,new TimeSpan(0,0,0),new TimeSpan(0,1,0));

			// dequeue jobs every 5 seconds
			_dequeuingTimer = new Timer(new TimerCallback(OnDequeue),null,new TimeSpan(0,0,5),new TimeSpan(0,0,5));	

			_timersNeedDisposing = true;
		}

		#endregion

		#region StopService Method
		public void StopService() {
			DisposeTimers();
		}

		private void DisposeTimers() {

			if (_timersNeedDisposing) {
				// dispose and block waiting for all callbacks to be finished
				WaitHandle schedWaitHandle = new ManualResetEvent(false);
				WaitHandle dequeueWaitHandle = new ManualResetEvent(false);

				// Timer.Dispose(WaitHandle) signals the handle once pending callbacks complete.
				// Waiting on both handles makes stopping wait for an in-flight schedule check or
				// dequeue.
				_schedulingTimer.Dispose(schedWaitHandle);
				_dequeuingTimer.Dispose(dequeueWaitHandle);
				_timersNeedDisposing = false;
				schedWaitHandle.WaitOne();
				dequeueWaitHandle.WaitOne();				
				schedWaitHandle.Close();
				dequeueWaitHandle.Close();
			}
		}
		#endregion
		#endregion

		#region Private Methods

		#region OnSchedule Method
		/// <summary>
		/// Catching every exception keeps it from escaping a thread-pool callback, which would
		/// terminate the process.
		/// </summary>
		private void OnSchedule(object state) {

			try {
				Scheduler.CheckAndExecuteSchedules(_hostInstanceID);
			}
			catch (Exception ex) {
				EventLogger.LogErrorEvent("Error processing schedule check",ex);
			}

		}
		
		#endregion

		#region OnDequeue Method
		/// <summary>
		/// The timer fires every five seconds whether or not the previous callback has finished, so
		/// a slow Execute can overlap with the next one.
		/// </summary>
		private void OnDequeue(object state) {

			try {
				JobDequeuer.Execute(_hostInstanceID);
			}
			catch (Exception ex) {
				EventLogger.LogErrorEvent("Error processing work dequeue operation",ex);
			}
		}
		
		#endregion		

		#endregion

		#region IDisposable Members

		public void Dispose() {
			DisposeTimers();
		}

		#endregion
	}
	#endregion
}
