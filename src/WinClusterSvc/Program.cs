using System.ServiceProcess;
using RENRILIO.FENDABEX.Common;

namespace WinClusterSvc
{
    /// <summary>
    /// process entry point
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Hands the service to the service host (the SCM, or mono-service), which calls OnStart and OnStop.
        /// The service is given the name under which WinClusterSvcInstaller installs it.
        /// </summary>
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new WinClusterSvc { ServiceName = ClusterConstants.winClusterSvcName } });
        }
    }
}
