/*
 * Entry point that hands a single NQueueService to the service control manager to run.
 */
using System.ServiceProcess;

namespace NQueue.Service
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] servicesToRun;
            servicesToRun = new ServiceBase[] 
			{ 
				new NQueueService()
			};
            ServiceBase.Run(servicesToRun);
        
        }
    }
}
