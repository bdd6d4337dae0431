using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Setup;

namespace Helper
{
    /// <summary>
    /// Controls the antivirus service through the Windows service manager.
    /// </summary>
    public static class ServiceTool
    {
        public static string AvSrvServiceName => string.Format("{0}AvSrv", LabelSetup.LabelNameNoSpace);

        public static bool IsServiceRunning(string serviceName)
        {
            return ServiceController.GetServices().Any(s => s.ServiceName == serviceName && s.Status == ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Starts the service when stopped and waits until it runs or the token is cancelled.
        /// </summary>
        public static void StartService(CancellationToken token, string[] args)
        {
            using (var service = new ServiceController(AvSrvServiceName))
            {
                if (service.Status == ServiceControllerStatus.Stopped)
                    service.Start(args ?? new string[0]);
                while (service.Status != ServiceControllerStatus.Running && !token.IsCancellationRequested)
                {
                    Thread.Sleep(200);
                    service.Refresh();
                }
            }
        }
    }
}
