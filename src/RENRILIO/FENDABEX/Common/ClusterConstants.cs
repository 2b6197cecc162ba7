namespace RENRILIO.FENDABEX.Common
{
    /// <summary>
    /// Names and values shared by the service, the cluster and the Hyper-V code.
    /// </summary>
    public static class ClusterConstants
    {
        public const string winClusterSvcName = "WinClusterSvc";
        public const string winClusterSvcDisplayName = "Contoso Garladex Plug-in Service for Windows";

        /// <summary>Product names as Win32_Product lists them.</summary>
        public const string baseClientName = "Contoso Garladex for Windows";
        public const string pluginNamePrefix = "Contoso Garladex ";
        public const string hypervPluginName = "Hyper-V Plug-in";

        /// <summary>Default for a WMI value that is missing.</summary>
        public const string NotAvailableStringConst = "<not available>";
        public const string NotInstalledStringConst = "<not installed>";

        /// <summary>Folder of cluster shared volumes, lower case: it is searched for in lower-cased paths.</summary>
        public const string ClusterStorage = "clusterstorage";
        public const string Cluster_Status_OK = "OK";
        public const string availableStorage = "Available Storage";
        public const string clusterGroup = "Cluster Group";
        public const string clusterStateError = "The cluster group '{0}' is in the state '{1}'.";
        public const string getStartUpParameterFailed = "Failed to get the startup parameter '{0}' : {1}";

        /// <summary>The plug-in's agent in the cluster: resource names and service names.</summary>
        public const string clusterServiceResourcePrefix = "Garladex Cluster Agent";
        public const string oldClusterServiceResourcePrefix = "Garladex Agent";
        public const string clusterServiceNamePrefix = "GarladexClusterAgent_";
        public const string clusterServiceNamePrefixOld = "GarladexAgent_";

        /// <summary>Startup parameters of the agent, each followed by its value.</summary>
        public const string mcsAddressParameter = "--mcsaddr=";
        public const string mcsPortParemter = "--mcsport=";
        public const string agentLocalPortParameter = "--localport=";
        public const string dpnDomainParameter = "--dpndomain=";
        public const string varDirParameter = "--vardir=";
        public const string sysDirParameter = "--sysdir=";
        public const string hostNameParameter = "--hostname=";
        public const string netBindParameter = "--netbind=";

        /// <summary>VM configuration version thresholds and the buckets they sort VMs into.</summary>
        public const double VM_Version_8_2 = 8.2;
        public const double VM_Version_8 = 8.0;
        public const string VM_Version_8_2Plus = "8.2+";
        public const string VM_Version_8_And_8_1 = "8.0-8.1";
        public const string VM_Version_8Minus = "pre-8.0";

        /// <summary>VM group type of backup groups, as New-VMGroup -GroupType takes it.</summary>
        public const string vmCollType = "VMCollectionType";

        /// <summary>Extensions of a VM's configuration, runtime state and guest state files.</summary>
        public const string vmcxExtension = ".vmcx";
        public const string vmrsExtension = ".vmrs";
        public const string vmgsExtension = ".vmgs";
    }
}
