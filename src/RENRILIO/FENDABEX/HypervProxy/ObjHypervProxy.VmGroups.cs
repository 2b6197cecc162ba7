using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Runtime.InteropServices;
using WinClusterSvc;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections.ObjectModel;

using RENRILIO.FENDABEX.WMI.Virtualization;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.PowerShell.FailOverClusters;
using RENRILIO.FENDABEX.HypervProxy.Common;
using RENRILIO.FENDABEX.PowerShell.HypervProxy;


/// <summary>
///  Class to perform all hyperv specific tasks for vmGroup creation and deletion,
///  vmgroup membership management
/// </summary>
namespace RENRILIO.FENDABEX.HypervProxy
{
    public partial class ObjHypervProxy : IObjHypervProxy
    {

        string strClusterName = string.Empty;

        #region PRIVATE METHODS

        /// <summary>
        /// This method removes the VM group from any node of the cluster
        /// </summary>
        /// <param name="groupName"> VM group name</param>
        /// <param name="logFileName"> LogFileName</param>
        /// <param name="debug">Flag to enabe debug logging</param>
        /// <returns></returns>
        private bool RemoveVMGroup(string groupName, string logFileName, bool debug, string groupOwner)
        {
            bool isSuccessful = true;
            Logging.LogCreate().Debug("===> " + "RemoveVMGroup.");
            try
            {
                RENRILIO.FENDABEX.PowerShell.FailOverClusters.ClusterPSInterface clusterPowerShellInterface
                    = new FENDABEX.PowerShell.FailOverClusters.ClusterPSInterface();
                isSuccessful = clusterPowerShellInterface.RemoveVMGroup(groupName, groupOwner);
            }
            catch (Exception ex)
            {
                isSuccessful = false;
                Logging.LogCreate().Error("Exception in RemoveVMGroup " + ex.Message + ".");
            }
            Logging.LogCreate().Debug("<=== " + "RemoveVMGroup.");
            return isSuccessful;
        }

