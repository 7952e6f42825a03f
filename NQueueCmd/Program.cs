/*
 * Reads a job instance name and an optional server affinity from the command line and enqueues
 * that job through JobManager for immediate execution. When an affinity is given, it is checked
 * with JobManager first. Bad argument counts and exceptions set exit code 1.
 */
using System;
using NQueue.BusinessServices.Jobs;

namespace NQueueCmd
{
	class Program
	{
		static void Main(string[] args)
		{
			ConsoleColor OriginalForegroundColor = Console.ForegroundColor;

			try
			{
				Console.ForegroundColor = ConsoleColor.Cyan;
				Console.WriteLine("NQueue CommandLine Utility");

				//note = this doesnt need HostInstanceName, JobInstanceName <server affinity>
				if (args.Length == 1 && args[0] == "?")
				{
					Usage();
					Environment.Exit(0);
				}

				// Zero or more than two arguments is an error, and a lone "?" was already handled
				// above.
				if (args.Length < 1 || args.Length > 2)
				{
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine("Incorrect number of parameters supplied; " + args.Length.ToString());
					Usage();
					Environment.ExitCode = 1;
				}
				else
				{
					string JobInstanceName = args[0];
					Console.WriteLine(string.Format("Enqueuing job instance {0} for immediate execution", JobInstanceName));

					// Null means the job is enqueued with no server affinity.
					string ServerAffinity = null; 
					if (args.Length > 1)
					{
						// The value is lowered and trimmed, so " (LOCAL) " also matches. On a
						// machine named BUILD01 it resolves to "BUILD01". Any other name is passed
						// on lowercased.
						string RequestedServerAffinity = args[1].ToLower().Trim();
						if(RequestedServerAffinity == "(local)")
						{
							ServerAffinity = Environment.MachineName;
						}
						else
						{
							ServerAffinity = RequestedServerAffinity;
						}
		
						// A false result throws into the catch below, so nothing is enqueued and
						// the exit code is 1.
						if (!JobManager.CanJobInstanceExecuteOnServer(JobInstanceName, ServerAffinity))
						{
							throw new InvalidOperationException("Cannot enqueue job on this server - the job does not have an active Host Instance running on this server");
						}

						Console.WriteLine(string.Format("Server affinity set to {0} - job will execute on {1}", RequestedServerAffinity, ServerAffinity));
					}

					JobManager.EnqueueJobInstanceNow(JobInstanceName, ServerAffinity);

					Console.WriteLine("Job instance enqueued");
					Environment.ExitCode = 0;
				}
			}
			catch (Exception ex)
			{
				Console.ForegroundColor = ConsoleColor.Red;

				Console.WriteLine("Exception occurred");
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);

				Environment.ExitCode = 1;
			}
			finally
			{
				// This undoes the cyan or red set above.
				Console.ForegroundColor = OriginalForegroundColor;
			}
		}

		private static void Usage()
		{
			Console.WriteLine("Usage: NQueueCmd.exe <JobInstanceName> [<ServerAffinity>]");

			Console.WriteLine("Set ServerAffinity to a server name to ensure the job executes on the given server.  Specify (local) to execute on the local machine");
		}
	}
}
