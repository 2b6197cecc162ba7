using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using RENRILIO.FENDABEX.HypervProxy;
using RENRILIO.FENDABEX.PowerShell.HypervProxy;

namespace RENRILIO.FENDABEX.PowerShell.FailOverClusters
{
    /// <summary>
    /// Runs FailoverClusters cmdlets, and the Hyper-V VM group cmdlets used on cluster nodes,
    /// through a HypervPSRestore runspace. Values are quoted as literals, except the arguments
    /// that the caller passes as PowerShell expressions.
    /// </summary>
    public class ClusterPSInterface
    {
        private readonly HypervPSRestore powerShell = new HypervPSRestore();

        public ClusterPSInterface()
        {
            powerShell.HypervPSInterface();
        }

        /// <summary>
        /// Makes owner the owner node of the cluster shared volume csv.
        /// </summary>
        public bool MoveCSVOwnership(string owner, string csv)
        {
            Collection<PSObject> results;
            return powerShell.Execute("MoveCSVOwnership", string.Format("Move-ClusterSharedVolume -Name {0} -Node {1}", HypervAdvanceImportRestore.QuotePowerShellArgument(csv), HypervAdvanceImportRestore.QuotePowerShellArgument(owner)), out results);
        }

        /// <summary>
        /// Creates a VM group of the type vmCollType on groupOwner; groupId is its id, or empty.
        /// </summary>
        public bool NewVMGroup(string groupName, string vmCollType, string groupOwner, out string groupId)
        {
            groupId = string.Empty;
            Collection<PSObject> groups;
            bool isSuccess = powerShell.Execute("NewVMGroup", string.Format("New-VMGroup -Name {0} -GroupType {1} -ComputerName {2}", HypervAdvanceImportRestore.QuotePowerShellArgument(groupName), HypervAdvanceImportRestore.QuotePowerShellArgument(vmCollType), HypervAdvanceImportRestore.QuotePowerShellArgument(groupOwner)), out groups) && groups.Count == 1;
            if (isSuccess)
            {
                groupId = groups[0].Properties["InstanceId"].Value.ToString();
            }
            return isSuccess;
        }

        /// <summary>
        /// Adds the VMs that the PowerShell expression vmObjList gives to the group.
        /// </summary>
        public bool AddVMGroupMember(string groupName, string vmObjList, string groupOwner)
        {
            Collection<PSObject> results;
            return powerShell.Execute("AddVMGroupMember", string.Format("Add-VMGroupMember -Name {0} -VM {1} -ComputerName {2}", HypervAdvanceImportRestore.QuotePowerShellArgument(groupName), vmObjList, HypervAdvanceImportRestore.QuotePowerShellArgument(groupOwner)), out results);
        }

        /// <summary>
        /// Removes the VMs that the PowerShell expression psExpression gives from the group.
        /// </summary>
        public bool RemoveVMGroupMember(string psExpression, string groupName, string groupOwner)
        {
            Collection<PSObject> results;
            return powerShell.Execute("RemoveVMGroupMember", string.Format("Remove-VMGroupMember -Name {0} -VM {1} -ComputerName {2}", HypervAdvanceImportRestore.QuotePowerShellArgument(groupName), psExpression, HypervAdvanceImportRestore.QuotePowerShellArgument(groupOwner)), out results);
        }

        /// <summary>
        /// Deletes the VM group on groupOwner.
        /// </summary>
        public bool RemoveVMGroup(string groupName, string groupOwner)
        {
            Collection<PSObject> results;
            return powerShell.Execute("RemoveVMGroup", string.Format("Remove-VMGroup -Name {0} -ComputerName {1} -Force", HypervAdvanceImportRestore.QuotePowerShellArgument(groupName), HypervAdvanceImportRestore.QuotePowerShellArgument(groupOwner)), out results);
        }

        /// <summary>
        /// Gives the path and the size (bytes) of the VM's first virtual hard disk.
        /// </summary>
        public bool GetVHDInfo(string vmid, out string vhdpath, out ulong length)
        {
            vhdpath = string.Empty;
            length = 0;
            Collection<PSObject> disks;
            bool isSuccess = powerShell.Execute("GetVHDInfo", string.Format("Get-VHD -VMId {0}", HypervAdvanceImportRestore.QuotePowerShellArgument(vmid)), out disks) && disks.Count > 0;
            if (isSuccess)
            {
                vhdpath = disks[0].Properties["Path"].Value.ToString();
                length = Convert.ToUInt64(disks[0].Properties["Size"].Value);
            }
            return isSuccess;
        }

        /// <summary>
        /// True when clusterName names a reachable failover cluster.
        /// </summary>
        public bool ValidateVmHostCluster(string clusterName)
        {
            Collection<PSObject> clusters;
            return powerShell.Execute("ValidateVmHostCluster", string.Format("Get-Cluster -Name {0}", HypervAdvanceImportRestore.QuotePowerShellArgument(clusterName)), out clusters) && clusters.Count == 1;
        }

        /// <summary>
        /// Lists the nodes of the cluster targetName ("." is this computer's cluster); each has
        /// Name. nodes is never null.
        /// </summary>
        public bool GetClusterNode(string targetName, out Collection<PSObject> nodes)
        {
            return powerShell.Execute("GetClusterNode", string.Format("Get-ClusterNode -Cluster {0}", HypervAdvanceImportRestore.QuotePowerShellArgument(targetName)), out nodes);
        }
    }
}
