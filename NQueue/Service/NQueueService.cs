/*
 * Runs a Windows service tied to one host instance, whose integer ID must be the only argument on
 * the process command line. The constructor resolves that host instance and names the service
 * after it. OnStart builds and starts a ServiceImplementation for that ID, and OnStop stops the
 * same server, so OnStop depends on OnStart having run.
 */
using System;
using System.ServiceProcess;
using NQueue.Entities;
using NQueue.BusinessServices.Jobs;
using NQueue.BusinessServices.System;
using NQueue.Service.Server;
using NQueue.Client;

namespace NQueue.Service
{
    public partial class NQueueService : ServiceBase
    {
        private HostInstance _hostInstance;
        private ServiceImplementation _server;

        public NQueueService()
        {
            EventLogger.LogInformationEvent("Initialising NQueue service");

            try
            {
                // Runs first so that the ServiceName assigned below replaces the designer's
                // placeholder name.
                this.InitializeComponent();

                var commandLineParameters = Environment.GetCommandLineArgs();
                // GetCommandLineArgs puts the executable path at index 0, so a length of 2 means
                // exactly one argument; for example "NQueue.Service.exe 3" yields ID 3.
                if (commandLineParameters.Length != 2)
                    throw new InvalidOperationException("Service launched without the HostInstanceID parameter");

                int hostInstanceID;
                if (!int.TryParse(commandLineParameters[1], out hostInstanceID))
                    throw new InvalidOperationException("Could not parse the host instance ID from the command line parameter specified to launch the service: " + commandLineParameters[1]);

                _hostInstance = HostInstanceManager.GetHostInstance(hostInstanceID);
                ServiceName = SystemManager.GetNQueueServiceName(_hostInstance);

                EventLogger.LogInformationEvent(string.Format("NQueue service starting with parameters HostInstanceID: {0}, HostInstance name: {1}, ServiceName: {2}", hostInstanceID, _hostInstance.HostName, ServiceName));
            }
            catch (Exception ex)
            {
                EventLogger.LogErrorEvent("Error starting NQueue service", ex);
                // Rethrows after logging, so the service fails to construct instead of running
                // without a host instance.
                throw;
            }
        }

        protected override void OnStart(string[] args)
        {
            _server = new ServiceImplementation(_hostInstance.HostInstanceID, false);
            _server.StartService();
            EventLogger.LogInformationEvent("Started NQueue service: " + ServiceName);
        }

        protected override void OnStop()
        {
            _server.StopService();
            EventLogger.LogInformationEvent("Stopped NQueue service: " + ServiceName);
        }
    }
}
