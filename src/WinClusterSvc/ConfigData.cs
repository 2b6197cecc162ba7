using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Management;
using System.Threading.Tasks;
using RENRILIO.FENDABEX.WMI;
using RENRILIO.FENDABEX.WMI.CIMv2;
using RENRILIO.FENDABEX.WMI.MSCluster;

namespace WinClusterSvc
{
    /// <summary>
    /// The service's settings, read when the service starts: from the appSettings of its config
    /// file and from WMI.
    /// </summary>
    public static class ConfigData
    {
        /// <summary>
        /// How the client protects Hyper-V: a standalone host, or the proxy of a failover cluster
        /// running on one of its nodes, which is a VM or a physical machine.
        /// </summary>
        public enum VirtualClientTypes
        {
            StandAlone,
            ProxyVirtual,
            ProxyPhysical
        }

        private const string VmDescriptionKey = "VmDescription.";

        public static VirtualClientTypes GarladexVirtualClientType { get; private set; }

        /// <summary>
        /// Bounds the work done in parallel per node or per VM (appSettings MaxParallelOperations,
        /// -1 for no bound).
        /// </summary>
        public static ParallelOptions ParallelOps { get; private set; }

        /// <summary>
        /// The Hyper-V hosts: the cluster's nodes, or this machine for a standalone client.
        /// </summary>
        public static List<MSClusterNode> NodeList { get; private set; }

        /// <summary>
        /// The language of the local OS (e.g. "en-US"), in which WMI gives its texts.
        /// </summary>
        public static string LocalOS { get; private set; }

        /// <summary>
        /// Per OS language, the Description that Hyper-V's WMI gives a VM (Msvm_ComputerSystem):
        /// the appSettings VmDescription.&lt;language&gt;.
        /// </summary>
        public static Dictionary<string, string> WMIStringDictionary { get; private set; }

        /// <summary>
        /// Reads the settings. This machine is a cluster's proxy when it has the failover
        /// cluster's WMI namespace, and standalone otherwise.
        /// </summary>
        public static void ConfigInit()
        {
            ParallelOps = new ParallelOptions { MaxDegreeOfParallelism = Int32.Parse(ConfigurationManager.AppSettings["MaxParallelOperations"]) };
            try
            {
                new ClusterDataProvider();
                GarladexVirtualClientType = new Cimv2DataProvider().IsVirtualMachine(".") ? VirtualClientTypes.ProxyVirtual : VirtualClientTypes.ProxyPhysical;
            }
            catch (ManagementException)
            {
                GarladexVirtualClientType = VirtualClientTypes.StandAlone;
            }
            RefreshNodeList();
        }

        /// <summary>
        /// Reads the local OS language (Win32_OperatingSystem.OSLanguage) and the VM descriptions.
        /// </summary>
        public static void SetWMIStringlocale()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new WmiBase().GetWmiConnection(@"root\CIMV2"), new ObjectQuery("Select OSLanguage From Win32_OperatingSystem")))
            using (ManagementObjectCollection systems = searcher.Get())
            {
                foreach (ManagementObject system in systems)
                {
                    LocalOS = new CultureInfo(Convert.ToInt32(system["OSLanguage"])).Name;
                }
            }

            WMIStringDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                if (key.StartsWith(VmDescriptionKey))
                {
                    WMIStringDictionary[key.Substring(VmDescriptionKey.Length)] = ConfigurationManager.AppSettings[key];
                }
            }
        }

        /// <summary>
        /// Reads the node list again: the cluster's nodes, or this machine (online) when standalone.
        /// </summary>
        public static void RefreshNodeList()
        {
            if (GarladexVirtualClientType == VirtualClientTypes.StandAlone)
            {
                NodeList = new List<MSClusterNode> { new MSClusterNode { Name = new Cimv2DataProvider().GetComputerSystemProperty(".", "Name"), State = ClusterNodeState.Up } };
            }
            else
            {
                NodeList = new ClusterDataProvider().WmiClusterNodeList;
            }
        }
    }
}
