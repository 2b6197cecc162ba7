/*
 * Restores Hyper-V virtual machines after their files have been put back, through a COM-visible
 * partial class. PostRestoreForVM drives the flow. It restores original file names, tries
 * Import-VM through PowerShell, and falls back to realizing a planned VM through the WMI
 * virtualization v2 namespace on the owner node. It then removes recovery snapshots where needed.
 * ImportRestoredVM and RestorePlannedVM share the fix_up_errors field, so the import attempt has
 * to run first for the planned-VM route to know whether FixupVM is needed. Other helpers add a VM
 * to the cluster, find a VM by GUID across cluster nodes, fill in default restore paths per owner
 * node and repoint a VM's disk drive to another VHD.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management;
using System.Runtime.InteropServices;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.PowerShell.HypervProxy;
using RENRILIO.FENDABEX.HypervProxy.Common;
using RENRILIO.FENDABEX.XML.Serialization;
using RENRILIO.FENDABEX.WMI.Virtualization;
using RENRILIO.FENDABEX.WMI.MSCluster;

namespace RENRILIO.FENDABEX.HypervProxy
{
    [Guid("421ACE8F-5EB6-4AE9-AEC3-2F500FE31AA1")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IObjHypervProxyEvents))]
    [ComVisible(true)]
    public partial class ObjHypervProxy : IObjHypervProxy
    {
        /// <summary>
        /// ClassId repeats the Guid attribute on the class; the other three IDs share its prefix
        /// and differ only in the last digit.
        /// </summary>
        internal const string ClassId = "421ACE8F-5EB6-4AE9-AEC3-2F500FE31AA1";
        internal const string InterfaceId = "421ACE8F-5EB6-4AE9-AEC3-2F500FE31AA2";
        internal const string EventsId = "421ACE8F-5EB6-4AE9-AEC3-2F500FE31AA3";
        internal const string AppId = "421ACE8F-5EB6-4AE9-AEC3-2F500FE31AA4";

        internal const string ServiceName = "WinClusterSvc";

        /// <summary>
        /// Compared with the ToString() of each Msvm error code that planned-VM validation returns
        /// in ImportRestoredVM. 33012 selects the network adapter repair and 40010 selects the
        /// missing-VHD handling, so both are kept as strings rather than numbers.
        /// </summary>
        private const string NETWORK_ADAPTER_INCOMPATIBLE_ID = "33012";
        private const string VHD_NOT_FOUND = "40010";
        private const string hyperRoleName = "Hyper-V";
        private const string hyperAdvanceRoleName = "Hyper-V";
        // PowerShell Interface
        private HypervPSRestore hypervPSRestoreInterface;

        /// <summary>
        /// Set by ImportRestoredVM when validation reports errors it does not repair itself.
        /// RestorePlannedVM reads it, calls FixupVM and then clears it.
        /// </summary>
        private bool fix_up_errors = false;
        private bool isClustered = false;
        /// <summary>
        /// Returns false when neither import route produced the VM or when recovery snapshots could
        /// not be removed. Every exception, including the ones thrown deliberately below, is logged
        /// here and turned into false rather than passed to the caller.
        /// </summary>
        private bool PostRestoreForVM(string ownerName, HypervVm vm)
        {
            Logging.LogCreate().Debug(string.Format("===> PostRestoreForVM."));

            // The shared PowerShell interface is read once into a local, so the snapshot query and
            // the snapshot removal below use the same reference.
            HypervPSRestore HypervPSInterfaceObj = HypervPSRestoreInterface;
            bool isSuccess = false;
            try
            {
                //rename the RestoreMapList files if they are to be renamed.
                isSuccess = RenameFileNames(vm);

                // Import-VM through PowerShell is tried first. The planned-VM route runs only when
                // that fails, and it depends on fix_up_errors having been set during the failed
                // import.
                isSuccess = ImportRestoredVM(ownerName, vm);
                if (!isSuccess)
                {
                    isSuccess = RestorePlannedVM(ownerName, vm);
                }
                if (!isSuccess)
                {
                    // Both routes failed. The restored file locations are logged so the VM can be
                    // imported by hand, and the throw is caught below so the method returns false.
                    string failureMsg = string.Format("PostRestoreForVM failed to import VM.{0}\n", vm.VmName) +
                           string.Format("It may be possible to manually update restored files and import VM.  Check the restored files.");
                    Logging.LogCreate().Error(failureMsg);
                    Logging.LogCreate().Info(string.Format("It may be possible to manually update restored files and import VM.  Check the restored files."));
                    ListRestoredFilesVM(vm);
                    throw new Exception(failureMsg);
                }

                //First we need to check if VM has Recovery snapshots and if we have instances of VMs
                HypervDataProvider HypervData = new HypervDataProvider();
                bool hasRecoverySnapshots = false;
                // Recovery snapshots are looked for only when either version check returns true;
                // otherwise hasRecoverySnapshots stays false and only IsIncremental decides the
                // removal below.
                if (HypervData.isWindows2k12OrLater() || HypervData.isWindows2k16OrLater())
                {
                    // Get the list of VMs that have recovery snapshots
                    List<string> vmListRecoveryEmpty;

                    // A failed query only logs a warning; the restore carries on with whatever
                    // list the call wrote to the out parameter.
                    if (!HypervPSInterfaceObj.GetVMsWithRecoverySnapshots(ownerName, out vmListRecoveryEmpty))
                    {
                        Logging.LogCreate().Warn(string.Format("Operation failed while getting the list of VMs with recovery snapshots. Continuing with the restore"));
                    }
                    // If the list contains test VM then we perform Recovery snapshot delete
                    if (vmListRecoveryEmpty.Count > 0 && vmListRecoveryEmpty.Contains(vm.VmGuidName.ToLower()))
                    {
                        Logging.LogCreate().Info(string.Format("Detected recovery snapshots for Target VM {0}", vm.VmName));
                        hasRecoverySnapshots = true;
                    }
                }
                // Snapshots are removed by GUID for incremental restores and whenever recovery
                // snapshots were found. A failed removal throws, which the catch below turns into
                // a false result.
                if (vm.IsIncremental || hasRecoverySnapshots)
                {
                    // Removing Recovery snapshots
                    string ps_cmd = string.Format("PostRestoreForVM: Calling RemoveVMSnapshot.{0} {1}", ownerName, vm.VmName);
                    Logging.LogCreate().Info(string.Format("PostRestoreForVM: Calling RemoveVMSnapshot.{0} {1}", ownerName, vm.VmGuidName));
                    isSuccess = HypervPSInterfaceObj.RemoveVMSnapshot(ownerName, vm.VmGuidName);
                    if (!isSuccess)
                    {
                        Logging.LogCreate().Error(string.Format("Failed to remove Recovery snapshots from VM={0}.", vm.VmName));
                        throw new Exception("Failed in " + ps_cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logging.LogCreate().Error(string.Format("Exception in PostRestoreForVM {0}.", ex.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== PostRestoreForVM. isSuccess={0}", isSuccess));
            return isSuccess;
        }

        /// <summary>
        /// Reuses a planned VM with the VM's name if the lookup finds one, or otherwise imports the
        /// configuration XML as a new planned VM. It then validates the planned VM and calls
        /// RealizePlannedSystem to make it a real VM. Any failure after the planned VM exists makes
        /// it be removed by its ElementName before false is returned.
        /// </summary>
        private bool RestorePlannedVM(string ownerName, HypervVm vm)
        {
            Logging.LogCreate().Debug(string.Format("===> RestorePlannedVM."));

            bool isSuccess = true;
            try
            {
                // WMI scope on the owner node's virtualization v2 namespace; for example, owner
                // "NODE1" gives \\NODE1\root\virtualization\v2.
                ManagementScope scope = new ManagementScope(@"\\" + ownerName + @"\root\virtualization\v2");
                ManagementObject pvm = null;
                try
                {
                    // A lookup that throws is treated as "no planned VM yet", and the
                    // configuration XML is imported instead with callConstraints passed as false.
                    pvm = WmiUtilities.GetPlannedVirtualMachine(vm.VmName, scope);
                }
                catch
                {
                    Logging.LogCreate().Warn(string.Format("PlannedVM wasn't created previously. Import the planned VM."));
                    pvm = ImportUtilities.ImportVm(scope, vm.ConfigXmlFile, string.Empty, false/* callConstraints*/);
                }
                try
                {
                    Logging.LogCreate().Debug(string.Format("Fix up the VM Configuration."));

                    //fixup VHD paths, for the VM being imported as PlannedVM 
                    if (fix_up_errors)
                    {
                        // FixupVM runs before validation so the validation sees the repaired VHD
                        // and settings paths. The flag is cleared right after, whatever FixupVM
                        // returns.
                        FixupVM(scope, pvm, vm);
                        fix_up_errors = false;
                    }
                    using (ManagementObject defaultVmManagementService = WmiUtilities.GetVirtualMachineManagementService(scope))
                    {
                        Logging.LogCreate().Info(string.Format(@"Validating Planned Virtual Machine ""{0}"" ({1})...", pvm["ElementName"], pvm["Name"]));
                        using (ManagementBaseObject validateSettingsOutput = FixUpUtilities.ValidatePlannedVirtualMachine(pvm, scope))
                        {
                            // There are two checks: ValidateOutput on the method's return value,
                            // then the Msvm error list of the validation job. Either failure
                            // throws into the catch that removes the planned VM.
                            if (!WmiUtilities.ValidateOutput(scope, validateSettingsOutput))
                            {
                                throw new Exception(string.Format("Failed to validate planned VM {0}", vm.VmName));
                            }
                            using (ManagementObject validateJob = new ManagementObject((string)validateSettingsOutput["Job"]))
                            {
                                ArrayList errorCodes = new ArrayList();

                                bool isError = WmiUtilities.GetMsvmErrors(validateJob, errorCodes);
                                if (isError)
                                {
                                    Logging.LogCreate().Error(string.Format("VM {0} doesn't have valid configuration.", vm.VmName));
                                    throw new Exception("VM validation failed");
                                }
                            }

                            using (ManagementBaseObject realizeSystemInParameters = defaultVmManagementService.GetMethodParameters("RealizePlannedSystem"))
                            {
                                // The planned VM is handed to RealizePlannedSystem by its WMI
                                // path.
                                realizeSystemInParameters["PlannedSystem"] = pvm.Path;
                                ManagementObject targetVm = null;
                                //Call the RealizePlannedSystem() of Msvm_VirtualSystemManagementService
                                Logging.LogCreate().Info(string.Format(@"Realizing Planned Virtual Machine ""{0}"" ({1})...", pvm["ElementName"], pvm["Name"]));
                                using (ManagementBaseObject realizeSystemOutput = defaultVmManagementService.InvokeMethod("RealizePlannedSystem", realizeSystemInParameters, null))
                                {
                                    if (WmiUtilities.ValidateOutput(scope, realizeSystemOutput, true, true))
                                    {
                                        // The affected VM is read through the realize job's path.
                                        using (ManagementObject realizeJob = new ManagementObject((string)realizeSystemOutput["Job"]))
                                        {
                                            // The new VM is found by following
                                            // Msvm_AffectedJobElement from the realize job to
                                            // Msvm_ComputerSystem. The first object in that
                                            // collection is logged as the restored VM.
                                            using (ManagementObjectCollection vmResults = realizeJob.GetRelated("Msvm_ComputerSystem", "Msvm_AffectedJobElement", null, null, null, null, false, null))
                                            {
                                                targetVm = WmiUtilities.GetFirstObjectFromCollection(vmResults);
                                                Logging.LogCreate().Info("VM: " + targetVm["ElementName"] + " [" + targetVm["Name"] + "] is restored. ");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    isSuccess = false;
                    // When pvm is null, indexing it here throws. The outer catch then logs that
                    // exception and no planned VM is removed.
                    string pvmName = (string)pvm["ElementName"];
                    Logging.LogCreate().Error(string.Format("Cannot import the planned VM {0}. Exception:{1}", pvmName, e.Message));
                    Logging.LogCreate().Error(string.Format("Remove the planned VM {0}.", pvmName));
                    ImportUtilities.RemovePvm(scope, pvmName);
                }
                // Disposed after the inner try so the planned VM object is released both on
                // success and after the inner catch has handled a failure.
                if (pvm != null)
                {
                    pvm.Dispose();
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logging.LogCreate().Error(string.Format("Exception in RestorePlannedVM {0}.", ex.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== RestorePlannedVM. isSuccess={0}", isSuccess));
            return  isSuccess;
        }

        /// <summary>
        /// Rewrites the planned VM's VHD paths and virtual system settings to match the restored
        /// HypervVm. When SnapshotDataRoot is not empty, it also imports the snapshot definitions
        /// from its Snapshots subfolder and fixes each snapshot's VHD paths the same way.
        /// Exceptions are logged and reported as false.
        /// </summary>
        private bool FixupVM(ManagementScope scope, ManagementObject pvm, HypervVm vm)
        {
            Logging.LogCreate().Debug(string.Format("FixupVM ===>"));

            bool isSuccess = true;
            try
            {
                // For example, SnapshotDataRoot D:\VMs\Web gives D:\VMs\Web\Snapshots.
                string snapshot_snapshots_path = vm.SnapshotDataRoot + @"\Snapshots";

                //set up VHD paths to VM Config file
                FixUpUtilities.FixPvmVhdPaths(scope, pvm, vm);

                FixUpUtilities.FixVirtualSystemSettingData(scope, pvm, vm);

                //snapshot import
                if (!IsDirectoryEmpty(vm.SnapshotDataRoot))
                {
                    Logging.LogCreate().Debug(string.Format("Need to import the VM [{0}] snapshots at:{1}.", vm.VmName, snapshot_snapshots_path));

                    IList<ManagementObject> importedSnapshots = ImportUtilities.ImportSnasphotDefinitions(scope, pvm, snapshot_snapshots_path);
                    Logging.LogCreate().Info("Imported snapshots:\n");
                    foreach (ManagementObject importedSnapshot in importedSnapshots)
                    {
                        // Each imported snapshot object is disposed as soon as its VHD paths have
                        // been fixed.
                        using (importedSnapshot)
                        {
                            Logging.LogCreate().Info(string.Format("Fix the VHD Path for the Imported snapshot: {0} ({1})\n", importedSnapshot["ElementName"], importedSnapshot["InstanceID"]));
                            FixUpUtilities.FixVhdPaths(scope, importedSnapshot, vm);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logging.LogCreate().Error(string.Format("Exception in FixupVM {0}.", ex.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== FixupVM isSuccess={0}", isSuccess));
            return isSuccess;
        }

        /// <summary>
        /// Creates its own HypervPSRestore rather than using the shared interface, initializes it
        /// with HypervPSInterface() and passes both paths to MergeVHD on computerName. A false
        /// result is only logged at debug level, and any exception becomes false.
        /// </summary>
        private bool MergeVHDForVM(string computerName, string vmSourcePath, string vmDestinationPath)
        {
            Logging.LogCreate().Debug(string.Format("Enter MergeVHDForVM."));
            bool isSuccess = true;
            try
            {
                HypervPSRestore powerShellInterface = new HypervPSRestore();
                powerShellInterface.HypervPSInterface();
                isSuccess = powerShellInterface.MergeVHD(computerName, vmSourcePath, vmDestinationPath);
                if (isSuccess == false)
                {
                    Logging.LogCreate().Debug(
                        string.Format("MergeVHDForVM failed to merge VHD's {0} and {1}.",
                            vmSourcePath, vmDestinationPath));
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logging.LogCreate().Error(string.Format("Exception in MergeVHDForVM {0}.", ex.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== MergeVHDForVM. isSuccess={0}", isSuccess));
            return isSuccess;
        }

        /// <summary>
        /// Makes the restored VM highly available by adding it to the cluster by GUID under a name
        /// chosen by the restore type. Any exception, including a null CsvGroupName when the
        /// restore is not redirected, is logged and returned as false.
        /// </summary>
        private bool AddToClusterForVM(HypervVm vm)
        {
            Logging.LogCreate().Debug(string.Format("===> AddToClusterForVM: {0}({1})", vm.VmName, vm.VmGuidName));

            bool isSuccess = true;
            try
            {
                string vmNameInCluster = String.Empty;

                // A redirected restore gets a prefixed name; for example, VmName "Web01" becomes
                // "Garladex_Web01". Otherwise a non-empty CsvGroupName wins over the VM's own
                // name.
                if(vm.IsRedirectedRestore)
                {
                    // Name the VM as a name prefix + Source VM Name for redirected restore
                    vmNameInCluster = "Garladex_" + vm.VmName;
                }
                else if (vm.CsvGroupName.Length > 0)
                {
                    vmNameInCluster = vm.CsvGroupName;
                }
                else
                {
                    // Keep the original VM name
                    vmNameInCluster = vm.VmName;
                }

                // A fresh HypervPSRestore is initialized with HypervPSInterface() before use. The
                // VM is identified by its GUID, and vmNameInCluster is passed alongside it.
                HypervPSRestore powerShellInterface = new HypervPSRestore();
                powerShellInterface.HypervPSInterface();
                isSuccess = powerShellInterface.AddVMToCluster(vm.VmGuidName, vmNameInCluster);
                if (isSuccess == false)
                {
                    Logging.LogCreate().Debug(
                        string.Format("AddToClusterForVM failed to add VM {0} highly available.",
                            vm.VmGuidName));
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logging.LogCreate().Error(string.Format("Exception in AddToClusterForVM {0}.", ex.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== AddToClusterForVM. isSuccess={0}", isSuccess));
            return isSuccess;
        }

        /// <summary>
        /// Looks up the temporary VHDs recorded for vmGuid. It deletes them when remove_files is
        /// true and renames them otherwise. A null list is not an error: it is logged and the
        /// method returns true.
        /// </summary>
        private bool CleanupPreRestoreVhdsForVM(HypervSvcInterop svcInteropObject, string vmGuid, bool remove_files)
        {
            Logging.LogCreate().Debug(string.Format("===> CleanupPreRestoreVhdsForVM."));

            bool isSuccess = true;
            try
            {
                PreReleaseVhdInfo vhdInfo = svcInteropObject.GetVhdList(vmGuid);
                if (vhdInfo != null)
                {
                    if (remove_files)
                    {
                        vhdInfo.RemoveTempVhdFiles();
                    }
                    else
                    {
                        vhdInfo.RenameTempVhdFiles();
                    }
                }
                else
                {
                    Logging.LogCreate().Info(string.Format("CleanupPreRestoreVhdsForVM encountered empty VHD list, no cleanup will be performed for VM={0}.", vmGuid));
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logging.LogCreate().Error(string.Format("Exception in CleanupPreRestoreVhdsForVM {0}.", ex.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== CleanupPreRestoreVhdsForVM. isSuccess={0}", isSuccess));
            return isSuccess;
        }

        /// <summary>
        /// Used on the failure path of PostRestoreForVM. Redirected restores list every RestoreMap
        /// destination, and others list only the configuration XML. Exceptions are logged and
        /// swallowed, so the caller's own failure message is the one that gets thrown.
        /// </summary>
        private void ListRestoredFilesVM(HypervVm vm)
        {
            Logging.LogCreate().Debug(string.Format("===> ListRestoredFilesVM."));
            try
            {
                if (vm.IsRedirectedRestore)
                {
                    Logging.LogCreate().Info(string.Format("Redirected restored list for VM {0}:", vm.VmName));
                    foreach (RestoreMap map in vm.RestoreMapList)
                    {
                        Logging.LogCreate().Info(string.Format("File target {0}.", map.RestoreDestination));
                    }
                }
                else
                {
                    Logging.LogCreate().Info(string.Format("Restored XML Config file for VM {0}:", vm.VmName));
                    Logging.LogCreate().Info(string.Format("File target: {0}.", vm.ConfigXmlFile));
                }
            }
            catch (Exception ex)
            {
                Logging.LogCreate().Error(string.Format("Exception in ListRestoredFilesVM {0}.", ex.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== ListRestoredFilesVM."));
        }

        /// <summary>
        /// Returns true only when Import-VM writes no error output. On failure it always returns
        /// false, but first runs Compare-VM and validates the planned VM. It then either repairs
        /// known problems or sets fix_up_errors so that RestorePlannedVM runs FixupVM.
        /// </summary>
        private bool ImportRestoredVM(string ownerName, HypervVm vm)
        {
            Logging.LogCreate().Debug(string.Format("===> ImportRestoredVM"));

            bool isSuccess = true;
            try
            {
                HypervPSRestore HypervPSInterfaceObj = HypervPSRestoreInterface;

                string ps_output = string.Empty;
                // Every value is placed in single quotes after EscapePSString doubles any embedded
                // quote, so a path such as C:\VM's\a.xml stays one literal argument.
                string ps_cmd = " -Path '" + EscapePSString(vm.ConfigXmlFile) + "'";

                // With -Copy, a redirected restore places VHDs under BaseVhdRoot, configuration
                // and smart paging files under ExternalDataRoot, and snapshots under
                // SnapshotDataRoot.
                if (vm.IsRedirectedRestore)
                {
                    ps_cmd += " -VhdDestinationPath '" + EscapePSString(vm.BaseVhdRoot) + "'"
                        + " -VirtualMachinePath '" + EscapePSString(vm.ExternalDataRoot) + "'"
                        + " -SmartPagingFilePath '" + EscapePSString(vm.ExternalDataRoot) + "'"
                        + " -Copy"
                        + " -SnapshotFilePath '" + EscapePSString(vm.SnapshotDataRoot) + "'";
                }
                ps_cmd += " -ComputerName '" + EscapePSString(ownerName) + "'";
                Logging.LogCreate().Info(string.Format("ImportRestoredVM: Executing PS: Import-VM {0}.", ps_cmd));

                Collection<System.Management.Automation.PSObject> ps_retVal;
                ps_retVal = HypervPSInterfaceObj.ExecutePowerShellCommandString("Import-VM" + ps_cmd, out ps_output);
                // Success is judged only by empty error text; the returned objects are not
                // inspected.
                if (ps_output == string.Empty)
                {
                    Logging.LogCreate().Info(string.Format("Import-VM '{0}'[{1}] successfully.", vm.VmName, vm.VmGuidName));
                }
                else
                {
                    isSuccess = false;
                    Logging.LogCreate().Info(string.Format("Failed to import the VM'{0}'[{1}]. Error={2}", vm.VmName, vm.VmGuidName, ps_output));
                    Logging.LogCreate().Info(string.Format("starting the fixup process..."));

                    // check compability
                    string ps_command = @"Compare-VM -Path '" + EscapePSString(vm.ConfigXmlFile) + "'" + " -ComputerName '" + EscapePSString(ownerName) + "'";
                    Logging.LogCreate().Info(string.Format("Check compatibility. Executing: Compare-VM {0}.", ps_cmd));

                    //Execute the command. 
                    ps_output = string.Empty;
                    // Compare-VM runs with the same argument string as Import-VM, including any
                    // redirected-restore switches; ps_command appears only in the warning text
                    // below.
                    ps_retVal = HypervPSInterfaceObj.ExecutePowerShellCommandString("Compare-VM" + ps_cmd, out ps_output);
                    // check the output.
                    if (ps_output != string.Empty)
                    {
                        ps_cmd = string.Format("Failed to execute 'Compare-VM' PowerShell.Error= {0}.", ps_output);
                        throw new Exception(ps_cmd);
                    }

                    // A null or empty result means no compatibility report was produced, and this
                    // is treated as fatal for this method.
                    if (ps_retVal == null || ps_retVal.Count <= 0)
                    {
                        ps_cmd = string.Format("There was no compatibility report generated for PowerShell - {0}.", ps_command);
                        Logging.LogCreate().Warn(ps_cmd);
                        throw new Exception(ps_cmd);
                    }

                    ManagementScope scope = new ManagementScope(@"\\" + ownerName + @"\root\virtualization\v2");
                    // The planned VM is looked up by name on the owner node and validated. Both
                    // the planned VM and the validation output are disposed when the block ends.
                    using (ManagementObject pvm = WmiUtilities.GetPlannedVirtualMachine(vm.VmName, scope))
                    using (ManagementBaseObject validateSettingsOutput = FixUpUtilities.ValidatePlannedVirtualMachine(pvm, scope))
                    {
                        Logging.LogCreate().Info(string.Format(@"Validating Planned Virtual Machine ""{0}"" ({1})...", pvm["ElementName"], pvm["Name"]));
                        if (!WmiUtilities.ValidateOutput(scope, validateSettingsOutput))
                        {
                            throw new Exception(string.Format("Failed to validate planned VM {0}", vm.VmName));
                        }
                        using (ManagementObject validateJob = new ManagementObject((string)validateSettingsOutput["Job"]))
                        {
                            ArrayList errorCodes = new ArrayList();
                            bool isValidationFailed = WmiUtilities.GetMsvmErrors(validateJob, errorCodes);

                            //If validate have one error that is failed
                            if (isValidationFailed)
                            {
                                // Each reported code is handled on its own. 33012 triggers an
                                // in-place network adapter repair that throws if it fails, 40010
                                // is handled according to the restore type, and any other code
                                // sets fix_up_errors.
                                foreach (var errorCode in errorCodes)
                                {
                                    // Fix the incompatibility error in network adapter
                                    if (errorCode.ToString() == NETWORK_ADAPTER_INCOMPATIBLE_ID)
                                    {
                                        Logging.LogCreate().Warn(string.Format("Incompatible network adapter detected for VM {0}, will try to fix it", vm.VmName));

                                        if (!HypervPSInterfaceObj.FixVMNetworkAdapter(ownerName, vm))
                                        {
                                            Logging.LogCreate().Error(string.Format("Unable to fix Network Adapter for VM {0}", vm.VmName));
                                            Logging.LogCreate().Error(string.Format("VM {0} doesn't have valid configuration.", vm.VmName));
                                            throw new Exception("VM validation failed");
                                        }
                                    }
                                    // Fix virtual hard disks not found.
                                    else if (errorCode.ToString() == VHD_NOT_FOUND)
                                    {
                                        // For a restore to the original location, a planned VM
                                        // left over from an earlier failed import is removed. For
                                        // a redirected restore, the missing disks are left to
                                        // FixupVM through fix_up_errors.
                                        if (!vm.IsRedirectedRestore)
                                        {
                                            Logging.LogCreate().Warn(string.Format("Recover processing needs to resolve virtual hard disks not found for VM {0} in the default 'Virtual Hard Disks' folder during virtual machine restore to original location", vm.VmName));
                                            // Check if planned VM from earlier failed import exist, Remove
                                            if (WmiUtilities.GetPlannedVirtualMachine(vm.VmName, scope) != null)
                                            {
                                                ImportUtilities.RemovePvm(scope, vm.VmName);
                                            }
                                        }
                                        else
                                        {
                                            fix_up_errors = true;
                                        }
                                    }
                                    else
                                    {
                                        fix_up_errors = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogCreate().Error(string.Format("Exception in 'CheckCompatibility':{0}.", ex.Message));
                isSuccess = false;
            }
            Logging.LogCreate().Debug(string.Format("===> ImportRestoredVM"));
            return isSuccess;
        }

        // Escapes a value for use inside a single-quoted PowerShell string.
        private static string EscapePSString(string value)
        {
            // For example, "O'Brien" becomes "O''Brien". A null value becomes an empty string, so
            // the argument is still quoted but empty.
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        /// <summary>
        /// Gives files that were restored under temporary names their original names back. With
        /// RestoreMap entries, each renamed file is matched to a map's RestoreSource, and the
        /// restored destination is renamed inside its own directory. Without map entries, files are
        /// renamed where they are. The first missing file or failed rename stops all further work
        /// and returns false, and earlier renames are left as they are.
        /// </summary>
        private bool RenameFileNames(HypervVm vm)
        {
            bool isSuccess = true;
            try
            {
                /* Check if any files have been renamed */
                if (vm.RenamedFileNamesList.Count > 0)
                {
                    /* Files have been renamed */
                    /* Check if files have RestoreMap in the configXML, if not, the files have been restored to original location and
                     * just the renamed files need to be renamed to original name */
                    if (vm.RestoreMapList.Count > 0)
                    {
                        /* RestoreMap exists */
                        foreach (RenamedFileNames renamedFile in vm.RenamedFileNamesList)
                        {
                            // rename one at a time
                            foreach (RestoreMap fileMap in vm.RestoreMapList)
                            {
                                // Lower-casing both sides makes the match case-insensitive. One
                                // renamed file can match, and be processed for, several map
                                // entries.
                                if (fileMap.RestoreSource.ToLower().Equals(renamedFile.RenamedFileName.ToLower()))
                                {
                                    // Rename file and copy to original location
                                    // check if file exists
                                    if (System.IO.File.Exists(fileMap.RestoreDestination))
                                    {
                                        // change name
                                        string fileDir = System.IO.Path.GetDirectoryName(fileMap.RestoreDestination);
                                        // Only the file-name part of OriginalFileName is used. For
                                        // example, destination D:\Restore\disk_r.vhdx with
                                        // original C:\VMs\disk.vhdx gives D:\Restore\disk.vhdx.
                                        string origFileName = System.IO.Path.GetFileName(renamedFile.OriginalFileName);
                                        string tmpNewFileName = fileDir + "\\" + origFileName;

                                        // Rename the file
                                        System.IO.File.Move(fileMap.RestoreDestination, tmpNewFileName);

                                        // check whether files are renamed
                                        if (System.IO.File.Exists(tmpNewFileName))
                                        {
                                            Logging.LogCreate().Info(string.Format("File '{0}' has been renamed to '{1}'.",
                                                fileMap.RestoreDestination, tmpNewFileName));
                                        }
                                        else
                                        {
                                            Logging.LogCreate().Error(
                                            string.Format("Couldn't rename File '{0}' to '{1}'.", fileMap.RestoreDestination, tmpNewFileName));
                                            isSuccess = false;
                                            break;
                                        }

                                    }
                                    else
                                    {
                                        Logging.LogCreate().Error(string.Format("File '{0}' does not exist in the target destination.", fileMap.RestoreDestination));
                                        isSuccess = false;
                                        break;
                                    }
                                }
                            }
                            // The break above only leaves the map loop; this check stops the outer
                            // loop over renamed files as well.
                            if (!isSuccess)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        foreach (RenamedFileNames renamedFile in vm.RenamedFileNamesList)
                        {
                            // Rename files at the original location
                            // check if file exists
                            if (System.IO.File.Exists(renamedFile.RenamedFileName))
                            {
                                // File.Move throws when the target name already exists, and the
                                // catch below turns that into a false result.
                                System.IO.File.Move(renamedFile.RenamedFileName, renamedFile.OriginalFileName);

                                // check whether files are renamed
                                if (System.IO.File.Exists(renamedFile.OriginalFileName))
                                {
                                    Logging.LogCreate().Info(string.Format("File '{0}' has been renamed to '{1}'.", renamedFile.RenamedFileName, renamedFile.OriginalFileName));
                                }
                                else
                                {
                                    Logging.LogCreate().Error( string.Format("Couldn't rename File '{0}' to '{1}'.", renamedFile.RenamedFileName, renamedFile.OriginalFileName));
                                    isSuccess = false;
                                    break;
                                }
                            }
                            else
                            {
                                Logging.LogCreate().Error(string.Format("File '{0}' does not exist in the target destination.", renamedFile.RenamedFileName));
                                isSuccess = false;
                                break;
                            }
                        }

                    }
                }
                else
                {
                    
                    // Having no renamed files is not a failure; the result stays true.
                    Logging.LogCreate().Info(string.Format("Could not find renamed files. Continuing with restore operation"));
                }
            }
            catch (Exception ex)
            {
                Logging.LogCreate().Error(string.Format("Error in 'RenameFileNames':{0}.", ex.Message));
                isSuccess = false;
            }
            return isSuccess;
        }

        /// <summary>
        /// Asks each node in WinClusterSvc.ConfigData.NodeList whether it has the VM's GUID and
        /// stops at the first node that does, returning it as currentOwner. With an empty node
        /// list, all three outs stay "null". After a miss on every node, state and currentVMName
        /// hold whatever the last query wrote, while currentOwner stays "null". The node list is
        /// read outside the try, so an exception there reaches the caller.
        /// </summary>
        internal bool GetVMbyGuidOnCluster(ref HypervVm vm, out string state, out string currentOwner, out string currentVMName)
        {
            Logging.LogCreate().Debug(string.Format("===> GetVMbyGuidOnCluster {0}", vm.VmGuidName));

            bool isFound = false;
            state = "null";
            currentOwner = "null";
            currentVMName = "null";

            List<MSClusterNode> clusterNodeList = WinClusterSvc.ConfigData.NodeList;

            try
            {
                HypervPSRestore HypervPSInterfaceObj = HypervPSRestoreInterface;

                foreach (MSClusterNode node in clusterNodeList)
                {
                    isFound = HypervPSInterfaceObj.GetVMbyGuid(node.Name, vm.VmGuidName, out state, out currentVMName);
                    if (isFound)
                    {
                        currentOwner = node.Name;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogCreate().Error(string.Format("Exception in GetVMbyGuidOnCluster {0}.", ex.Message));
                isFound = false;
            }
            Logging.LogCreate().Debug(string.Format("<=== GetVMbyGuidOnCluster. found={0}", isFound));
            return isFound;
        }

        /// <summary>
        /// Same first-match search as GetVMbyGuidOnCluster, but the node names come from
        /// GetClusterNodes called with "." instead of the service configuration. That call is also
        /// made outside the try.
        /// </summary>
        internal bool GetVMbyGuidOnClusterEx(ref HypervVm vm, out string state, out string currentOwner, out string currentVMName)
        {
            Logging.LogCreate().Debug(string.Format("===> GetVMbyGuidOnClusterEx {0}", vm.VmGuidName));

            bool isFound = false;
            state = "null";
            currentOwner = "null";
            currentVMName = "null";

            List<string> clusterNodeList;
            GetClusterNodes(".", out clusterNodeList);

            try
            {
                HypervPSRestore HypervPSInterfaceObj = HypervPSRestoreInterface;
                foreach (string node in clusterNodeList)
                {
                    isFound = HypervPSInterfaceObj.GetVMbyGuid(node, vm.VmGuidName, out state, out currentVMName);
                    if (isFound)
                    {
                        currentOwner = node;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogCreate().Error(string.Format("Exception in GetVMbyGuidOnClusterEx {0}.", ex.Message));
                isFound = false;
            }
            Logging.LogCreate().Debug(string.Format("<=== GetVMbyGuidOnClusterEx. found={0}", isFound));
            return isFound;
        }

        /// <summary>
        /// Fills in each VM's BaseVhdRoot and ExternalDataRoot with the default paths of the node
        /// that owns it, reading the settings once per distinct owner node. For example, VMs A and
        /// B on NODE1 and C on NODE2 cause two WMI reads, and the output lists A and B, then C,
        /// grouped by node. When the input has no VMs, outputxmlVms stays empty but the method
        /// still returns true.
        /// </summary>
        public bool GetDefaultRestorePath(string xmlVms, out string outputxmlVms)
        {
            outputxmlVms = "";
            bool isSuccess = true;
            try
            {
                List<HypervVm> hypervVmList = new List<HypervVm>();

                //deserialize the XML as a HyperVList object
                Logging.LogCreate().Debug(string.Format("deserialize the VM."));
                List<HypervVm> vmList = XMLSerialization.DeserializeHyperVVms(xmlVms);
                List<string> clusterNodes = new List<string>();
                foreach (HypervVm current_vm in vmList)
                {
                    string nodeName = GetOwnerNode(current_vm);
                    // Distinct owner names are kept in first-seen order, which fixes both the
                    // number of WMI reads and the order of the output.
                    if (!clusterNodes.Contains(nodeName)) clusterNodes.Add(nodeName);
                }

                foreach(string current_node in clusterNodes)
                {
                    string targetPath = string.Empty;
                    string externalDataRoot = string.Empty;

                    ManagementScope scope = new ManagementScope(@"\\" + current_node + @"\root\virtualization\v2");
                    using (ManagementObject nodeSettings = WmiUtilities.GetVirtualMachineManagementServiceSettings(scope))
                    {
                        // Both defaults come from the management service settings object of the
                        // node being processed.
                        targetPath = nodeSettings["DefaultVirtualHardDiskPath"].ToString();
                        externalDataRoot = nodeSettings["DefaultExternalDataRoot"].ToString();
                    }

                    foreach (HypervVm current_vm in vmList)
                    {
                        // The owner is computed again for each VM and compared exactly, so only
                        // VMs owned by this node receive its paths.
                        if(current_node == GetOwnerNode(current_vm))
                        {
                            current_vm.ExternalDataRoot = externalDataRoot;
                            current_vm.BaseVhdRoot = targetPath;
                            hypervVmList.Add(current_vm);
                        }
                    }
                }

                if (hypervVmList.Count > 0)
                {
                    //serialize the HyperVList object as a XML
                    outputxmlVms = XMLSerialization.SerializeHypervVMList(hypervVmList);
                }
                isSuccess = true;

            }
            catch (Exception ex)
            {
                Logging.LogCreate().Error(string.Format("Exception in GetDefaultRestorePath {0}.", ex.Message));
                isSuccess = false;
            }
            return isSuccess;
        }

        /// <summary>
        /// Updates the .deltavhd in the xml config file to point to the secondary backup which is created during recovery
        /// </summary>
        public bool UpdateConfigXML(string ComputerName, HypervVm vm, string SourceVhd, string UpdatedVhd)
        {
            // Lists the VM's hard disk drives on ComputerName. Each drive whose Path equals
            // SourceVhd exactly, including case, is pointed to UpdatedVhd at the same controller
            // number and location. The result reflects the last SetVMHardDiskDrive call; with no
            // matching drive it stays true from the listing step.
            Logging.LogCreate().Debug(string.Format("===> UpdateConfigXML."));

            Collection<System.Management.Automation.PSObject> PSObjects;
            bool isSuccess = true;
            try
            {
                HypervPSRestore PSObject = HypervPSRestoreInterface;
                isSuccess = PSObject.GetVMHardDiskDrive(ComputerName, vm, out PSObjects);
                if (isSuccess == false)
                {
                    string msg = string.Format("Failed to execute GetVMHardDiskDrive PowerShell command.{0}.", vm.VmName);
                    Logging.LogCreate().Error(msg);
                    throw new Exception(msg);
                }
                //  check if path to be updated is same as SourceVhd (always the base vhd)
                foreach (System.Management.Automation.PSObject scanned_psobj in PSObjects)
                {
                    string path = scanned_psobj.Properties["Path"].Value.ToString();
                    // ControllerNumber and ControllerLocation are parsed from their string form,
                    // so a missing or non-numeric value throws and the method returns false.
                    int controllerNumber = System.Int32.Parse(scanned_psobj.Properties["ControllerNumber"].Value.ToString());
                    int controllerLocation = System.Int32.Parse(scanned_psobj.Properties["ControllerLocation"].Value.ToString());
                    // if path matches, then update to the new destination that the recovered base backup goes to
                    if (path.Equals(SourceVhd))
                    {
                        Logging.LogCreate().Info(string.Format("Get-VMHardDiskDrive: '{0}', path '{1}' found.", vm.VmName, path));
                        //  this enables us to update the path to the base drive to be the uncovered backup, instead of the base one.
                        isSuccess = PSObject.SetVMHardDiskDrive(ComputerName, vm.VmName, UpdatedVhd, controllerNumber, controllerLocation);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogCreate().Error(string.Format("Exception in UpdateConfigXML {0}.", ex.Message));
                isSuccess = false;
            }
            Logging.LogCreate().Debug(string.Format("<=== UpdateConfigXML."));
            return isSuccess;
        }
    }
}
