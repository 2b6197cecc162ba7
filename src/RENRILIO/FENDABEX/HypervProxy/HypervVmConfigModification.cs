/*
 * Static helpers that use Hyper-V WMI virtualization classes to rewrite a planned VM's definition.
 * They export its configuration, destroy its Recovery and Missing snapshots, point its virtual
 * hard disks and its user snapshots' disks at new paths taken from key/value maps, move its
 * configuration, snapshot and swap file data roots, and destroy its reference points. Each method
 * takes a ManagementScope and the planned VM object, logs entry and exit, checks WMI method
 * results with WmiUtilities.ValidateOutput, and catches every exception, logging it and returning
 * false. ModifyUserSnapshotDiskPaths hands each qualifying snapshot to UpdateSnapshotDiskPath, and
 * the class holds no fields, so calls share no state.
 */
using System;
using System.Collections.Generic;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.WMI.Virtualization;
using System.Management;
using RENRILIO.FENDABEX.HypervProxy.Common;
using System.IO;

namespace RENRILIO.FENDABEX.HypervProxy
{
    static class HypervVmConfigModification
    {        
        /// ===========================================================================
        /// <summary>
        /// Function ExportVMConfiguration()
        /// </summary>
        /// <param name="exportPath">The export path.</param>
        /// <param name="pvm">The PVM.</param>
        /// <param name="pvmName">Name of the PVM.</param>
        /// <param name="scope">The scope.</param>
        /// <returns>BOOLEAN</returns>
        /// <remarks>Function to Export the configuration for the Pvm.</remarks>
        /// ===========================================================================
        internal static Boolean ExportVMConfiguration(ManagementScope scope,
                                                 ManagementObject pvm,
                                                 String pvmName,
                                                 String exportPath)
        {
            // retVal starts true and is overwritten on the normal path, so the method reports what
            // ValidateOutput says about the export call; any exception along the way sets it
            // false.
            Boolean retVal = true;
            Logging.LogCreate().Debug(String.Format("===> ExportVMConfiguration"));

            try
            {
                ManagementObject exportSettings = null;
                ManagementObjectCollection relationCollection = null;
                // Gets the export setting data object related to the VM through
                // Msvm_SystemExportSettingData; only the first related instance is used.
                relationCollection = pvm.GetRelated("Msvm_VirtualSystemExportSettingData",
                                                    "Msvm_SystemExportSettingData", null, null, null,
                                                    null, false, null);

                // Takes the first related object and stops. If the collection is empty,
                // exportSettings stays null, the assignment below throws, and the catch turns that
                // into a false result with the exception text logged.
                foreach (ManagementObject related in relationCollection)
                {
                    exportSettings = related;
                    break;
                }

                // These edits change only the local instance (no Put is made); they reach Hyper-V
                // through the text serialized below. Runtime information is requested, storage
                // copy is turned off, and a per-VM subdirectory under exportPath is requested.
                exportSettings["CopySnapshotConfiguration"] = 0;
                exportSettings["CopyVmRuntimeInformation"] = true;
                exportSettings["CopyVmStorage"] = false;
                exportSettings["CreateVmExportSubdirectory"] = true;
                using (ManagementObject vmMgmtService = WmiUtilities.GetVirtualMachineManagementService(scope))
                using (ManagementBaseObject methodParams = vmMgmtService.GetMethodParameters("ExportSystemDefinition"))
                {
                    // ExportSystemDefinition takes the setting data as embedded-instance text in
                    // CIM DTD 2.0 format, so the property edits above must come before this
                    // GetText call.
                    String exportSettingsXML = exportSettings.GetText(TextFormat.CimDtd20);

                    methodParams["ComputerSystem"] = pvm;
                    methodParams["ExportDirectory"] = exportPath;
                    methodParams["ExportSettingData"] = exportSettingsXML;

                    using (ManagementBaseObject outParams =
                              vmMgmtService.InvokeMethod("ExportSystemDefinition", methodParams, null))
                    {
                        retVal = WmiUtilities.ValidateOutput(scope, outParams);
                    }
                }
            }
            catch (Exception ex)
            {
                retVal = false;
                Logging.LogCreate().Error(string.Format("Failed to export the Virtual Machine {0}. Exception: {1}",
                                            pvmName, ex.Message));
            }
            Logging.LogCreate().Debug(String.Format("<=== ExportVMConfiguration"));
            return retVal;
        }
        /// ===========================================================================
        /// <summary>
        /// Function RemoveSnapshotsFromPlannedVM()
        /// </summary>
        /// <param name="pvm">The pvm.</param>
        /// <param name="pvmName">Name of the pvm.</param>
        /// <param name="scope">The scope.</param>
        /// <returns>BOOLEAN</returns>
        /// <remarks>Function to remove the Snapshots from the Planned Virtual Machine.</remarks>
        /// ===========================================================================
        internal static Boolean RemoveSnapshotsFromPlannedVM(ManagementScope scope,
                                                        ManagementObject pvm,
                                                        String pvmName)
        {
            Boolean retVal = true;
            Logging.LogCreate().Debug(String.Format("===> RemoveSnapshotsFromPlannedVM"));

            try
            {
                // Builds a WQL ASSOCIATORS OF query around pvm.Path that returns the snapshot
                // setting data objects linked to the VM through Msvm_SnapshotOfVirtualSystem.
                String queryStr = "ASSOCIATORS OF {" + pvm.Path +
                                  "} WHERE ResultClass = Msvm_VirtualSystemSettingData " +
                                  "AssocClass=Msvm_SnapshotOfVirtualSystem";
                ObjectQuery query = new ObjectQuery(queryStr);
                ManagementObjectSearcher queryResults = new ManagementObjectSearcher(scope, query);
                ManagementObjectCollection snapCollection = queryResults.Get();
                // The snapshot service is fetched once and reused for every DestroySnapshot call
                // in the loop.
                ManagementObject vmSnapshotService = WmiUtilities.GetVirtualMachineSnapshotService(scope);

                foreach (ManagementObject snapshot in snapCollection)
                {
                    // Only Recovery and Missing snapshot types are destroyed here; Realized and
                    // Planned snapshots, which ModifyUserSnapshotDiskPaths processes, are skipped.
                    // A snapshot without VirtualSystemType makes ToString throw, which ends the
                    // loop through the catch.
                    String snapType = snapshot["VirtualSystemType"].ToString();
                    if (snapType.Equals("Microsoft:Hyper-V:Snapshot:Recovery") ||
                        snapType.Equals("Microsoft:Hyper-V:Snapshot:Missing"))
                    {
                        // For a matching snapshot its Msvm_SnapshotOfVirtualSystem association
                        // instances are read, and each association's Dependent reference is what
                        // DestroySnapshot receives as AffectedSnapshot.
                        ManagementObjectCollection snapshotCollection =
                                            snapshot.GetRelationships("Msvm_SnapshotOfVirtualSystem");
                        foreach (ManagementObject snap in snapshotCollection)
                        {
                            using (ManagementBaseObject methodParams =
                                        vmSnapshotService.GetMethodParameters("DestroySnapshot"))
                            {
                                methodParams["AffectedSnapshot"] = snap["Dependent"];
                                ManagementBaseObject outParams =
                                           vmSnapshotService.InvokeMethod("DestroySnapshot", methodParams, null);
                                // A failed DestroySnapshot makes the method return false, and the
                                // other snapshots are still destroyed. If nothing matches, the
                                // method returns true.
                                if (!WmiUtilities.ValidateOutput(scope, outParams))
                                {
                                    retVal = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, so snapshots not yet reached are not destroyed, and
                // the method returns false.
                retVal = false;
                Logging.LogCreate().Error(string.Format("Failed to remove the Snapshots from Planned VM {0}. Exception: {1}",
                                            pvmName, ex.Message));
            }
            Logging.LogCreate().Debug(String.Format("<=== RemoveSnapshotsFromPlannedVM"));
            return retVal;
        }
        /// ===========================================================================
        /// <summary>
        /// Function ModifyVmDisksPath()
        /// </summary>
        /// <param name="pvm">The pvm.</param>
        /// <param name="vm">The vm.</param>
        /// <param name="vhdPathsMap">The VHD paths map.</param>
        /// <param name="scope">The scope.</param>
        /// <returns>BOOLEAN</returns>
        /// <remarks>Function to Update the Virtual Hard Disks Path for a Planned Vm.</remarks>
        /// ===========================================================================
        internal static Boolean ModifyVmDisksPath(ManagementScope scope,
                                                 ManagementObject pvm, 
                                                 HypervVm vm,
                                                 List<StringToStringMapEntry> vhdPathsMap)
        {
            Boolean retVal = true;
            Logging.LogCreate().Debug(String.Format("===> ModifyVmDisksPath vm={0}",vm.VmName));

            try
            {
                // Starts from the VM's own WMI path; the first query swaps it for the path of the
                // first setting data object associated through Msvm_SettingsDefineState.
                String path = pvm["__PATH"].ToString();
                String queryStr = "ASSOCIATORS OF {" + path + "} WHERE ResultClass = Msvm_VirtualSystemSettingData AssocClass=Msvm_SettingsDefineState";
                ObjectQuery query = new ObjectQuery(queryStr);
                ManagementObjectSearcher queryResults = new ManagementObjectSearcher(scope, query);
                ManagementObjectCollection relationships = queryResults.Get();

                // Only the first result is used; if the query returns nothing, path still holds
                // the VM's path and the next query runs against the VM object itself.
                foreach (ManagementObject relatedPath in relationships)
                {
                    path = relatedPath["__PATH"].ToString();
                    break;
                }
                // Lists the Msvm_StorageAllocationSettingData components of that setting data;
                // their HostResource holds the disk file path that is matched and rewritten below.
                queryStr = "ASSOCIATORS OF {" + path + "} WHERE ResultClass = Msvm_StorageAllocationSettingData " +
                            " AssocClass=Msvm_VirtualSystemSettingDataComponent";
                query = new ObjectQuery(queryStr);
                queryResults = new ManagementObjectSearcher(scope, query);

                ManagementObjectCollection collection = queryResults.Get();
                {
                    if (collection != null)
                    {
                        foreach (ManagementObject related in collection)
                        {
                            // This is a substring match on the subtype, while
                            // UpdateSnapshotDiskPath requires an exact match. A null subtype
                            // (some storage devices) is no virtual hard disk.
                            if (related["ResourceSubType"] != null && related["ResourceSubType"].ToString().
                                Contains("Microsoft:Hyper-V:Virtual Hard Disk"))
                            {
                                // HostResource is an array; only its first entry is read as the
                                // current path, and the whole property is later replaced by a
                                // one-element array.
                                string oldPath = ((String[])related["HostResource"])[0];
                                // The lookup is case-insensitive through ToLower on both sides,
                                // and Find returns the first matching entry, so duplicate keys
                                // resolve to the earliest. Example: oldPath C:\VMs\Disk.VHDX
                                // matches the key c:\vms\disk.vhdx.
                                StringToStringMapEntry mapEntry =
                                vhdPathsMap.Find(delegate(StringToStringMapEntry vhd)
                                {
                                    return vhd.Key.ToLower() == oldPath.ToLower();
                                });
                                // A disk with no entry is left unchanged; an entry with an empty
                                // key can only match an empty oldPath and is ignored as well.
                                if (mapEntry != null && mapEntry.Key != String.Empty)
                                {
                                    string newPath = mapEntry.Value;
                                    // An empty mapped value means keep the current path, and the
                                    // disk is still written back through ModifyResourceSettings;
                                    // the write is skipped only when both the mapped value and
                                    // oldPath are empty.
                                    if (newPath == String.Empty)
                                    {
                                        newPath = oldPath;
                                    }
                                    Logging.LogCreate().Debug(String.Format("ModifyVmDisksPath: vm={0} old VHD path={1} new VHD path={2}", vm.VmName, oldPath, newPath));
                                    if (newPath != String.Empty)
                                    {
                                        String[] rsdText = { newPath };
                                        // Replaces HostResource on the in-memory instance only;
                                        // the change reaches Hyper-V through the serialized
                                        // instance given to ModifyResourceSettings below.
                                        related["HostResource"] = rsdText;

                                        // A fresh management service object is fetched for each
                                        // rewritten disk and disposed after its call.
                                        using (ManagementObject vmMgmt = WmiUtilities.GetVirtualMachineManagementService(scope))
                                        using (ManagementBaseObject methodParams = vmMgmt.GetMethodParameters("ModifyResourceSettings"))
                                        {
                                            String[] resourceSettings = { related.GetText(TextFormat.CimDtd20) };
                                            methodParams["ResourceSettings"] = resourceSettings;
                                            using (ManagementBaseObject outParams = 
                                                            vmMgmt.InvokeMethod("ModifyResourceSettings", methodParams, null))
                                            {
                                                // A failed disk makes the method return false;
                                                // a later disk's success does not clear it.
                                                if (!WmiUtilities.ValidateOutput(scope, outParams))
                                                {
                                                    retVal = false;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the disk loop, so disks not yet reached keep their old paths
                // while earlier ones stay modified.
                retVal = false;
                Logging.LogCreate().Error(string.Format("Cannot ModifyVmDisksPath for planned VM {0}. Exception: {1}",
                                            vm.VmName, ex.Message));
            }
            Logging.LogCreate().Debug(String.Format("<=== ModifyVmDisksPath"));
            return retVal;
        }
        /// ====================================================================================
        /// <summary>
        /// Function ModifyVirtualSystemSettingData() is used to update the virtual machine setting data
        /// with the new location for the configuration and snapshot data which is located in the 
        /// temp_plan folder instead of the original location and call the modify method with the
        /// new virtual machine setting data.
        /// <param name="snapshotPath"></param>
        /// <param name="configPath"></param>
        /// <param name="pvm"></param>
        /// <param name="pvmName"></param>
        /// <param name="scope"></param>
        /// <returns>BOOLEAN</returns>
        /// =====================================================================================
        internal static Boolean ModifyVirtualSystemSettingData(ManagementScope scope,
                                                                ManagementObject pvm,
                                                                String pvmName,
                                                                String configPath,
                                                                String snapshotPath)
        {
            Logging.LogCreate().Debug(String.Format("===> ModifyVirtualSystemSettingData"));

            Boolean retVal = true;
            String errorMessage = string.Empty;

            try
            {
                // The VM's settings object is edited in memory, sent back as text, and disposed
                // when the block ends.
                using (ManagementObject VirtualMachineSettings = WmiUtilities.GetVirtualMachineSettings(pvm))
                {
                    // Cuts the path just before the last "Virtual Machines", dropping the
                    // separator ahead of it too. Example: in "C:\x\Virtual Machines" the match is
                    // at index 5, so Substring(0, 4) gives "C:\x". A match at index 0 makes the
                    // length -1, Substring throws, and the method returns false.
                    int location = configPath.LastIndexOf("Virtual Machines");
                    if (location != -1)
                    {
                        configPath = configPath.Substring(0, location - 1);
                        VirtualMachineSettings["ConfigurationDataRoot"] = configPath;
                    }
                    else
                    {
                        // A path without the marker is rejected by throwing, which the catch logs
                        // and turns into false; nothing is sent to WMI in that case.
                        errorMessage = String.Format("Invalid Configuration Path {0}", configPath);
                        throw new Exception(errorMessage);
                    }
                    // Same trimming with "Snapshots"; the resulting root becomes both the snapshot
                    // and the swap file data root. Because the config path is checked first, a bad
                    // config path is the one reported when both are bad.
                    location = snapshotPath.LastIndexOf("Snapshots");
                    if (location != -1)
                    {
                        snapshotPath = snapshotPath.Substring(0, location - 1);
                        VirtualMachineSettings["SnapshotDataRoot"] = snapshotPath;
                        VirtualMachineSettings["SwapFileDataRoot"] = snapshotPath;
                    }
                    else
                    {
                        errorMessage = String.Format("Invalid Snapshot Path {0}", snapshotPath);
                        throw new Exception(errorMessage);
                    }

                    using (ManagementObject virtualMachineManagementService =
                                            WmiUtilities.GetVirtualMachineManagementService(scope))
                    using (ManagementBaseObject inParams =
                                            virtualMachineManagementService.GetMethodParameters("ModifySystemSettings"))
                    {
                        // All three roots are sent in one ModifySystemSettings call, and the
                        // method's result is what ValidateOutput reports for it.
                        inParams["SystemSettings"] = VirtualMachineSettings.GetText(TextFormat.CimDtd20);
                        using (ManagementBaseObject outParams =
                                    virtualMachineManagementService.InvokeMethod("ModifySystemSettings", inParams, null))
                        {
                            retVal = WmiUtilities.ValidateOutput(scope, outParams);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                retVal = false;
                Logging.LogCreate().Error(string.Format("Failed to modify the configuration and snapshot data root for planned VM {0}. Exception: {1}",
                                            pvmName, ex.Message));
            }
            Logging.LogCreate().Debug(String.Format("<=== ModifyVirtualSystemSettingData"));
            return retVal;
        }
        /// ===========================================================================
        /// <summary>
        /// Function ModifyUserSnapshotDiskPaths()
        /// </summary>
        /// <param name="scope"></param>
        /// <param name="pvm"></param>
        /// <param name="pvmName"></param>
        /// <param name="snapshotVhdPathsMap"></param>
        /// <param name="alternateVhdPathMap"></param>
        /// <returns>BOOLEAN</returns>
        /// <remarks>Function to update the VHD paths for the user snapshots for a given 
        /// Planned Virutal Machine.</remarks>
        /// ===========================================================================
        internal static Boolean ModifyUserSnapshotDiskPaths(ManagementScope scope,
                                                            ManagementObject pvm,
                                                            String pvmName,
                                                            List<StringToStringMapEntry> snapshotVhdPathsMap,
                                                            List<StringToStringMapEntry> alternateVhdPathMap)
        {
            // A failed UpdateSnapshotDiskPath or an exception makes this method return false; the
            // other snapshots are still updated.
            Boolean retVal = true;
            Logging.LogCreate().Debug(String.Format("===> ModifyUserSnapshotDiskPaths"));
            try
            {
                // Same association query as RemoveSnapshotsFromPlannedVM, but here only the
                // Realized and Planned snapshot types are processed.
                String queryStr = "ASSOCIATORS OF {" + pvm.Path +
                                  "} WHERE ResultClass = Msvm_VirtualSystemSettingData " +
                                  "AssocClass=Msvm_SnapshotOfVirtualSystem";
                ObjectQuery query = new ObjectQuery(queryStr);
                ManagementObjectSearcher queryResults = new ManagementObjectSearcher(scope, query);
                ManagementObjectCollection snapCollection = queryResults.Get();
                ManagementObject vmSnapshotService = WmiUtilities.GetVirtualMachineSnapshotService(scope);

                foreach (ManagementObject snapshot in snapCollection)
                {
                    String snapshotPath = snapshot["__PATH"].ToString();
                    String snapType = snapshot["VirtualSystemType"].ToString();
                    if (snapType.Equals("Microsoft:Hyper-V:Snapshot:Realized") ||
                        snapType.Equals("Microsoft:Hyper-V:Snapshot:Planned"))
                    {
                        // Copied into a local because UpdateSnapshotDiskPath takes it by ref, and
                        // a foreach iteration variable cannot be passed by ref.
                        ManagementObject snapshotObj = snapshot;
                        if (!UpdateSnapshotDiskPath(scope, ref snapshotObj, pvmName, snapshotVhdPathsMap, alternateVhdPathMap))
                        {
                            retVal = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                retVal = false;
                Logging.LogCreate().Error(string.Format("Failed to modify the user snapshot disk paths for Virtual Machine {0}. Exception: {1}",
                                            pvmName, ex.Message));
            }
            Logging.LogCreate().Debug(String.Format("<=== ModifyUserSnapshotDiskPaths"));
            return retVal;
        }
        /// ===========================================================================
        /// <summary>
        /// Function UpdateSnapshotDiskPath()
        /// </summary>
        /// <param name="snapshotObj"></param>
        /// <param name="pvmName"></param>
        /// <param name="scope"></param>
        /// <param name="snapshotVhdPathsMap"></param>
        /// <param name="alternateVhdPathMap"></param>
        /// <returns>BOOLEAN</returns>
        /// <remarks>Function to update the VHD path for a snapshot.</remarks>
        /// ===========================================================================
        internal static Boolean UpdateSnapshotDiskPath(ManagementScope scope, 
                                                        ref ManagementObject snapshotObj,
                                                        String pvmName,
                                                        List<StringToStringMapEntry> snapshotVhdPathsMap,
                                                        List<StringToStringMapEntry> alternateVhdPathMap)
        {
            Boolean retVal = true;
            Logging.LogCreate().Debug(String.Format("===> UpdateSnapshotDiskPath"));
            ManagementObjectSearcher queryResults = null;
            ManagementObjectCollection collection = null;
            try
            {
                // Lists the storage allocation setting data attached to this snapshot's settings,
                // the same association ModifyVmDisksPath uses for the VM's current settings.
                String queryStr = "ASSOCIATORS OF {" + snapshotObj.Path + 
                                  "} WHERE ResultClass = Msvm_StorageAllocationSettingData " +
                                  " AssocClass=Msvm_VirtualSystemSettingDataComponent";
                ObjectQuery query = new ObjectQuery(queryStr);
                queryResults = new ManagementObjectSearcher(scope, query);
                collection = queryResults.Get();

                foreach (ManagementObject related in collection)
                {
                    // A missing ResourceSubType leaves null, which never equals the disk subtype,
                    // so such entries are skipped without an exception.
                    String resourceSubType = null;
                    if (related["ResourceSubType"] != null)
                    {
                        resourceSubType = related["ResourceSubType"].ToString();
                    }

                    if (resourceSubType == "Microsoft:Hyper-V:Virtual Hard Disk")
                    {
                        string oldPath = ((String[])related["HostResource"])[0];
                        Logging.LogCreate().Debug(String.Format("UpdateSnapshotDiskPath: vm={0} old VHD path={1}", pvmName, oldPath));
                        // Looks first in snapshotVhdPathsMap, case-insensitively; the alternate
                        // map is consulted only when that finds nothing and alternateVhdPathMap is
                        // not null. Example: if both maps hold the key with different values, the
                        // value from snapshotVhdPathsMap is used.
                        StringToStringMapEntry mapEntry =
                            snapshotVhdPathsMap.Find(delegate(StringToStringMapEntry path)
                        {
                            return path.Key.ToLower() == oldPath.ToLower();
                        });

                        if (mapEntry == null && alternateVhdPathMap != null)
                        {
                            Logging.LogCreate().Debug(String.Format("UpdateSnapshotDiskPath: searching for a match in alternateVhdPathMap"));
                            mapEntry = alternateVhdPathMap.Find(delegate(StringToStringMapEntry path)
                                {
                                    return path.Key.ToLower() == oldPath.ToLower(); 
                                });
                        }

                        // With no entry in either map the disk is left untouched and retVal keeps
                        // its value.
                        if (mapEntry != null)
                        {
                            string newPath = mapEntry.Value;
                            // If new path is empty string, use the original path
                            if (newPath == String.Empty)
                            {
                                newPath = oldPath;
                            }

                            String[] rsdText = { newPath };
                            // Sets HostResource on the in-memory instance; the
                            // ModifyResourceSettings call below applies it, one call per matched
                            // disk.
                            related["HostResource"] = rsdText;
                            Logging.LogCreate().Debug(String.Format("UpdateSnapshotDiskPath: vm={0} old VHD path={1} new VHD path={2}", pvmName, oldPath, newPath));
                            using (ManagementObject vmMgmt = WmiUtilities.GetVirtualMachineManagementService(scope))
                            using (ManagementBaseObject methodParams = vmMgmt.GetMethodParameters("ModifyResourceSettings"))
                            {
                                String[] resourceSettings = { related.GetText(TextFormat.CimDtd20) };
                                methodParams["ResourceSettings"] = resourceSettings;
                                using (ManagementBaseObject outParams = vmMgmt.InvokeMethod("ModifyResourceSettings", methodParams, null))
                                {
                                    // retVal is false if any disk failed, or true if every disk
                                    // modified succeeded (or none was modified).
                                    if (!WmiUtilities.ValidateOutput(scope, outParams))
                                    {
                                        retVal = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining disks of this snapshot only; because it is
                // caught here, ModifyUserSnapshotDiskPaths still moves on to its next snapshot.
                retVal = false;
                Logging.LogCreate().Error(string.Format("Failed to update the snapshot disk path for Virtual Machine {0}. Exception: {1}",
                                        pvmName, ex.Message));
            }
            Logging.LogCreate().Debug(String.Format("<=== UpdateSnapshotDiskPath"));
            return retVal;
        }
        /// ===========================================================================
        /// <summary>
        /// Function DeleteReferencePointsOfVM() is to delete the reference point of a Planed Virutal Machine
        /// </summary>
        /// <param name="scope"></param>
        /// <param name="pvm"></param>
        /// <param name="pvmName"></param>
        /// <returns>BOOLEAN</returns>
        /// ===========================================================================
        internal static Boolean DeleteReferencePointsOfVM(ManagementScope scope,
                                                          ManagementObject pvm,                                                        
                                                          String pvmName)
        {
            // A VM with no reference points reports true: nothing failed.
            Boolean retVal = true;
            Logging.LogCreate().Debug(String.Format("===> DeleteReferencePointsOfVM"));           
            try
            {
                // Walks the Msvm_ReferencePointOfVirtualSystem association instances of the VM;
                // each one's Dependent property holds a reference point's object path.
                ManagementObjectCollection referencePointColl = pvm.GetRelationships("Msvm_ReferencePointOfVirtualSystem");
                foreach (ManagementObject referencePointOfVm in referencePointColl)
                {
                    PropertyData referencePoint = referencePointOfVm.Properties["Dependent"];
                    // The reference point object is built from that path text and passed with
                    // scope to HypervAdvanceBackup.RCTDestroyReferencePoint, whose result becomes
                    // retVal.
                    ManagementObject referencePointObj = new ManagementObject(referencePoint.Value.ToString());
                    retVal = HypervAdvanceBackup.RCTDestroyReferencePoint(scope, referencePointObj);                   
                    // The first failure throws, so later reference points are not attempted; the
                    // catch logs the thrown message and returns false, unlike the snapshot and
                    // disk methods, which keep going after a failed WMI call.
                    if (!retVal)
                    {
                        throw new Exception(string.Format("Failed to delete the Reference Point for Virtual Machine {0}",
                        pvmName));
                    }                                                                               
                }
            }
            catch (Exception ex)
            {
                retVal = false;
                Logging.LogCreate().Error(string.Format("Failed to delete the Reference Points for Virtual Machine {0}. Exception: {1}",
                                            pvmName, ex.Message));
            }
            Logging.LogCreate().Debug(String.Format("<=== DeleteReferencePointsOfVM"));
            return retVal;
        }
    }
}
