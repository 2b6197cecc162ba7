using System;
using System.Collections.Generic;
using RENRILIO.FENDABEX.Common;

namespace RENRILIO.FENDABEX.WMI.MSCluster
{
    /// <summary>
    /// A cluster resource group (MSCluster_ResourceGroup) with what the plug-in needs of it.
    /// </summary>
    public class MSClusterGroupService
    {
        /// <summary>
        /// MSCluster_ResourceGroup.State values.
        /// </summary>
        public enum ResourceGroupCurrentState
        {
            Online = 0,
            Offline = 1,
            Failed = 2,
            PartialOnline = 3,
            Pending = 4
        }

        public ulong AutoFailbackType { get; set; }
        public ulong Characteristics { get; set; }
        public ulong FailoverPeriod { get; set; }
        public ulong Flags { get; set; }
        public ulong DefaultOwner { get; set; }
        /// <summary>100 is a file server, 114 a scale-out (distributed) file server.</summary>
        public ulong GroupType { get; set; }
        public ulong Priority { get; set; }
        public ulong StatusInformation { get; set; }
        public long FailbackWindowEnd { get; set; }
        public long FailbackWindowStart { get; set; }
        public long FailoverThreshold { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public string InstallDate { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string Id { get; set; }
        public string OwnerNode { get; set; }
        public string DnsName { get; set; }
        /// <summary>"False", or the name of the group this one belongs to.</summary>
        public string PartOfGroup { get; set; }
        public string VarFolder { get; set; }
        public string SysDir { get; set; }
        /// <summary>0 is online.</summary>
        public uint State { get; set; }
        public bool PersistentState { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsCore { get; set; }
        public List<ShareDisk> Volumes { get; } = new List<ShareDisk>();
        public List<string> DnsNames { get; } = new List<string>();
        public List<string> IpAddresses { get; } = new List<string>();
    }

    /// <summary>
    /// A clustered SQL Server instance.
    /// </summary>
    public class MSSqlGroup
    {
        public string Name { get; set; }
        public List<string> Listeners { get; } = new List<string>();
        public List<string> Nodes { get; set; } = new List<string>();
        public string CurrentOwner { get; set; }
        public MSClusterGroupService ClusterGroupService { get; } = new MSClusterGroupService();
        public List<ShareDisk> ShareDisks { get; } = new List<ShareDisk>();
        public bool IsInUse { get; set; }

        /// <summary>
        /// Adds a preferred node; the current owner is not added and gives false.
        /// </summary>
        public bool AddNode(string node)
        {
            if (String.Equals(node, CurrentOwner, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            Nodes.Add(node);
            return true;
        }

        public void AddShareDisk(ShareDisk disk)
        {
            ShareDisks.Add(disk);
        }
    }

    /// <summary>
    /// A clustered SharePoint (SQL Server) group.
    /// </summary>
    public class MSSharepointGroup
    {
        public string Name { get; set; }
        public List<string> Listeners { get; } = new List<string>();
        public List<string> Nodes { get; set; }
        public string CurrentOwner { get; set; }
        public MSClusterGroupService ClusterGroupService { get; } = new MSClusterGroupService();
        public List<ShareDisk> ShareDisks { get; } = new List<ShareDisk>();
        public bool IsInUse { get; set; }

        public void AddListener(string listener)
        {
            Listeners.Add(listener);
        }
    }

    /// <summary>
    /// A SQL Server availability group.
    /// </summary>
    public class MSAvailabilityGroup
    {
        public string Name { get; set; }
        public string ResourceNetworkName { get; set; }
        public List<string> Listeners { get; } = new List<string>();
        public List<string> Nodes { get; set; }
        public string CurrentOwner { get; set; }
        public string ClusterGroup { get; set; }
        /// <summary>A field, because callers pass it by ref.</summary>
        public MSClusterGroupService ClusterGroupService = new MSClusterGroupService();
        public string ResourceName { get; set; }
        public bool IsInUse { get; set; }
    }

    /// <summary>
    /// The plug-in's agent as a clustered Generic Service resource, with the settings read from
    /// its startup parameters.
    /// </summary>
    public class MSClusterGroupAgent
    {
        public bool IsInstalled { get; set; }
        public string ClusterAgentServiceResource { get; set; }
        public string GarladexServerName { get; set; }
        public string GarladexServerPortNumber { get; set; }
        public string GarladexAgentLocalPortNumber { get; set; }
        public string GarladexBackupDomain { get; set; }
        public string GarladexClusterVarDir { get; set; }
        public string GarladexClusterSysDir { get; set; }
        /// <summary>Stays NotAvailableStringConst until a host name is found.</summary>
        public string BackupAgentName { get; set; } = ClusterConstants.NotAvailableStringConst;
        public string AgentBindIP { get; set; }
        public string ClusterGroup { get; set; }
        public string BackupAgentIP { get; set; }
        public string SelectedClusterNetwork { get; set; }
        public string BackupAgentMask { get; set; }
        public string BackupAgentServiceName { get; set; }
    }
}