        /// <summary>
        /// The method will get the list of existing Msvm_VirtualSystemCollection groups.
        /// </summary>
        /// <param name="node">cluster node</param>
        /// <param name="groupName">group name to query</param>
        /// <param name="groupNames">list of matching groups</param>
        /// <param name="logFileName">log file name for logging</param>
        /// <param name="debug">debug flag to debug login</param>
        /// <returns></returns>
        private bool GetVMGroup(string node, string groupName,
                    out List<string> groupNames, string logFileName, bool debug)
        {
            bool isSuccessful = true;
            groupNames = new List<string>();
            Logging.LogCreate().Debug("===> " + "GetVMGroup.");
            try
            {
                ManagementScope scope = GetManagementScopeObject(node);
                if (scope == null)
                {
                    Logging.LogCreate().Error("Failed to connect with WMI namespace.");
                }
                using (ManagementObjectCollection moc =
                    WmiUtilities.GetCollectionReferencePointService("Msvm_VirtualSystemCollection", scope))
                {
                    foreach (ManagementObject getMO in moc)
                    {
                        string grpName = getMO.Properties["ElementName"].Value.ToString();
                        // This is a case-sensitive substring match, not an equality check, so
                        // every collection whose ElementName contains groupName is returned.
                        if (grpName.Contains(groupName))
                        {
                            groupNames.Add(grpName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                isSuccessful = false;
                Logging.LogCreate().Error("Exception in GetVMGroup " + ex.Message + ".");
            }
            Logging.LogCreate().Debug("<=== " + "GetVMGroup.");
            return isSuccessful;
        }

        /// <summary>
        /// The method creates VMGroups
        /// </summary>
        /// <param name="grpName"> Group Name to be created </param>
        /// <param name="vmCollType"> WMI collection type</param>
        /// <param name="logFileName"></param>
        /// <param name="debug"></param>
        /// <param name="uniqueOwnerTargets"></param>
        /// <returns> boolean pass or fail</returns>
        private bool CreateVMBackupGroups(string grpName, string vmCollType,
            string logFileName, bool debug, int backup_batch_size, string groupOwner, ref List<HypervVm> uniqueOwnerTargets, string appendPrefix, bool savePartialBackup)
        {
            bool isSuccessful = true;
            string vmGroupName = string.Empty;
            string resultId = string.Empty;
            bool b_createVMGRP = false;
            int vmGroupCounter = 0;
            // The owner node is added to the base name so groups created on different nodes get
            // different names.
            grpName = grpName + "_" + groupOwner;

            ManagementScope scope = GetManagementScopeObject(groupOwner);
            if (scope == null)
            {
                Logging.LogCreate().Error("Failed to connect with WMI namespace.");
            }

            // An empty list returns false before any WMI work is done, so no group is created.
            if (0 >= uniqueOwnerTargets.Count)
            {
                Logging.LogCreate().Error("No Vm to be listed in this group " + " " + grpName + ".");
                return false;
            }

            // A batch size of 0 means one group for all VMs. This also keeps the % and / below
            // from dividing by zero.
            if (backup_batch_size == 0)
            {
                backup_batch_size = uniqueOwnerTargets.Count;
            }

            try
            {

                for (int x = 0; x < uniqueOwnerTargets.Count; x++)
                {
                    // A new group starts at every multiple of backup_batch_size. With 5 VMs and a
                    // batch size of 2, groups are created at x = 0, 2 and 4 with suffixes 0, 1 and
                    // 2, holding 2, 2 and 1 VMs.
                    if (x % backup_batch_size != 0)
                    {
                        b_createVMGRP = false;

                    }
                    else
                    {
                        b_createVMGRP = true;
                    }
                    if (b_createVMGRP)
                    {
                        int nGroupsCounter;
                        nGroupsCounter = x / backup_batch_size;
                        vmGroupCounter = 0;
                        // The name has the form
                        // <grpName>_<owner>-<app|crash>-<yyyyMMddHHmmss>-<n>. The timestamp is
                        // taken again for each group, so groups from one call can differ in time
                        // as well as in n.
                        vmGroupName = grpName + "-" + appendPrefix.ToString() + "-" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + nGroupsCounter.ToString();
                        resultId = string.Empty;
                        if (!RctCreateVMGroup(
                            scope, vmGroupName, out resultId))
                        {
                            Logging.LogCreate().Error("Failed to CreateNewVMGroup for groupname " + vmGroupName + ".");
                            isSuccessful = false;
                            if (!savePartialBackup)
                            {
                                Logging.LogCreate().Debug("VMGroup creation failed. Exiting the process.");
                                return false;
                            }
                        }
                        else
                        {
                            isSuccessful = true;
                        }
                    }
                    // isSuccessful carries over from the last group-creation step. If a group
                    // fails to be created under savePartialBackup, every VM up to the next batch
                    // boundary is marked Failed_chkpoint instead of being added. The next
                    // successful creation sets it back to true.
                    if (isSuccessful)
                    {
                        vmGroupCounter++;
                        // VmGroupName is written only for VMs in a group that was created. VMs
                        // left with an empty name are skipped later by GetVmGroupList.
                        uniqueOwnerTargets[x].VmGroupName = vmGroupName;
                        Logging.LogCreate().Info("Adding targets to vmgroup '" + vmGroupName + "' and owner '" + groupOwner + "'");
                        if (!RctAddVMGroupMember(
                            scope, vmGroupName, uniqueOwnerTargets[x].VmGuidName))
                        {
                            Logging.LogCreate().Error("Failed to AddVMGroupMember for groupname " + vmGroupName + ".");
                            // Only this VM is marked failed. Other members of the same group are
                            // still added when savePartialBackup is set.
                            uniqueOwnerTargets[x].ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                            if (savePartialBackup)
                            {
                                continue;
                            }
                            else
                            {
                                Logging.LogCreate().Error("Failed to add Target VMs to the VM group. Exiting the process.");
                                return false;
                            }
                        }
                        else
                        {
                            Logging.LogCreate().Info("Successfully added targets to the vmgroup '" + vmGroupName + "'");
                        }
                    }
                    else
                    {
                        Logging.LogCreate().Info("Vmgroup creation failure. Setting checkpoint status as false for vm '" + uniqueOwnerTargets[x].VmName + "'");
                        uniqueOwnerTargets[x].ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogCreate().Error("Exception in CreateVMBackupGroups " + ex.Message + ".");
                return false;
            }
            // Under savePartialBackup this returns true even when some groups or members failed.
            // Callers must read ChkPointStatus on each VM to tell which ones were grouped.
            return true;
        }

        /// <summary>
        /// Gets the list of VM group names from the list of targets the method was passed
        /// </summary>
        /// <param name="vmList">List of targets</param>
        /// <param name="vmGroupList">List of VM group names</param>
        /// <returns>true or false</returns>
        private bool GetVmGroupList(List<HypervVm> vmList, out List<string> vmGroupList)
        {
            bool status = true;
            vmGroupList = new List<string>();
            if (vmList.Count <= 0)
            {
                Logging.LogCreate().Error("No VMs found in the target list");
                return false;
            }

            foreach (HypervVm vm in vmList)
            {
                // The duplicate check here is case-sensitive. GetVmGroupMembers matches names
                // case-insensitively, so two names that differ only in case each collect the VMs
                // of both.
                if (!(vmGroupList.Contains(vm.VmGroupName)) && vm.VmGroupName != "")
                {
                    Logging.LogCreate().Debug("Adding groupname '" + vm.VmGroupName.ToString() + "' to target group list");
                    vmGroupList.Add(vm.VmGroupName);
                }
            }
            // False when no VM got a group name, even though the target list was not empty.
            if (vmGroupList.Count == 0)
            {
                Logging.LogCreate().Error("No VMs groups found");
                return false;
            }
            return status;
        }

        /// <summary>
        /// Thie method gets a list of targets and list of VM groups and returns a map with 
        /// the the VM group name as th key and the members added to this group as the value
        /// </summary>
        /// <param name="vmList"> List of targets</param>
        /// <param name="vmGroupList"> List of VM group names</param>
        /// <param name="vmGrp_vmList"> The associative array that is to be returned</param>
        private void GetVmGroupMembers(List<HypervVm> vmList, List<string> vmGroupList,
            out ConcurrentDictionary<string, List<HypervVm>> vmGrp_vmList)
        {
            vmGrp_vmList = new ConcurrentDictionary<string, List<HypervVm>>();
            List<HypervVm> sub;
            foreach (string groupname in vmGroupList)
            {
                sub = new List<HypervVm>();
                // Each group's list holds every VM whose group name matches ignoring case. The
                // lists are built from vmList, so they refer to the same HypervVm objects.
                sub = vmList.FindAll(delegate(HypervVm vm) { return vm.VmGroupName.ToLower() == groupname.ToLower(); });
                // If a group name appears twice, GetOrAdd keeps the first list.
                vmGrp_vmList.GetOrAdd(groupname, sub);
            }
        }

        private void GetUniqueTargetOwnerList(List<HypervVm> vmList, out List<string> targetOwnerList)
        {
            Logging.LogCreate().Debug("Getting the list of unique target owners");
            targetOwnerList = new List<string>();
            foreach (HypervVm vm in vmList)
            {
                //if the owner node is empty skip this one and risk the vm backup.
                if ("" == vm.OwnerNodeName)
                {
                    Logging.LogCreate().Debug("Failed to get the owner for vm '" + vm.VmName + "'");
                    continue;
                }
                else
                {
                    // Owner names are compared case-sensitively, so the same node spelled in two
                    // cases gives two entries.
                    if (!(targetOwnerList.Contains(vm.OwnerNodeName)))
                    {
                        targetOwnerList.Add(vm.OwnerNodeName);
                    }
                }
            }
            Logging.LogCreate().Debug("Found " + targetOwnerList.Count.ToString() + " unique target owner(s)");
        }

        /// <summary>
        /// This method is used to update the rct instance id list along with corresponding disk instance id. 
        /// </summary>
        /// <param name="diskInstanceRctIdMap">List of rct instance id with corresponding disk instanc id. </param>
        /// <param name="vm">vm object</param>
        private void updateRctDiskIdMap(ref List<StringToStringMapEntry> diskInstanceRctIdMap, HypervVm vm)
        {
            HypervDataProvider objHypervDataProvider = new HypervDataProvider();
            objHypervDataProvider.updateRctDiskIdMap(ref diskInstanceRctIdMap, vm);
        }

        /// <summary>
        /// The method iterates throught the list of targets and grts their vm groups
        /// </summary>
        /// <param name="vmList">List of targets</param>
        /// <param name="vmGroupConsistencyMap">Output Map with vmgroup as key and the consistency level of that group as value</param>
        /// <param name="consistencyLevel">Backup consistencylevel</param>
        /// <returns>pass or fail</returns>
        private bool UpdateVmgroupConsistencyMap(List<HypervVm> vmList, ref Dictionary<string, int> vmGroupConsistencyMap, int consistencyLevel)
        {
            foreach (HypervVm vm in vmList)
            {
                // The first consistency level stored for a group is kept and never overwritten.
                // VMs with an empty group name also add a key.
                if (!vmGroupConsistencyMap.ContainsKey(vm.VmGroupName))
                {
                    vmGroupConsistencyMap.Add(vm.VmGroupName, consistencyLevel);
                }
            }
            // This always returns true. Only the map contents change.
            return true;
        }

        /// <summary>
        /// This method ensures the the target is a valid failover cluster shared volume
        /// </summary>
        /// <param name="targetName">Target CSV path</param>
        /// <returns>returns true if the validation is successful</returns>
        private bool ValidateVmHostClusters(string targetName)
        {
            bool isSuccessful = true;
            Logging.LogCreate().Debug("===> " + "ValidateVmHostClusters");
            try
            {
                RENRILIO.FENDABEX.PowerShell.FailOverClusters.ClusterPSInterface clusterPowerShellInterface
                    = new FENDABEX.PowerShell.FailOverClusters.ClusterPSInterface();
                isSuccessful = clusterPowerShellInterface.ValidateVmHostCluster(targetName);
            }
            catch (Exception ex)
            {
                isSuccessful = false;
                Logging.LogCreate().Error("Exception in ValidateVmHostClusters " + ex.Message + ".");
            }
            Logging.LogCreate().Debug("<=== " + "ValidateVmHostClusters");
            return isSuccessful;

        }

        /// <summary>
        /// Returns the list of FailOver cluster nodes for the Hyper-V cluster.
        /// </summary>
        /// <param name="NodeNames"> List of FailOver cluster nodes</param>
        /// <returns> returns true if list of cluster nodes are returned.</returns>
        private bool GetClusterNodes(string targetName, out List<string> NodeNames)
        {
            bool isSuccessful = true;
            Logging.LogCreate().Debug("===> " + "GetClusterNodes.");
            NodeNames = new List<string>();
            try
            {
                Collection<PSObject> getClusterNode;
                RENRILIO.FENDABEX.PowerShell.FailOverClusters.ClusterPSInterface clusterPowerShellInterface
                    = new FENDABEX.PowerShell.FailOverClusters.ClusterPSInterface();
                clusterPowerShellInterface.GetClusterNode(targetName, out getClusterNode);
                string strOwnerNodeName;
                // A node whose Name cannot be read is logged and skipped, and the rest are still
                // collected. An empty result still returns true.
                foreach (PSObject clusterNode in getClusterNode)
                {
                    try
                    {

                        strOwnerNodeName = clusterNode.Properties["Name"].Value.ToString();
                        // Duplicate node names are dropped, so each node appears once.
                        if (!NodeNames.Contains(strOwnerNodeName))
                        {
                            NodeNames.Add(strOwnerNodeName);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.LogCreate().Info("Error in getting a cluster node name. " + ex.Message + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                isSuccessful = false;
                Logging.LogCreate().Error("Exception in GetClusterNodes " + ex.Message + ".");
            }
            Logging.LogCreate().Debug("<=== " + "GetClusterNodes.");
            return isSuccessful;
        }

        /// <summary>
        /// Create a group for backup
        /// </summary>
        /// <param name="consistentyLevel"></param>
        /// <param name="groupOwnerNode"></param>
        /// <param name="groupName"></param>
        /// <param name="logFileName"></param>
        /// <param name="debug"></param>
        /// <param name="backup_batch_size"></param>
        /// <param name="subList"></param>
        /// <param name="savePartialBackup"></param>
        /// <returns></returns>
        private bool CreateTargetGroups(int consistentyLevel,
            string groupOwnerNode, string groupName, string logFileName, bool debug, int backup_batch_size,
            ref List<HypervVm> subList, bool savePartialBackup)
        {
            bool status = true;
            Logging.LogCreate().Debug("===> " + "CreateTargetGroups.");
            Logging.LogCreate().Info("Creating vmgroup(s) on node '" + groupOwnerNode + "'");
            // Only 1 selects application-consistent groups with the "app" tag. Any other value
            // gives "crash".
            if (consistentyLevel == 1)
            {
                Logging.LogCreate().Info("Application consistent checkpoint was selected for backup");
                if (!(this.CreateVMBackupGroups(
                                groupName, //name of the VM backup group
                                RENRILIO.FENDABEX.Common.ClusterConstants.vmCollType, //VM group type
                                logFileName, //log file name,
                                debug, //debug logging
                                backup_batch_size,
                                groupOwnerNode,
                                ref subList,
                                "app",
                                savePartialBackup)))
                {
                    Logging.LogCreate().Error("Failed to create VM backup groups for node " + groupOwnerNode);
                    status = false;
                }
            }
            else
            {
                Logging.LogCreate().Info("Crash consistent checkpoint was selected for backup.");
                if (!(this.CreateVMBackupGroups(
                                groupName, //name of the VM backup group
                                RENRILIO.FENDABEX.Common.ClusterConstants.vmCollType, //VM group type
                                logFileName, //log file name,
                                debug, //debug logging
                                backup_batch_size,
                                groupOwnerNode,
                                ref subList,
                                 "crash",
                                 savePartialBackup)))
                {
                    Logging.LogCreate().Error("Failed to create VM backup groups for node " + groupOwnerNode);
                    status = false;
                }
            }
            Logging.LogCreate().Debug("<=== " + "CreateTargetGroups.");
            return status;
        }

        /// <summary>
        /// This method is called at the entry of each com method. Opens the log file,
        /// configures logging, checks if the caller is admin and in the same domain as
        /// this process is running under.
        /// </summary>
        /// <param name="logFileName">Log file name to log. Options are restore and backup
        /// These will have hard coded paths as the final names are taken from the cluster module</param>
        /// <param name="debug">Debug flag to enable debug logs</param>
        /// <returns>True if the user has admin privilages. False otherwise.</returns>
        private bool EnterComMethod(string logFileName, string methodName, bool debug)
        {
            bool isAdmin = true;
            try
            {
                Logging.LogCreate().SetAlternateLogFile(logFileName);
                Logging.LogCreate().EnableDebugFromPlugin(debug);
                Logging.LogCreate().Info("--------------------Start [" +
                    RENRILIO.FENDABEX.Common.ClusterConstants.winClusterSvcDisplayName + "] log ------------------");
                Logging.LogCreate().Debug("==================> Com Enter " + methodName + ".");
                // A rejected caller, whether the check throws or returns false, leads to false.
                if (!WinClusterSvc.Security.IsCallerValid())
                {
                    throw new UnauthorizedAccessException("The caller is not valid.");
                }
            }
            catch (Exception ex)
            {
                Logging.LogCreate().Debug("Error in EnterComMethod " + ex.Message);
                Logging.LogCreate().CloseAlternateLogFile();
                isAdmin = false;
            }
            return isAdmin;
        }

        /// <summary>
        /// This method is called on exit of all COM methods. This provides a choke point
        /// to clean up resourrces and close resource handles
        /// </summary>
        /// <param name="methodName">From where it is called</param>
        private void ExitComMethod(String methodName)
        {
            // The PowerShell restore interface is cleared on every exit so the next COM call does
            // not reuse it.
            HypervPSRestoreInterface = null;
            // Debug logging is reset before the exit lines are written, so whether the exit Debug
            // line appears depends on the setting after the reset.
            Logging.LogCreate().ResetDebugFromPlugin();
            Logging.LogCreate().Debug("<=================== Com Exit " + methodName);
            Logging.LogCreate().Info("----------------------End [" +
                RENRILIO.FENDABEX.Common.ClusterConstants.winClusterSvcDisplayName + "] log -------------------");
            // The log file is closed last so both exit lines go to the alternate file.
            Logging.LogCreate().CloseAlternateLogFile();
        }
        #endregion

    }

}
