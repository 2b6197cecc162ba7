using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.HypervProxy;
using RENRILIO.FENDABEX.WMI.Virtualization;

namespace RENRILIO.FENDABEX.PowerShell.HypervProxy
{
    /// <summary>
    /// Runs Hyper-V and FailoverClusters cmdlets in a PowerShell runspace of its own. Each method
    /// builds one command line, with every value quoted as a literal, and reports success as an
    /// empty error text.
    /// </summary>
    public class HypervPSRestore
    {
        private Runspace runspace;

        /// <summary>
        /// Opens the runspace with the Hyper-V and FailoverClusters modules loaded. Commands run
        /// before this call run in a default runspace.
        /// </summary>
        public void HypervPSInterface()
        {
            Logging.LogCreate().Debug(string.Format("===> HypervPSInterface."));
            InitialSessionState sessionState = InitialSessionState.CreateDefault();
            sessionState.ImportPSModule(new string[] { "Hyper-V", "FailoverClusters" });
            runspace = RunspaceFactory.CreateRunspace(sessionState);
            runspace.Open();
            Logging.LogCreate().Debug(string.Format("<=== HypervPSInterface."));
        }

        /// <summary>
        /// Runs one command line. The error records are joined into errorText, which stays empty
        /// when the command succeeded. The output is returned in both cases, never null.
        /// </summary>
        public Collection<PSObject> ExecutePowerShellCommandString(string command, out string errorText)
        {
            Logging.LogCreate().Debug(string.Format("Executing PS: {0}", command));
            errorText = string.Empty;
            using (System.Management.Automation.PowerShell powerShell = System.Management.Automation.PowerShell.Create())
            {
                powerShell.Runspace = runspace;
                powerShell.AddScript(command);
                Collection<PSObject> results = powerShell.Invoke();
                foreach (ErrorRecord error in powerShell.Streams.Error)
                {
                    errorText += (errorText.Length > 0 ? Environment.NewLine : string.Empty) + error.ToString();
                }
                if (errorText.Length > 0)
                {
                    Logging.LogCreate().Debug(string.Format("PS error: {0}", errorText));
                }
                return results;
            }
        }

        /// <summary>
        /// Asks for the failover cluster that hostName belongs to (the cluster's own name, one of
        /// its nodes or this computer). Returns false, with an empty name, when there is none.
        /// </summary>
        public bool GetClusterName(string hostName, out string clusterName)
        {
            clusterName = string.Empty;
            Collection<PSObject> clusters;
            bool isClustered = Execute("GetClusterName", "Get-Cluster -Name " + HypervAdvanceImportRestore.QuotePowerShellArgument(hostName), out clusters) && clusters.Count > 0;
            if (isClustered)
            {
                clusterName = clusters[0].Properties["Name"].Value.ToString();
                Logging.LogCreate().Debug(string.Format("Cluster of {0}: {1}", hostName, clusterName));
            }
            return isClustered;
        }

