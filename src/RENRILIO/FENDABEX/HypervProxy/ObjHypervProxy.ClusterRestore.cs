using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using RENRILIO.FENDABEX.WMI.Virtualization;
using RENRILIO.FENDABEX.WMI.MSCluster;
using System.Management;
using RENRILIO.FENDABEX.PowerShell.HypervProxy;
using RENRILIO.FENDABEX.XML.Serialization;
using System.Xml.Schema;
using System.IO;
using RENRILIO.FENDABEX.Common;

namespace RENRILIO.FENDABEX.HypervProxy
{
    public partial class ObjHypervProxy : IObjHypervProxy
    {
        /// <summary>
        /// The return value is the result of the last PurgeVM call, so an empty input list returns
        /// false, and an exception anywhere in the try also returns false.
        /// </summary>
        public Boolean PurgeVMFromCluster(string xmlVMs, string logFileName, out string outputSvcInterop, out string statusMessage, bool debug)
        {

            bool bStatus = false;
            bool bVal;
            outputSvcInterop = "";
            statusMessage = "";
            // A default StatusInfo is serialized into statusMessage even on success; only the
            // catch block fills in a code and message.
            StatusInfo statusInfo = new StatusInfo();
            List<WMI.Virtualization.HypervVm> outputVms = new List<WMI.Virtualization.HypervVm>();

            HypervSvcInterop hyperVSvcInterop = new HypervSvcInterop();
            // On failure here both out strings stay empty and ExitComMethod is not called, so the
            // Enter/Exit pairing only holds once this check passes.
            if (!EnterComMethod(logFileName, "PurgeFromCluster", debug))
            {
                return false;
            }
            try
            {
                FENDABEX.Common.Logging.LogCreate().Debug(string.Format("deserialize the VM."));
                // Deserialization sits inside the try, so malformed XML ends in the catch with
                // status code 32768 rather than escaping to the caller.
                List<WMI.Virtualization.HypervVm> inputVms = XMLSerialization.DeserializeHyperVVms(xmlVMs);
                foreach (WMI.Virtualization.HypervVm vm in inputVms)
                {

                    FENDABEX.Common.PreReleaseVhdInfo preReleaseVhd = new FENDABEX.Common.PreReleaseVhdInfo();
                    preReleaseVhd.VmName = vm.VmName;
                    preReleaseVhd.VmGuid = vm.VmGuidName;
                    bVal = false;
                    // Each VM gets its own PreReleaseVhdInfo here, as in the Ex overload.
                    bStatus = this.PurgeVM(vm, true, out bVal, preReleaseVhd, false, true);
                    // A failed VM is only logged; leaving it out of outputVms is how the caller
                    // learns which VMs were purged.
                    if (!bStatus)
                    {
                        FENDABEX.Common.Logging.LogCreate().Error(string.Format("PurgeFromCluster failed for VM {0}.", vm.VmName));
                        // Continue returning any other VM handles already retrieved.
                    }
                    else
                    {
                        outputVms.Add(vm);
                    }
                }
                if (hyperVSvcInterop != null)
                {
                    // outputSvcInterop lists only the successfully purged VMs; with no successes
                    // an empty list is still serialized.
                    outputSvcInterop = XMLSerialization.SerializeHypervVMList(outputVms);
                }
                {
                    // The duplicate-name scan uses every input VM, including those whose purge
                    // failed, against the node list held in WinClusterSvc.ConfigData, and it only
                    // logs warnings without touching bStatus.
                    List<MSClusterNode> clusterNodes = WinClusterSvc.ConfigData.NodeList;
                    {
                        HypervPSRestore localHypervPSInterface = this.HypervPSRestoreInterface;
                        foreach (HypervVm vm in inputVms)
                        {
                            // Names containing '*' are not looked up on any node; the VM is
                            // skipped after a warning.
                            if (vm.VmName.Contains("*"))
                            {
                                FENDABEX.Common.Logging.LogCreate().Warn(string.Format("The VM name {0} contains '*'.  Will not check for duplicate named VM(s), which may affect current restore.", vm.VmName));
                                continue;
                            }                            
                            foreach (MSClusterNode node in clusterNodes)
                            {
                                string result = string.Empty;
                                // A true result from GetVM on any node is reported as a duplicate;
                                // unlike the Ex overload there is no per-node try, so one failing
                                // GetVM call ends the whole method in the outer catch.
                                if (localHypervPSInterface.GetVM(node.Name, vm.VmName, out result))
                                {
                                    FENDABEX.Common.Logging.LogCreate().Warn(string.Format("Detected VM with the duplicate name {0} and different ID in host {1}.  This may conflict with VM(s) in the current restore.", vm.VmName, node.Name));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The catch overrides any earlier successes, but outputSvcInterop keeps whatever
                // was serialized before the exception was thrown.
                bStatus = false;
                FENDABEX.Common.Logging.LogCreate().Error(string.Format("Exception in PurgeFromCluster {0}.", e.Message));
                statusInfo.StatusCode = 32768;
                statusInfo.StatusMessage = e.Message;
            }
            // statusMessage is built after the catch so it is set on both the success and the
            // exception path.
            statusMessage = SerializeStatusInfo(statusInfo);
            ExitComMethod("PurgeFromCluster");
            return bStatus;
        }

        // Overload for the initial restore that prevents deletion of the resurrection point.
        public Boolean PurgeVMFromClusterEx(string xmlVMs, string logFileName, out string outputSvcInterop, out string statusMessage, bool debug, out string outputRenamedVhds, bool renameDisks)
        {

            // As in PurgeVMFromCluster, bStatus ends up as the outcome of the last VM handled,
            // whether that came from PurgeVM or from the per-VM catch.
            bool bStatus = false;
            bool bVal;
            outputSvcInterop = "";
            statusMessage = "";
            // outputRenamedVhds stays empty unless the serialization step after the loop is
            // reached.
            outputRenamedVhds = "";
            StatusInfo statusInfo = new StatusInfo();
            List<WMI.Virtualization.HypervVm> outputVms = new List<WMI.Virtualization.HypervVm>();
            HypervSvcInterop hyperVSvcInterop = new HypervSvcInterop();

            if (!EnterComMethod(logFileName, "PurgeVMFromClusterEx", debug))
            {
                return false;
            }
            try
            {
                FENDABEX.Common.Logging.LogCreate().Debug(string.Format("deserialize the VM."));
                List<WMI.Virtualization.HypervVm> inputVms = XMLSerialization.DeserializeHyperVVms(xmlVMs);
                // Each VM gets its own PreReleaseVhdInfo, and the rename data of each VM whose
                // purge succeeded reaches outputRenamedVhds.
                FENDABEX.Common.PreReleaseVhdInfo preReleaseVhd;
                List<FENDABEX.Common.PreReleaseVhdInfo> renamedVhds = new List<FENDABEX.Common.PreReleaseVhdInfo>();
                foreach (WMI.Virtualization.HypervVm vm in inputVms)
                {
                    // The per-VM try lets the loop go on after one VM throws; for example with VMs
                    // A and B, if A throws and B purges, bStatus ends true and only B appears in
                    // the outputs.
                    try
                    {
                        preReleaseVhd = new FENDABEX.Common.PreReleaseVhdInfo();
                        preReleaseVhd.VmName = vm.VmName;
                        preReleaseVhd.VmGuid = vm.VmGuidName;
                        bVal = false;
                        // Unlike PurgeVMFromCluster, the fifth argument is true and the caller's
                        // renameDisks flag is forwarded instead of a fixed true.
                        bStatus = this.PurgeVM(vm, true, out bVal, preReleaseVhd, true, renameDisks);
                        if (!bStatus)
                        {
                            FENDABEX.Common.Logging.LogCreate().Error(string.Format("PurgeVMFromClusterEx failed for VM {0}.", vm.VmName));
                            // Continue returning any other VM handles already retrieved.
                        }
                        else
                        {
                            outputVms.Add(vm);
                            // The same PreReleaseVhdInfo object given to PurgeVM is recorded, and
                            // only for VMs whose purge succeeded, so outputRenamedVhds and
                            // outputSvcInterop cover the same VMs.
                            renamedVhds.Add(preReleaseVhd);
                        }
                    }
                    catch(Exception ex)
                    {
                        bStatus = false;
                        FENDABEX.Common.Logging.LogCreate().Error(string.Format("Failed to Purge VM. Exception: {0}",ex.Message));
                    }
                }
                if (hyperVSvcInterop != null)
                {
                    outputSvcInterop = XMLSerialization.SerializeHypervVMList(outputVms);

                    // RenamedVhdList is created on demand before AddRange; the whole interop
                    // object, not just the list, is then serialized into outputRenamedVhds.
                    if (hyperVSvcInterop.RenamedVhdList == null)
                    {
                        hyperVSvcInterop.RenamedVhdList = new List<FENDABEX.Common.PreReleaseVhdInfo>();
                    }
                    hyperVSvcInterop.RenamedVhdList.AddRange(renamedVhds);
                    outputRenamedVhds = XMLSerialization.SerializeHypervInterop(hyperVSvcInterop);
                }
                {
                    List<string> clusterNodes;
                    // Here the node names come from GetClusterNodes called with "." instead of the
                    // WinClusterSvc configuration used by the other overload.
                    this.GetClusterNodes(".", out  clusterNodes);
                    {
                        HypervPSRestore localHypervPSInterface = this.HypervPSRestoreInterface;
                        foreach (HypervVm vm in inputVms)
                        {
                            if (vm.VmName.Contains("*"))
                            {
                                FENDABEX.Common.Logging.LogCreate().Warn(string.Format("The VM name {0} contains '*'.  Will not check for duplicate named VM(s), which may affect current restore.", vm.VmName));
                                continue;
                            }
                            
                            foreach (string node in clusterNodes)
                            {
                                // Each node lookup has its own try, so one unreachable node is
                                // logged as an error and the remaining nodes and VMs are still
                                // checked.
                                try
                                {
                                    string result = string.Empty;
                                    if (localHypervPSInterface.GetVM(node, vm.VmName, out result))
                                    {
                                        FENDABEX.Common.Logging.LogCreate().Warn(string.Format("Detected VM with the duplicate name {0} and different ID in host {1}.  This may conflict with VM(s) in the current restore.", vm.VmName, node));
                                    }
                                }
                                catch (Exception expVal)
                                {
                                   FENDABEX.Common.Logging.LogCreate().Error(string.Format("Failed to Get-VM {0}. Exception: {1}",vm.VmName,expVal.Message));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception outside the per-VM and per-node handlers, such as in
                // deserialization or serialization, is the only path that fills in the status code
                // 32768.
                bStatus = false;
                FENDABEX.Common.Logging.LogCreate().Error(string.Format("Exception in PurgeVMFromClusterEx {0}.", e.Message));
                statusInfo.StatusCode = 32768;
                statusInfo.StatusMessage = e.Message;
            }
            statusMessage = SerializeStatusInfo(statusInfo);
            ExitComMethod("PurgeVMFromClusterEx");
            return bStatus;
        }

        /// <summary>
        /// Per-VM failures only drop that VM from outputXmlVMs; the result is false only on an
        /// exception, so with three VMs and one failure the method returns true and lists two VMs.
        /// </summary>
        public Boolean AddVMToCluster(string xmlVMs, string logFileName, out string outputXmlVMs, bool debug)
        {

            outputXmlVMs = "";
            Boolean bStatus = true;
            var inputVms = new List<WMI.Virtualization.HypervVm>();
            var outputVms = new List<WMI.Virtualization.HypervVm>();
            if (!EnterComMethod(logFileName, "AddVMToCluster", debug))
            {
                return false;
            }
            try
            {

                // The list is deserialized inside the try, so bad XML yields false with
                // outputXmlVMs left empty.
                inputVms = XMLSerialization.DeserializeHyperVVms(xmlVMs);

                foreach (WMI.Virtualization.HypervVm vm in inputVms)
                {
                    // AddToClusterForVM receives the whole HypervVm object, while the move and
                    // remove methods pass only its GUID.
                    Boolean bVal = this.AddToClusterForVM(vm);
                    if (!bVal)
                    {
                        FENDABEX.Common.Logging.LogCreate().Error(string.Format("AddVMToCluster failed for VM {0}.", vm.VmName));
                        // Continue returning any other VM handles already retrieved.
                    }
                    else
                    {
                        outputVms.Add(vm);
                    }

                }
                outputXmlVMs = XMLSerialization.SerializeHypervVMList(outputVms);

            }
            catch (Exception e)
            {
                bStatus = false;
                FENDABEX.Common.Logging.LogCreate().Error(string.Format("Exception in AddToCluster {0}.", e.Message));
            }

            ExitComMethod("AddVMToCluster");
            return bStatus;
        }

        /// <summary>
        /// Same per-VM pattern as AddVMToCluster: failures are logged and omitted from
        /// outputXmlVMs, and only an exception makes the result false.
        /// </summary>
        public Boolean MoveVMstoClusterNode(string nodeName, string xmlVMs, string logFileName, out string outputXmlVMs, bool debug)
        {
            outputXmlVMs = "";

            if (!EnterComMethod(logFileName, "MoveVMstoClusterNode", debug))
            {
                return false;
            }
            Boolean bStatus = true;
            List<WMI.Virtualization.HypervVm> inputVms = new List<WMI.Virtualization.HypervVm>();
            List<WMI.Virtualization.HypervVm> outputVms = new List<WMI.Virtualization.HypervVm>();
            try
            {

                inputVms = XMLSerialization.DeserializeHyperVVms(xmlVMs);

                foreach (WMI.Virtualization.HypervVm vm in inputVms)
                {
                    // Each VM is addressed by its GUID, and every VM goes to the same nodeName.
                    Boolean bVal = this.MoveVMtoClusterNode(nodeName, vm.VmGuidName);
                    if (!bVal)
                    {
                        FENDABEX.Common.Logging.LogCreate().Error(string.Format("MoveVMstoClusterNode failed for VM {0}.", vm.VmName));
                        // Continue returning any other VM handles already retrieved.
                    }
                    else
                    {
                        outputVms.Add(vm);
                    }

                }
                outputXmlVMs = XMLSerialization.SerializeHypervVMList(outputVms);

            }
            catch (Exception e)
            {
                bStatus = false;
                FENDABEX.Common.Logging.LogCreate().Error(string.Format("Exception in MoveVMstoClusterNode {0}.", e.Message));
            }

            ExitComMethod("MoveVMstoClusterNode");
            return bStatus;
        }

        /// <summary>
        /// The result is false if the RemoveVM call of any VM failed.
        /// </summary>
        public Boolean RemoveVMfromHyperV(string xmlVMs, string logFileName, bool debug)
        {

            Boolean bStatus = true;

            List<WMI.Virtualization.HypervVm> inputVms = new List<WMI.Virtualization.HypervVm>();
            if (!EnterComMethod(logFileName, "RemoveVMfromHyperV", debug))
            {
                return false;
            }
            try
            {
                // The PowerShell restore interface is fetched once and reused for the stop and
                // remove calls of every VM.
                HypervPSRestore localHypervPSInterface = HypervPSRestoreInterface;
                inputVms = XMLSerialization.DeserializeHyperVVms(xmlVMs);
                foreach (WMI.Virtualization.HypervVm vm in inputVms)
                {
                    FENDABEX.Common.Logging.LogCreate().Debug(string.Format("RemoveVMfromHyperV: calling StopVM.", vm.VmName));
                    // StopVM runs on the VM's own owner node; its failure does not stop the
                    // RemoveVM call that follows.
                    Boolean bVal = localHypervPSInterface.StopVM(vm.OwnerNodeName, vm);
                    if (!bVal)
                    {
                        string msg = string.Format("Could not stop VM {0}.", vm.VmName);
                    }
                    FENDABEX.Common.Logging.LogCreate().Debug(string.Format("RemoveVMfromHyperV: calling RemoveVM.", vm.VmName));
                    bVal = localHypervPSInterface.RemoveVM(vm.OwnerNodeName, vm);
                    // A RemoveVM failure sets the result to false but the loop still tries the
                    // remaining VMs.
                    if (!bVal)
                    {
                        bStatus = false;
                        FENDABEX.Common.Logging.LogCreate().Error(string.Format("RemoveVMfromHyperV failed for VM {0}.", vm.VmName));
                    }
                }

            }
            catch (Exception e)
            {
                bStatus = false;
                FENDABEX.Common.Logging.LogCreate().Error(string.Format("Exception in RemoveVMfromHyperV {0}.", e.Message));
            }

            ExitComMethod("RemoveVMfromHyperV");
            return bStatus;
        }

        /// <summary>
        /// Detaches one virtual disk, chosen by controller type, number and location, from a VM on
        /// the given owner node, first trying to stop the VM; the result is the RemoveVHD outcome
        /// or false on an exception.
        /// </summary>
        public Boolean RemoveVHDfromHypervVM(string strOwnerNodeName,
                                             string strGUID,
                                             string strVMName,
                                             string strControllerType,
                                             string strControllerNumber,
                                             string strControllerLocation,
                                             string strLogFileName,
                                             bool bDebug)
        {

            Boolean blStatus = true;
            // StopVM needs a HypervVm, so a minimal one is built from just the name and GUID
            // passed in.
            HypervVm objHypVm = new HypervVm { VmName = strVMName, VmGuidName = strGUID };


            if (!EnterComMethod(strLogFileName, "RemoveVHDfromHypervVM", bDebug))
            {
                return false;
            }
            try
            {
                HypervPSRestore objHypervPSInterface = HypervPSRestoreInterface;
                FENDABEX.Common.Logging.LogCreate().Debug(string.Format("RemoveVHDfromHypervVM: calling StopVM.", strVMName));
                blStatus = objHypervPSInterface.StopVM(strOwnerNodeName, objHypVm);
                // A failed stop is only logged at debug level, and blStatus is overwritten by the
                // RemoveVHD result below.
                if (!blStatus)
                {
                    FENDABEX.Common.Logging.LogCreate().Debug(string.Format("Could not stop VM {0}.", strVMName));
                }

                FENDABEX.Common.Logging.LogCreate().Debug(string.Format("RemoveVHDfromHypervVM: calling RemoveVHD.", strVMName));
                // RemoveVHD is addressed by VM name and the three controller strings rather than
                // by the GUID.
                blStatus = objHypervPSInterface.RemoveVHD(strOwnerNodeName,
                                                          strVMName,
                                                          strControllerType,
                                                          strControllerNumber,
                                                          strControllerLocation);
                if (!blStatus)
                {
                    FENDABEX.Common.Logging.LogCreate().Error(string.Format("RemoveVHDfromHypervVM failed for VM {0}.", strVMName));
                }

            }
            catch (Exception e)
            {
                blStatus = false;
                FENDABEX.Common.Logging.LogCreate().Error(string.Format("Exception in RemoveVMfromHypervVM {0}.", e.Message));
            }

            ExitComMethod("RemoveVHDfromHypervVM");
            return blStatus;
        }

        /// <summary>
        /// VMs are removed from the cluster by GUID; failed ones are logged and left out of
        /// outputXmlVMs, and only an exception makes the result false.
        /// </summary>
        public Boolean RemoveVMFromCluster(string xmlVMs, string logFileName, out string outputXmlVMs, bool debug)
        {
            outputXmlVMs = "";

            Boolean bStatus = true;
            var inputVms = new List<WMI.Virtualization.HypervVm>();
            var outputVms = new List<WMI.Virtualization.HypervVm>();
            if (!EnterComMethod(logFileName, "RemoveVMFromCluster", debug))
            {
                return false;
            }
            try
            {

                inputVms = XMLSerialization.DeserializeHyperVVms(xmlVMs);

                foreach (WMI.Virtualization.HypervVm vm in inputVms)
                {
                    Boolean bVal = this.RemoveFromClusterForVM(vm.VmGuidName);
                    if (!bVal)
                    {
                        FENDABEX.Common.Logging.LogCreate().Error(string.Format("RemoveVMFromCluster failed for VM {0}.", vm.VmName));
                        // Continue returning any other VM handles already retrieved.
                    }
                    else
                    {
                        outputVms.Add(vm);
                    }

                }
                outputXmlVMs = XMLSerialization.SerializeHypervVMList(outputVms);

            }
            catch (Exception e)
            {
                bStatus = false;
                FENDABEX.Common.Logging.LogCreate().Error(string.Format("Exception in RemoveVMFromCluster {0}.", e.Message));
            }

            ExitComMethod("RemoveVMFromCluster");
            return bStatus;
        }

        /// <summary>
        /// Builds a corrected VM configuration by importing it as a planned VM, adjusting it and
        /// exporting it to exportPath; nothing is done, and false is returned, unless both
        /// xmlInVmlist and xmlVhdPaths are non-empty.
        /// </summary>
        public bool ModifyConfigFile(string logFileName, string ownerName, string inputConfigFile,
                                               string configPath, string snapshotPath, string exportPath, string xmlVhdPaths,
                                               string snapshotIdList, string xmlInVmlist, bool newGuid, bool debug, string alternateVhdPath, string defaultDataRoot)
        {

            System.Management.ManagementScope mgmtScope = null;
            string workString = string.Empty;
            System.Management.ManagementObject plannedVM = null;
            bool retVal = false;

            if (!EnterComMethod(logFileName, "ModifyConfigFile", debug))
            {
                return retVal;
            }

            if ((xmlInVmlist.Length != 0) && (xmlVhdPaths.Length != 0))
            {
                List<HypervVm> inputVMs = XMLSerialization.DeserializeHyperVVms(xmlInVmlist);
                // Only the first VM of the deserialized list is used for every step below.
                HypervVm targetVM = inputVMs[0];
                List<StringToStringMapEntry> virtualDiskPathMaps = XMLSerialization.DeserializeStringToStringMap(xmlVhdPaths);
                
                try
                {
                    // The scope targets the virtualization v2 namespace on the owner host,
                    // whatever the cluster state, unlike GetWMINameSpace.
                    mgmtScope = new ManagementScope("\\\\" + ownerName + "\\root\\virtualization\\v2");
                    if (mgmtScope == null)
                    {
                        workString = string.Format("Failed to connect with the virtualization namespace.");
                        throw new Exception(workString);
                    }

                    // Import the Planned VM.
                    plannedVM = HypervAdvanceImportRestore.ImportVm(mgmtScope, inputConfigFile, snapshotPath, newGuid, targetVM.VmGuidName);
                    // Every step from here on throws on failure, so the first failing step ends
                    // the pipeline and its message is logged by the catch.
                    if (plannedVM == null)
                    {
                        workString = string.Format("Failed to perform import of planned vm using vm definition");
                        throw new Exception(workString);
                    }

                    // Remove snapshot assets from the imported snapshot tree.
                    if (!HypervVmConfigModification.RemoveSnapshotsFromPlannedVM(mgmtScope, plannedVM, targetVM.VmName))
                    {
                        workString = string.Format("Failed to remove the snapshots for the planned VM");
                        throw new Exception(workString);
                    }

                    // Modify the path name for the attachement after import from another host in restore pane.
                    if (!HypervVmConfigModification.ModifyVmDisksPath(mgmtScope, plannedVM, targetVM, virtualDiskPathMaps))
                    {
                        workString = string.Format("Failed to modify the Virtual Hard disk settings for the planned VM");
                        throw new Exception(workString);
                    }

                    // Modify user snapshot disk paths for the planned VM.
                    if(snapshotIdList.Length != 0)
                    {
                        List<StringToStringMapEntry> alternateVhdPathMap = null;
                        List<StringToStringMapEntry> snapshotVhdPathsMap = XMLSerialization.DeserializeStringToStringMap(snapshotIdList);
                        if (alternateVhdPath.Length != 0)
                        {
                             alternateVhdPathMap = XMLSerialization.DeserializeStringToStringMap(alternateVhdPath);
                        }
                        if (!HypervVmConfigModification.ModifyUserSnapshotDiskPaths(mgmtScope, plannedVM, targetVM.VmName, snapshotVhdPathsMap, alternateVhdPathMap))
                        {
                            workString = string.Format("Failed to modify the User Snapshot disk paths for the planned VM");
                            throw new Exception(workString);
                        }
                    }

                    // A non-empty defaultDataRoot replaces both paths; for example "D:\VMs" gives
                    // "D:\VMs\Virtual Machines" and "D:\VMs\Snapshots", while an empty one keeps
                    // configPath and snapshotPath.
                    string cfgPath = configPath;
                    string snpPath = snapshotPath;
                    if (defaultDataRoot.Length != 0)
                    {
                        cfgPath = defaultDataRoot + "\\Virtual Machines";
                        snpPath = defaultDataRoot + "\\Snapshots";
                    }

                    // Modify the VM configuration and snapshot directory paths to validate the import with respect to other instance.
                    if (!HypervVmConfigModification.ModifyVirtualSystemSettingData(mgmtScope, plannedVM, targetVM.VmName, cfgPath, snpPath))
                    {
                        workString = string.Format("Failed to modify the configuration and snapshot paths for the planned VM");
                        throw new Exception(workString);
                    }

                    
                    // Validate the planned virtual machine import operation.
                    if (!HypervAdvanceImportRestore.ValidatePlannedVirtualMachineEx(plannedVM, mgmtScope))
                    {
                        workString = string.Format("Failed to validate the planned VM");
                        throw new Exception(workString);
                    }
                    

                    // Export the planned VM
                    if (!HypervVmConfigModification.ExportVMConfiguration(mgmtScope, plannedVM, targetVM.VmName, exportPath))
                    {
                        workString = string.Format("Failed to export the planned VM");
                        throw new Exception(workString);
                    }

                    // retVal becomes true only after the export step has succeeded.
                    retVal = true;
                }
                catch (Exception exVal)
                {
                    retVal = false;
                    FENDABEX.Common.Logging.LogCreate().Error(string.Format("Failed to modify the configuration file for the planned VM {0}: {1}", targetVM.VmName, exVal.Message));
                }
                finally
                {
                    // The planned VM is removed by name in every outcome once an import returned
                    // one, so the lasting result of this method is what ExportVMConfiguration
                    // wrote to exportPath.
                    if ((mgmtScope != null) && (plannedVM != null))
                    {
                        HypervAdvanceImportRestore.RemovePvm(mgmtScope, targetVM.VmName);
                    }
                }
            }

            ExitComMethod("ModifyConfigFile");

            return retVal;
        }

        /// <summary>
        /// Imports a VM configuration as a planned VM, adjusts its disks, snapshots and paths, and
        /// realizes it as a real VM; as in ModifyConfigFile, it does nothing and returns false
        /// unless both xmlVhdPaths and xmlInVmlist are non-empty.
        /// </summary>
        public bool ImportVmForRCTRestore(string logFileName, string ownerName, string inputConfigFile,
                                               string configPath, string snapshotPath, string xmlVhdPaths,
                                               string xmlInVmlist, string vmGroupName, string vmGroupId, bool useNewGuid, string diskmap, string snapid, bool debug)
        {
            string workString = string.Empty;
            ManagementObject localPlannedVM = null;
            ManagementScope mgmtScope = null;
            string exportedVmSettngsFile = string.Empty;
            string exportedVmDiskSettngsFile = string.Empty;

            bool retVal = false;

            if (!EnterComMethod(logFileName, "ImportVmForRCTRestore", debug))
            {
                return retVal;
            }

            if ((xmlVhdPaths.Length != 0) && (xmlInVmlist.Length != 0))
            {
                // Disk paths come here as a VhdInfo list rather than the string map used by
                // ModifyConfigFile, and they go to HypervAdvanceImportRestore.ModifyVmDiskPath.
                List<WMI.Virtualization.VhdInfo> virtualDiskPathMaps = XMLSerialization.DeserializeVhdInfoList(xmlVhdPaths);
                List<HypervVm> inputVMs = XMLSerialization.DeserializeHyperVVms(xmlInVmlist);
                HypervVm targetVM = inputVMs[0];
                // groupCreated records whether CreateVMGroup made the group in this call, so that
                // both the success and the failure path remove only a group this method created.
                bool groupCreated = false;
                try
                {
                    mgmtScope = new ManagementScope("\\\\" + ownerName + "\\root\\virtualization\\v2");
                    if (mgmtScope == null)
                    {
                        workString = string.Format("Failed to connect with the virtualization namespace.");
                        throw new Exception(workString);
                    }
                    // When the existing GUID is kept, RenameSnapshotFiles may change
                    // inputConfigFile through ref and returns two settings file paths; all three
                    // files are deleted at the end on both the success and the failure path.
                    if (!useNewGuid)
                    {
                        HypervAdvanceImportRestore.RenameSnapshotFiles(targetVM.VmGuidName, ref inputConfigFile, out exportedVmSettngsFile, out exportedVmDiskSettngsFile);
                    }
                    string snapshotFolder = snapshotPath;
                    //we need the snapshot folder path as the parent folder of the input configfile.
                    if (!inputConfigFile.ToLower().Contains(snapshotPath.ToLower()))
                    {
                        snapshotFolder = Path.GetDirectoryName(inputConfigFile);
                    }
                    localPlannedVM = HypervAdvanceImportRestore.ImportVm(mgmtScope, inputConfigFile, snapshotFolder, useNewGuid, targetVM.VmGuidName);
                    if (localPlannedVM == null)
                    {
                        workString = string.Format("Failed to perform import of planned vm using vm definition");
                        throw new Exception(workString);
                    }
                    
                    if (!HypervVmConfigModification.RemoveSnapshotsFromPlannedVM(mgmtScope, localPlannedVM, targetVM.VmName))
                    {
                        workString = string.Format("Failed to remove the snapshots for the planned VM");
                        throw new Exception(workString);
                    }
                    
                    if (!HypervAdvanceImportRestore.ModifyVmDiskPath(mgmtScope, localPlannedVM, targetVM, virtualDiskPathMaps))
                    {
                        workString = string.Format("Failed to modify the Virtual Hard disk settings for the planned VM");
                        throw new Exception(workString);
                    }

                    // User snapshot disk paths are changed only when snapid is non-empty; without
                    // a diskmap an empty list is used, and the same list is passed as both the
                    // main and the alternate map.
                    if (!string.IsNullOrEmpty(snapid))
                    {
                        List<StringToStringMapEntry> diskmapList = new List<StringToStringMapEntry>();
                        if (!string.IsNullOrEmpty(diskmap))
                        {
                            diskmapList = XMLSerialization.DeserializeStringToStringMap(diskmap);
                        }

                        if (!HypervVmConfigModification.ModifyUserSnapshotDiskPaths(mgmtScope, localPlannedVM, targetVM.VmName, diskmapList, diskmapList))
                        {
                            workString = string.Format("Failed to modify the User Snapshot disk paths for the planned VM");
                            throw new Exception(workString);
                        }
                    }                   

                    // Unlike ModifyConfigFile there is no defaultDataRoot override; configPath and
                    // snapshotPath are applied as given.
                    if (!HypervVmConfigModification.ModifyVirtualSystemSettingData(mgmtScope, localPlannedVM, targetVM.VmName, configPath, snapshotPath))
                    {
                        workString = string.Format("Failed to modify the configuration and snapshot paths for the planned VM");
                        throw new Exception(workString);
                    }

                    // Create VM group to prevent archiving the virtual machine.
                    if (!HypervAdvanceImportRestore.CreateVMGroup(vmGroupName, vmGroupId, out groupCreated, ownerName))
                    {
                        workString = string.Format("Failed to create a VM group {0}", vmGroupName);
                        throw new Exception(workString);
                    }

                    // Rename current VM instance to its NetWorker name before validate operation.
                    if (!HypervAdvanceImportRestore.RenameVm(mgmtScope, targetVM.VmName, localPlannedVM))
                    {
                        workString = string.Format("Failed to rename the VM {0}", targetVM.VmName);
                        throw new Exception(workString);
                    }

                    // Validate the planned virtual machine import operation.
                    if (!HypervAdvanceImportRestore.ValidatePlannedVirtualMachineEx(localPlannedVM, mgmtScope))
                    {
                        workString = string.Format("Failed to validate the planned VM");
                        throw new Exception(workString);
                    }

                    // Realize the planned VM
                    ManagementObject realizedVM = HypervAdvanceImportRestore.RealizePvm(mgmtScope, localPlannedVM);
                    if (realizedVM == null)
                    {
                        workString = string.Format("Failed to realize the planned vm");
                        throw new Exception(workString);
                    }
                    // retVal is set right after realization; failures of the reference-point
                    // deletion or group removal below are only logged, but an exception from a
                    // later step, such as File.Delete, still reaches the catch, which resets it to
                    // false.
                    retVal = true;

                    // Remove resurrection behaviour 
                    if (!HypervVmConfigModification.DeleteReferencePointsOfVM(mgmtScope, realizedVM, targetVM.VmName))
                    {
                        workString = string.Format("Failed to delete the Reference Points for the realized VM");
                        FENDABEX.Common.Logging.LogCreate().Error(workString);
                    }

                    if (groupCreated)
                    {
                        // Cleanup the VM group on successful restore.
                        string vmName = realizedVM["Name"].ToString();
                        if (!HypervAdvanceImportRestore.RemoveVMGroup(vmGroupName, vmGroupId, vmName, ownerName))
                        {
                            FENDABEX.Common.Logging.LogCreate().Error(string.Format("Failed to remove the VM group {0}. Please remove the group manually", vmGroupName));
                        }
                    }
                    if (!useNewGuid)
                    {
                        if (File.Exists(inputConfigFile))
                        {
                            File.Delete(inputConfigFile);
                        }
                        if (File.Exists(exportedVmSettngsFile))
                        {
                            File.Delete(exportedVmSettngsFile);
                        }
                        if (File.Exists(exportedVmDiskSettngsFile))
                        {
                            File.Delete(exportedVmDiskSettngsFile);
                        }
                    }
                }
                catch (Exception exVal)
                {
                    retVal = false;
                    FENDABEX.Common.Logging.LogCreate().Error(string.Format("Failed to Import the VM {0}: {1}", targetVM.VmName, exVal.Message));
                    // Cleanup removes the planned VM only if an import returned one, and the group
                    // only if this call created it.
                    if ((mgmtScope != null) && (localPlannedVM != null))
                    {
                        HypervAdvanceImportRestore.RemovePvm(mgmtScope, targetVM.VmName);
                    }
                    if (groupCreated)
                    {
                        HypervAdvanceImportRestore.RemoveVMGroup(vmGroupName, vmGroupId, "", ownerName);
                    }

                    if (!useNewGuid)
                    {
                        if (File.Exists(inputConfigFile))
                        {
                            File.Delete(inputConfigFile);
                        }
                        if (File.Exists(exportedVmSettngsFile))
                        {
                            File.Delete(exportedVmSettngsFile);
                        }
                        if (File.Exists(exportedVmDiskSettngsFile))
                        {
                            File.Delete(exportedVmDiskSettngsFile);
                        }
                    }
                }
            }

            ExitComMethod("ImportVmForRCTRestore");

            return retVal;
        }

        /// <summary>
        /// A clustered proxy uses its cluster name with the HyperVCluster v2 namespace and ignores
        /// groupOwner; otherwise groupOwner "node1" gives \\node1\root\virtualization\v2.
        /// </summary>
        public string GetWMINameSpace(string groupOwner)
        {
            string NameSpace = string.Empty;
            if (this.isClustered)
            {
                NameSpace = "\\\\" + this.strClusterName + "\\root\\HyperVCluster\\v2";
            }
            else
            {
                NameSpace = "\\\\" + groupOwner + "\\root\\virtualization\\v2";
            }
            return NameSpace;
        }

        /// <summary>
        /// Both branches build the scope the same way from GetWMINameSpace with null options, so
        /// only the log line differs; constructing a ManagementScope does not connect it, and
        /// connection happens on Connect or first use.
        /// </summary>
        public System.Management.ManagementScope GetManagementScopeObject(string groupOwner)
        {
            System.Management.ManagementScope mgmtScope = null;
            if (this.isClustered)
            {
                FENDABEX.Common.Logging.LogCreate().Info(string.Format("Connect WMI using HyperVCluster namespace"));
                mgmtScope = new System.Management.ManagementScope(GetWMINameSpace(groupOwner), null);
            }
            else
            {
                FENDABEX.Common.Logging.LogCreate().Info(string.Format("Connect WMI using virtualization namespace"));
                mgmtScope = new System.Management.ManagementScope(GetWMINameSpace(groupOwner), null);
            }
            return mgmtScope;
        }
    }
}