        /// <summary>
        /// Lists the VMs on computerName that have recovery checkpoints, by lower-case VM id. The
        /// list is set, possibly empty, even when the command fails.
        /// </summary>
        public bool GetVMsWithRecoverySnapshots(string computerName, out List<string> vmIds)
        {
            vmIds = new List<string>();
            Collection<PSObject> snapshots;
            bool isSuccess = Execute("GetVMsWithRecoverySnapshots", string.Format("Get-VM -ComputerName {0} | Get-VMSnapshot -SnapshotType Recovery", HypervAdvanceImportRestore.QuotePowerShellArgument(computerName)), out snapshots);
            foreach (PSObject snapshot in snapshots)
            {
                string vmId = snapshot.Properties["VMId"].Value.ToString().ToLower();
                if (!vmIds.Contains(vmId))
                {
                    vmIds.Add(vmId);
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// Removes the recovery checkpoints of the VM. A VM without any succeeds.
        /// </summary>
        public bool RemoveVMSnapshot(string computerName, string vmGuid)
        {
            Collection<PSObject> results;
            return Execute("RemoveVMSnapshot", string.Format("Get-VM -Id {0} -ComputerName {1} | Get-VMSnapshot -SnapshotType Recovery | Remove-VMSnapshot", HypervAdvanceImportRestore.QuotePowerShellArgument(vmGuid), HypervAdvanceImportRestore.QuotePowerShellArgument(computerName)), out results);
        }

        /// <summary>
        /// Looks the VM up by id on computerName. When it is there, state is its state as
        /// Get-VM shows it ("Off", "Saved", or "Other") and vmName its name; otherwise both
        /// are the text "null".
        /// </summary>
        public bool GetVMbyGuid(string computerName, string vmGuid, out string state, out string vmName)
        {
            state = "null";
            vmName = "null";
            Collection<PSObject> vms;
            bool isFound = Execute("GetVMbyGuid", string.Format("Get-VM -Id {0} -ComputerName {1}", HypervAdvanceImportRestore.QuotePowerShellArgument(vmGuid), HypervAdvanceImportRestore.QuotePowerShellArgument(computerName)), out vms) && vms.Count > 0;
            if (isFound)
            {
                state = vms[0].Properties["State"].Value.ToString();
                vmName = vms[0].Properties["Name"].Value.ToString();
            }
            return isFound;
        }

        /// <summary>
        /// Looks a VM up by name (wildcards match) on computerName; vmId is the first one's id, or
        /// empty when there is none.
        /// </summary>
        public bool GetVM(string computerName, string vmName, out string vmId)
        {
            vmId = string.Empty;
            Collection<PSObject> vms;
            bool isFound = Execute("GetVM", string.Format("Get-VM -Name {0} -ComputerName {1}", HypervAdvanceImportRestore.QuotePowerShellArgument(vmName), HypervAdvanceImportRestore.QuotePowerShellArgument(computerName)), out vms) && vms.Count > 0;
            if (isFound)
            {
                vmId = vms[0].Properties["Id"].Value.ToString();
            }
            return isFound;
        }

        /// <summary>
        /// Merges the differencing disk sourcePath, and every disk between it and
        /// destinationPath, into destinationPath, which must be one of its parents.
        /// </summary>
        public bool MergeVHD(string computerName, string sourcePath, string destinationPath)
        {
            Collection<PSObject> results;
            return Execute("MergeVHD", string.Format("Merge-VHD -Path {0} -DestinationPath {1} -ComputerName {2}", HypervAdvanceImportRestore.QuotePowerShellArgument(sourcePath), HypervAdvanceImportRestore.QuotePowerShellArgument(destinationPath), HypervAdvanceImportRestore.QuotePowerShellArgument(computerName)), out results);
        }

        /// <summary>
        /// Gives the parent of a differencing disk; parentVhd is empty for a disk without one.
        /// </summary>
        public bool ParentVHD(string computerName, string childVhd, out string parentVhd)
        {
            parentVhd = string.Empty;
            Collection<PSObject> disks;
            bool isSuccess = Execute("ParentVHD", string.Format("Get-VHD -Path {0} -ComputerName {1}", HypervAdvanceImportRestore.QuotePowerShellArgument(childVhd), HypervAdvanceImportRestore.QuotePowerShellArgument(computerName)), out disks) && disks.Count > 0;
            if (isSuccess)
            {
                parentVhd = disks[0].Properties["ParentPath"].Value.ToString();
            }
            return isSuccess;
        }

        /// <summary>
        /// Makes the VM highly available as a clustered role named nameInCluster.
        /// </summary>
        public bool AddVMToCluster(string vmGuid, string nameInCluster)
        {
            Collection<PSObject> results;
            return Execute("AddVMToCluster", string.Format("Add-ClusterVirtualMachineRole -VMId {0} -Name {1}", HypervAdvanceImportRestore.QuotePowerShellArgument(vmGuid), HypervAdvanceImportRestore.QuotePowerShellArgument(nameInCluster)), out results);
        }

        /// <summary>
        /// Removes the VM's clustered role with its resources; the VM itself stays on its host.
        /// </summary>
        public bool RemoveVMFromCluster(string vmGuid)
        {
            Collection<PSObject> results;
            return Execute("RemoveVMFromCluster", string.Format("Remove-ClusterGroup -VMId {0} -RemoveResources -Force", HypervAdvanceImportRestore.QuotePowerShellArgument(vmGuid)), out results);
        }

        /// <summary>
        /// Moves the VM's clustered role, and the VM, to the cluster node nodeName.
        /// </summary>
        public bool MoveVMtoClusterNode(string nodeName, string vmGuid)
        {
            Collection<PSObject> results;
            return Execute("MoveVMtoClusterNode", string.Format("Move-ClusterVirtualMachineRole -VMId {0} -Node {1}", HypervAdvanceImportRestore.QuotePowerShellArgument(vmGuid), HypervAdvanceImportRestore.QuotePowerShellArgument(nodeName)), out results);
        }

        /// <summary>
        /// Disconnects the network adapters of the VM, or of the planned VM, named vm.VmName, so
        /// that a switch missing on this host no longer keeps it from validating.
        /// </summary>
        public bool FixVMNetworkAdapter(string computerName, HypervVm vm)
        {
            Collection<PSObject> results;
            return Execute("FixVMNetworkAdapter", string.Format("Disconnect-VMNetworkAdapter -VMName {0} -ComputerName {1}", HypervAdvanceImportRestore.QuotePowerShellArgument(vm.VmName), HypervAdvanceImportRestore.QuotePowerShellArgument(computerName)), out results);
        }

        /// <summary>
        /// Lists the VM's hard disk drives (properties Path, ControllerType, ControllerNumber,
        /// ControllerLocation, ...). drives is never null.
        /// </summary>
        public bool GetVMHardDiskDrive(string computerName, HypervVm vm, out Collection<PSObject> drives)
        {
            return Execute("GetVMHardDiskDrive", string.Format("Get-VM -Id {0} -ComputerName {1} | Get-VMHardDiskDrive", HypervAdvanceImportRestore.QuotePowerShellArgument(vm.VmGuidName), HypervAdvanceImportRestore.QuotePowerShellArgument(computerName)), out drives);
        }

        /// <summary>
        /// Points the drive at the controller number and location to the disk file path.
        /// </summary>
        public bool SetVMHardDiskDrive(string computerName, string vmName, string path, int controllerNumber, int controllerLocation)
        {
            Collection<PSObject> results;
            return Execute("SetVMHardDiskDrive", string.Format("Set-VMHardDiskDrive -VMName {0} -ControllerNumber {1} -ControllerLocation {2} -Path {3} -ComputerName {4}",
                HypervAdvanceImportRestore.QuotePowerShellArgument(vmName), controllerNumber, controllerLocation, HypervAdvanceImportRestore.QuotePowerShellArgument(path), HypervAdvanceImportRestore.QuotePowerShellArgument(computerName)), out results);
        }

        /// <summary>
        /// Removes the hard disk drive at the controller type ("IDE" or "SCSI"), number and
        /// location from the VM; the disk file stays.
        /// </summary>
        public bool RemoveVHD(string computerName, string vmName, string controllerType, string controllerNumber, string controllerLocation)
        {
            Collection<PSObject> results;
            return Execute("RemoveVHD", string.Format("Remove-VMHardDiskDrive -VMName {0} -ControllerType {1} -ControllerNumber {2} -ControllerLocation {3} -ComputerName {4}",
                HypervAdvanceImportRestore.QuotePowerShellArgument(vmName), HypervAdvanceImportRestore.QuotePowerShellArgument(controllerType), HypervAdvanceImportRestore.QuotePowerShellArgument(controllerNumber), HypervAdvanceImportRestore.QuotePowerShellArgument(controllerLocation), HypervAdvanceImportRestore.QuotePowerShellArgument(computerName)), out results);
        }

        /// <summary>
        /// Turns the VM off; a VM already off stays as it is.
        /// </summary>
        public bool StopVM(string computerName, HypervVm vm)
        {
            Collection<PSObject> results;
            return Execute("StopVM", string.Format("Get-VM -Id {0} -ComputerName {1} | Stop-VM -TurnOff -Force", HypervAdvanceImportRestore.QuotePowerShellArgument(vm.VmGuidName), HypervAdvanceImportRestore.QuotePowerShellArgument(computerName)), out results);
        }

        /// <summary>
        /// Deletes the VM from its host; its disk files stay.
        /// </summary>
        public bool RemoveVM(string computerName, HypervVm vm)
        {
            Collection<PSObject> results;
            return Execute("RemoveVM", string.Format("Get-VM -Id {0} -ComputerName {1} | Remove-VM -Force", HypervAdvanceImportRestore.QuotePowerShellArgument(vm.VmGuidName), HypervAdvanceImportRestore.QuotePowerShellArgument(computerName)), out results);
        }

        /// <summary>
        /// After a redirected restore, points each drive whose disk is a restore source to that
        /// source's restore destination. Every drive is tried; the result is false if any failed.
        /// </summary>
        public bool UpdateConfigXmlForVmRedirectedRestore(string computerName, HypervVm vm)
        {
            Collection<PSObject> drives;
            bool isSuccess = GetVMHardDiskDrive(computerName, vm, out drives);
            foreach (PSObject drive in drives)
            {
                string path = Convert.ToString(drive.Properties["Path"].Value);
                foreach (var map in vm.RestoreMapList)
                {
                    if (string.Equals(path, map.RestoreSource, StringComparison.OrdinalIgnoreCase))
                    {
                        isSuccess &= SetVMHardDiskDrive(computerName, vm.VmName, map.RestoreDestination,
                            Convert.ToInt32(drive.Properties["ControllerNumber"].Value), Convert.ToInt32(drive.Properties["ControllerLocation"].Value));
                    }
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// Runs a command for the named method: logs it, and logs its error text as an error.
        /// Returns whether the error text is empty; results is never null.
        /// </summary>
        internal bool Execute(string method, string command, out Collection<PSObject> results)
        {
            Logging.LogCreate().Debug(string.Format("===> {0}.", method));
            string errorText;
            results = ExecutePowerShellCommandString(command, out errorText);
            if (errorText.Length > 0)
            {
                Logging.LogCreate().Error(string.Format("{0} failed: {1}", method, errorText));
            }
            Logging.LogCreate().Debug(string.Format("<=== {0}. isSuccess={1}", method, errorText.Length == 0));
            return errorText.Length == 0;
        }
    }
}
