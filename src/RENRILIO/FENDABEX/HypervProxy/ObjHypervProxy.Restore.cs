/*
 * Prepares Hyper-V virtual machines for a restore and finishes them afterwards, through the public
 * PreRestore and PostRestore methods that take VM lists as XML. PreRestore checks overwrite
 * permission for all VMs, then stops and removes existing target VMs and renames their disk files
 * with a prerestore_ prefix, serializing those renames into outputSvcInterop. PostRestore takes an
 * interop XML of the same type, picks a host per VM from the cluster node list and a Hyper-V role
 * check, restores each VM, cleans up the renamed disks and adds the VM back to the cluster for
 * proxy client types. Both bracket their work with EnterComMethod and ExitComMethod and share one
 * lazily created HypervPSRestore through HypervPSRestoreInterface. Thin wrappers around
 * HypervAdvanceBackup turn exceptions from RCT group, checkpoint, reference point and
 * changed-range calls into logged false or null results.
 */
using System.Runtime.InteropServices;
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using RENRILIO.FENDABEX.WMI.Virtualization;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.XML.Serialization;
using RENRILIO.FENDABEX.WMI.CIMv2;
using RENRILIO.FENDABEX.PowerShell.HypervProxy;
using System.Management.Automation;
using RENRILIO.FENDABEX.WMI;
using System.Collections.ObjectModel;
using System.Management;
using RENRILIO.FENDABEX.WMI.MSCluster;
using System.Security.Principal;


namespace RENRILIO.FENDABEX.HypervProxy
{
    public partial class ObjHypervProxy : IObjHypervProxy
    {
        /// <summary>
        /// Replaces snapshots elements in a VM configuration XML file with an empty list of size 0,
        /// then saves over the same file. Example: &lt;snapshots&gt;&lt;list&gt;&lt;size
        /// type="integer"&gt;2&lt;/size&gt;…&lt;/list&gt;&lt;/snapshots&gt; becomes
        /// &lt;snapshots&gt;&lt;list&gt;&lt;size
        /// type="integer"&gt;0&lt;/size&gt;&lt;/list&gt;&lt;/snapshots&gt;. Any load, parse or save
        /// exception is logged and turns into false, and the file on disk is written only if Save
        /// is reached.
        /// </summary>
        public bool UpdateConfigXMLSnapshot(string ComputerName, string ConfigXmlFile)
        {
            Logging.LogCreate().Debug(string.Format("===> UpdateConfigXMLSnapshot."));
            bool ret = true;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(ConfigXmlFile);
                XmlNodeList list = doc.GetElementsByTagName("snapshots");
                for (int index = 0; index < list.Count; index++)
                {
                    Logging.LogCreate().Info(string.Format("Snapshots element: {0}.", list[index].InnerXml));
                    // A new element is built and swapped in through the parent rather than emptied
                    // in place, so the old element's attributes go away with its children.
                    XmlElement snapshotsXml = doc.CreateElement("snapshots");
                    snapshotsXml.InnerXml = @"<list><size type=""integer"">0</size></list>";
                    list[index].ParentNode.ReplaceChild(snapshotsXml, list[index]);
                }
                doc.Save(ConfigXmlFile);
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Exception in UpdateConfigXMLSnapshot {0}.", e.Message));
                ret = false;
            }
            Logging.LogCreate().Debug(string.Format("<=== UpdateConfigXMLSnapshot."));
            return ret;
        }

        /// <summary>
        /// Chooses the host on which a restored VM will be imported and returns string.Empty when
        /// none fits. The original owner is chosen if its name matches case-insensitively, it is
        /// ONLINE and, outside standalone mode, it has the Hyper-V role. An original owner that
        /// fails the role check leaves the result empty, and no other node is tried. If no online
        /// original owner is matched, standalone mode takes the first node in the refreshed list
        /// without any role check, and cluster modes take the first node in list order that has the
        /// role.
        /// </summary>
        public string GetOwnerNode(HypervVm vm)
        {
            Logging.LogCreate().Debug(string.Format("===> GetOwnerNode."));

            string ownerNode = string.Empty;

            // initial refresh.
            WinClusterSvc.ConfigData.RefreshNodeList();
            // The refresh above must come first, because both the ONLINE test and the fallback
            // scan read node states and order from this list.
            List<MSClusterNode> hvNodes = WinClusterSvc.ConfigData.NodeList;

            foreach (MSClusterNode node in hvNodes)
            {
                // we really don't want to differentiate case since we are on a Windows based system
                if (node.Name.ToUpper().Equals(vm.OwnerNodeName.ToUpper()))
                {
                    // A name match that is not ONLINE also ends the loop, so ownerNode stays empty
                    // and the fallback branch below picks the host instead.
                    if ((int)node.State == (int)MSClusterNode.NodeState.ONLINE)
                    {
                        ownerNode = node.Name;
                        break;
                    }
                    else
                    {
                        Logging.LogCreate().Warn(string.Format("The original owner node [{0}] of VM [{1}] is not online.", node.Name, vm.VmName));
                        break;
                    }
                }
            }

            // Non-empty here means the original owner matched and is online. Only cluster modes go
            // on to the role check. In standalone mode the node is kept as it is, and only the log
            // line runs.
            if (ownerNode != string.Empty)
            {
                if (WinClusterSvc.ConfigData.GarladexVirtualClientType != WinClusterSvc.ConfigData.VirtualClientTypes.StandAlone)
                {
                    if (!CanVmImportToNode(ownerNode, vm))
                    {
                        ownerNode = string.Empty;
                    }
                }
                else
                {
                    Logging.LogCreate().Info(string.Format("The original owner node [{0}] of VM [{1}] is not online.", vm.OwnerNodeName, vm.VmName));
                }

            }
            else
            {
                if (WinClusterSvc.ConfigData.GarladexVirtualClientType == WinClusterSvc.ConfigData.VirtualClientTypes.StandAlone)
                {
                    // The standalone fallback uses whichever node is first in NodeList. Example:
                    // if the VM came from HV02 and the list holds only HV01, the VM is recovered
                    // on HV01.
                    ownerNode = hvNodes[0].Name;
                    Logging.LogCreate().Info(string.Format("The VM [{0}] was originally backed up from node:[{1}].  The VM will be recovered on the standalone Hyper-V client:[{2}]",
                                               vm.VmName, vm.OwnerNodeName, ownerNode)); 
                }
                else
                {
                    // get owner node by listing all the nodes
                    foreach (MSClusterNode node in hvNodes)
                    {
                        // Nodes are tried in NodeList order and the first that passes wins. The
                        // original owner is not excluded from this scan, so it is checked again
                        // here if it was matched but not online.
                        if (CanVmImportToNode(node.Name, vm))
                        {
                            ownerNode = node.Name;
                            Logging.LogCreate().Info(string.Format("The VM [{0}] was originally backed up from node:[{1}].  The VM will be recovered on Hyper-V cluster node:[{2}].",
                                                        vm.VmName, vm.OwnerNodeName, ownerNode));
                            break;
                        }
                    }
                }
                
            }

            // An empty result is only logged here. Callers receive string.Empty and decide for
            // themselves what to do with it.
            if (ownerNode == string.Empty)
            {
                Logging.LogCreate().Error(string.Format("The VM [{0}] was originally backed up from node:[{1}].  The Hyper-V Plug-in cannot locate a suitable host to recover VM.",
                                                        vm.VmName, vm.OwnerNodeName));
            }

            Logging.LogCreate().Debug(string.Format("<=== GetOwnerNode."));
            return ownerNode;
        }

        /// <summary>
        /// Returns true exactly when IsHyperVServer reports the Hyper-V role on nodeName.
        /// GetOwnerNode uses it both for the original owner and for the fallback scan over cluster
        /// nodes.
        /// </summary>
        bool CanVmImportToNode(string nodeName, HypervVm vm)
        {
            Logging.LogCreate().Debug(string.Format("===> CanVmImportToNode."));
            bool ret = false;

            // We should verify that Virtualization feature is enabled.
            if (IsHyperVServer(nodeName))
            {
                Logging.LogCreate().Debug(string.Format("The Hyper-V role was enabled on node [{0}]", nodeName));
                ret = true;
            }
            else
            {
                Logging.LogCreate().Debug(string.Format("The Hyper-V role was not enabled on node [{0}]", nodeName));
            }

            Logging.LogCreate().Debug(string.Format("<=== CanVmImportToNode."));
            return ret;
        }


        bool IsHyperVServer(string nodename)
        {
          Logging.LogCreate().Debug(string.Format("===> IsHyperVServer."));
          // A new provider is created on every call, and the answer is logged together with the
          // node name. Neither the provider nor the result is kept between calls.
          Cimv2DataProvider cimv2Data = new Cimv2DataProvider();
          bool onServer = cimv2Data.IsRoleOrFeaturePresent(nodename, "Hyper-V");
          Logging.LogCreate().Debug(string.Format("<=== IsHyperVServer[{0}]:{1}", nodename, onServer));
          return onServer;
        }

        /// <summary>
        /// Recursively decides whether a folder tree holds no files. A path that does not exist
        /// counts as empty, and so does a tree that has only empty subfolders. Example: A\B\ with
        /// no files returns true. Adding A\B\x.vhdx makes the inner call return false, which stops
        /// the loop and returns false for A. Exceptions from the Directory calls are not caught
        /// here.
        /// </summary>
        bool IsDirectoryEmpty(string path)
        {
            if (Directory.Exists(path))
            {
                int files = Directory.GetFiles(path).Length;
                if (files > 0)
                {
                    return false;
                }
                string[] directories = Directory.GetDirectories(path);
                foreach (string dir in directories)
                {
                    if (!IsDirectoryEmpty(dir))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Wraps HypervAdvanceBackup.RCTCreateVMGroup. The helper's own result is passed on
        /// unchanged, and an exception becomes a logged false.
        /// </summary>
        bool RctCreateVMGroup(ManagementScope scope, string groupName, out string groupId) 
        {
            Logging.LogCreate().Debug(string.Format("===> RctCreateVMGroup."));
            bool ret = false;
            // groupId is set empty first so it has a value if the helper throws before writing it.
            groupId = string.Empty;

            try
            {
                ret = HypervAdvanceBackup.RCTCreateVMGroup(scope, groupName, out groupId);
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Failed to create VM Group '{0}'. Exception is : '{1}'", groupName, e.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== RctCreateVMGroup."));
            return ret;
        }

        /// <summary>
        /// Same pattern as the group creation wrapper. An exception from RCTAddVMGroupMember
        /// becomes a logged false, and the log names both the VM and the group.
        /// </summary>
        bool RctAddVMGroupMember(ManagementScope scope, string groupName, string vmName)
        {
            Logging.LogCreate().Debug(string.Format("===> RctAddVMGroupMember."));
            bool ret = false;

            try
            {
                ret = HypervAdvanceBackup.RCTAddVMGroupMember(scope, groupName, vmName);
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Failed to Add VM '{0}' to group '{1}'. Exception is: '{2}'", vmName, groupName, e.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== RctAddVMGroupMember."));
            return ret;
        }

        /// <summary>
        /// An exception while removing the group becomes a logged false. Otherwise the helper's
        /// result is returned.
        /// </summary>
        bool RctRemoveVMGroup(ManagementScope scope, string groupName)
        {
            Logging.LogCreate().Debug(string.Format("===> RctRemoveVMGroup."));
            bool ret = false;

            try
            {
                ret = HypervAdvanceBackup.RCTRemoveVMGroup(scope, groupName);
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Failed to remove VM Group '{0}'. Exception is '{1}'", groupName, e.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== RctRemoveVMGroup."));
            return ret;
        }

        /// <summary>
        /// VMList is passed by ref straight through to RCTRemoveVMGroupMember, so any change the
        /// helper makes to the set, or any new set it assigns, reaches the caller's variable.
        /// </summary>
        bool RctRemoveVMGroupMember(ManagementScope scope, string groupName, ref HashSet<string> VMList)
        {
            Logging.LogCreate().Debug(string.Format("===> RctRemoveVMGroupMember."));
            bool ret = false;
            try
            {
                ret = HypervAdvanceBackup.RCTRemoveVMGroupMember(scope, groupName, ref VMList);
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Failed to remove VM GroupMember from group '{0}'. Exception is: '{1}'", groupName, e.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== RctRemoveVMGroupMember."));
            return ret;
        }

        /// <summary>
        /// Returns the helper's collection, or null after an exception. The outputs are preset so
        /// the caller still gets values after a throw, unless the helper had already written its
        /// own: failedids null, vmIdSnapId an empty dictionary and groupCollectionId empty.
        /// </summary>
        ManagementObjectCollection RctCreateCheckpointForVMCollection(ManagementScope scope, string groupName, int backupLevel, int consistencyLevel, out HashSet<string> failedids, out Dictionary<string, string> vmIdSnapId, out string groupCollectionId, string logFileName, bool debug)
        {
            Logging.LogCreate().Debug(string.Format("===> RctCreateCheckpointForVMCollection."));
            ManagementObjectCollection ret = null;
            failedids = null;
            vmIdSnapId = new Dictionary<string, string>();
            groupCollectionId = string.Empty;

            try
            {
                ret = HypervAdvanceBackup.RCTCreatesnapshotforvmcollection(scope, groupName, backupLevel, consistencyLevel, out failedids, out vmIdSnapId, out groupCollectionId);
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Failed to create checkpoint for vmcollection '{0}'. Exception", e.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== RctCreateCheckpointForVMCollection."));
            return ret;

        }

        /// <summary>
        /// Before the call, vmIdRctId is an empty dictionary and the result is null. An exception
        /// is logged and leaves the caller with those values, unless the helper had already written
        /// vmIdRctId.
        /// </summary>
        ManagementObjectCollection RctConvertToReferencePointCollection(ManagementScope scope, string groupName, ManagementPath snapshotPath, out Dictionary<string, List<StringToStringMapEntry>> vmIdRctId)
        {
            vmIdRctId = new Dictionary<string, List<StringToStringMapEntry>>();
            ManagementObjectCollection ret = null;

            try
            {
                ret = HypervAdvanceBackup.RCTConvertToReferencePoinforvmcollection(scope, groupName, snapshotPath, out vmIdRctId);
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Failed to convert referencepointcollection for vmcollection '{0}'. Exception", e.Message));
            }
            return ret;
        }

        /// <summary>
        /// When the call fails, the error is logged and both outputs are null, so the caller
        /// cannot take them for changed ranges.
        /// </summary>
        void getvirtualdiskchanges(string ownerName, string vmvhdpath, string rctid, ulong b_bytesoffset, ulong b_byteslength, out ulong[] b_ChangedByteOffsets, out ulong[] b_ChangedByteLengths)
        {
            string errMsg = string.Empty;

            // Builds a scope for the Hyper-V WMI v2 namespace on the owner host. For ownerName
            // HV01 the path is \\HV01\root\virtualization\v2.
            ManagementScope scope = new ManagementScope(@"\\" + ownerName + @"\root\virtualization\v2");

            // One-element arrays make both outputs definitely assigned. A successful call replaces
            // them with the helper's own arrays.
            b_ChangedByteOffsets = new ulong[1];
            b_ChangedByteLengths = new ulong[1];

            try
            {
                HypervAdvanceBackup.GetVirtualDiskChanges(scope, vmvhdpath, rctid, b_bytesoffset, b_byteslength, out b_ChangedByteOffsets, out b_ChangedByteLengths);
            }
            catch (Exception e)
            {
                errMsg = string.Format("Failed to getvirtualdiskchanges for vmcollection '{0}'. Exception", e.Message);
                Logging.LogCreate().Error(errMsg);
                b_ChangedByteOffsets = null;
                b_ChangedByteLengths = null;
            }
        }

        /// <summary>
        /// Failures are only logged and nothing is returned, so callers cannot tell whether the
        /// reference point was destroyed.
        /// </summary>
        void RctDestroyReferencePoint(ManagementScope scope, string GroupName, ManagementPath refPointPath)
        {
            try
            {
               HypervAdvanceBackup.RCTDestroyReferencePointforvmcollection(scope, GroupName, refPointPath);
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Failed to destroyReferencePoints for vmcollection '{0}'. Exception", e.Message));
            }
        }


        /// <summary>
        /// Returns true at once when overWrite is set, without looking the VM up. Otherwise a VM
        /// reported found by GetVMbyGuidOnCluster gives false, and so does any exception during the
        /// lookup, so an uncertain lookup blocks the restore.
        /// </summary>
        bool AllowVmOverWrite(HypervVm vm, bool overWrite)
        {
            Logging.LogCreate().Debug(string.Format("===> AllowVmOverWrite. {0}", vm.VmName));

            if (overWrite) { return true; }
            bool ret = true;

            try
            {
                string ownerNode;
                string currentVmName;
                string vmState;
                bool found = GetVMbyGuidOnCluster(ref vm, out vmState, out ownerNode, out currentVmName);

                if (found)
                {
                    // VM exists. Verified the same config.
                    Logging.LogCreate().Error(string.Format("VM {0} (id = {1}) still exists. Cannot overwrite the VM. ", vm.VmName, vm.VmGuidName));
                    ret = false;
                }
            }
            catch (Exception exception)
            {
                ret = false;
                Logging.LogCreate().Error(string.Format("Exception in AllowVmOverWrite {0}.", exception.Message));
            }

            Logging.LogCreate().Debug(string.Format("<===AllowVmOverWrite. {0}", vm.VmName));
            return ret;
        }


        /// <summary>
        /// Removes an existing restore target VM and moves its disk files aside. In order, it looks
        /// the VM up (the Ex variant on RCT clusters), reads its disk paths, stops it unless it is
        /// Off or Saved, and on RCT clusters collects parent chains. It then removes the VM and, if
        /// renameDisks is set, renames the disk files and records the renames in preReleaseVhds. A
        /// failed stop or removal throws into the outer catch and returns false. vmExists keeps the
        /// lookup result, and PreRestore reads it only when this method succeeds.
        /// </summary>
        bool PurgeVM(HypervVm vm, bool overWrite, out bool vmExists, PreReleaseVhdInfo preReleaseVhds, bool isRCTCluster = false, bool renameDisks = true)
        {
            Logging.LogCreate().Debug(string.Format("===> PurgeVM. {0}", vm.VmName));
            bool succeeded = true;
            vmExists = false;

            try
            {
                HypervPSRestore psRestore = HypervPSRestoreInterface;

                string vmState = string.Empty;
                string ownerNode = string.Empty;
                string currentVmName = string.Empty;
                List<string> vhdList = new List<string>();

                if (isRCTCluster)
                {
                    vmExists = GetVMbyGuidOnClusterEx(ref vm, out vmState, out ownerNode, out currentVmName);
                }
                else
                {
                    vmExists = GetVMbyGuidOnCluster(ref vm, out vmState, out ownerNode, out currentVmName);
                }

                if (vmExists)
                {
                    Collection<PSObject> hardDiskCol;
                    // The result of this call is overwritten later by RemoveVM, and by StopVM if
                    // that runs, so a false here does not by itself fail PurgeVM.
                    succeeded = psRestore.GetVMHardDiskDrive(ownerNode, vm, out hardDiskCol);

                    // hardDiskCol is read even when GetVMHardDiskDrive returned false. If nothing
                    // is found, vhdList stays empty.
                    foreach(PSObject item in hardDiskCol)
                    {
                        string path = item.Properties ["Path"].Value.ToString ();
                        Logging.LogCreate().Info (string.Format ("Get-VMHardDiskDrive: '{0}', path '{1}' found.", vm.VmName, path));
                        if (null == vhdList) {
                            vhdList = new List<string> ();
                        }
                        vhdList.Add(path);
                    }
                    
                    // If VM exists, we need to remove VM and clean up the virtual disks.
                    Logging.LogCreate().Info(string.Format("The restore target VM {0} exists. Remove the VM for the restore operation.", vm.VmName));

                    // Every state other than Off and Saved goes through StopVM first. A Saved VM
                    // goes straight to removal.
                    if (vmState != HypervConstants.Off && vmState != HypervConstants.Saved)
                    {
                        // It must be Stopped
                        Logging.LogCreate().Debug("PreRestoreForVM: calling StopVM." + vm.VmName);
                        succeeded = psRestore.StopVM(ownerNode, vm);

                        if (!succeeded)
                        {
                            string msg = string.Format("Could not stop VM {0}.", vm.VmName);
                            throw new Exception(msg);
                        }
                    }
                   

                    // for each vhd in the vhdlist, retrieve all the parents so we can back them up even if they are not used by the
                    // VMs anymore.
                    Dictionary<string, List<string>> vhdChainMap = new Dictionary<string, List<string>>();
                    // Parent chains are gathered before RemoveVM and only on RCT clusters. On
                    // other paths vhdChainMap stays empty and the attached-disk list is used for
                    // renaming.
                    if (isRCTCluster)
                    {
                        GetParentVHDs(vhdList, ref vhdChainMap, ownerNode);
                    }

                    Logging.LogCreate().Debug("PurgeVM: calling RemoveVM." + vm.VmName);
                    succeeded = psRestore.RemoveVM(ownerNode, vm);

                    if (!succeeded)
                    {
                        string msg = string.Format("Could not remove VM {0}.", vm.VmName);
                        throw new Exception(msg);
                    }

                    // IF we do not need to rename disks, do not do so.
                    if (renameDisks)
                    {
                        // For Redirected Cluster, get all the vhd chain
                        if (isRCTCluster)
                        {
                            // The RCT path replaces the attached-disk list with one entry per
                            // chain: the first file in chain order that still exists. Example: for
                            // the chain [vm_A1.avhdx, vm.vhdx], where vm_A1.avhdx no longer
                            // exists, vm.vhdx goes into the list.
                            vhdList.Clear();
                            foreach (var item in vhdChainMap)
                            {
                                foreach (string vhdEntry in item.Value)
                                {
                                    if (File.Exists(vhdEntry))
                                    {
                                        vhdList.Add(vhdEntry);
                                        break; // we only need to save the top one, as rolling back.
                                    }
                                }
                            }

                        }
                        if (vhdList != null && vhdList.Count > 0)
                        {
                            try
                            {
                                // The mapping list is created only when missing, so entries are
                                // appended to any list the caller already set.
                                if (preReleaseVhds.PrerestoreMapping == null)
                                {
                                    preReleaseVhds.PrerestoreMapping = new List<VhdPrerestoreMapping>();
                                }
                                foreach (string vhdEntry in vhdList)
                                {
                                    // Files that disappeared after the list was built are skipped
                                    // and get no mapping.
                                    if (File.Exists(vhdEntry))
                                    {
                                        string directory = Path.GetDirectoryName(vhdEntry);
                                        string fileName = Path.GetFileName(vhdEntry);
                                        string randFileName = Path.GetRandomFileName();
                                        // The renamed file stays in the same folder, so
                                        // D:\VMs\disk.vhdx becomes
                                        // D:\VMs\prerestore_<random>_disk.vhdx. The random part
                                        // comes from Path.GetRandomFileName, which makes a clash
                                        // with an earlier renamed copy unlikely.
                                        string newFileName = "prerestore_" + randFileName + "_" + fileName;
                                        string newFilePath = directory+ @"\" + newFileName;

                                        // The mapping is added only after File.Move returns, so a
                                        // failed move records nothing for that file. The catch
                                        // below then skips the remaining files, keeps the mappings
                                        // already added and leaves PurgeVM successful.
                                        File.Move(vhdEntry, newFilePath);

                                        Logging.LogCreate().Info(string.Format("Pre-restore VHD file: {0} has been renamed to {1}", fileName, newFileName));

                                        VhdPrerestoreMapping vhdMapping = new VhdPrerestoreMapping();
                                        vhdMapping.OriginalVhdFilePath = vhdEntry;
                                        vhdMapping.RenamedVhdFilePath = newFilePath;
                                        preReleaseVhds.PrerestoreMapping.Add(vhdMapping);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logging.LogCreate().Warn(string.Format("Cannot rename existing VHD: {0}.", e.Message));
                            }
                        }
                    }
                }
                else
                {
                    Logging.LogCreate().Info(string.Format("The restore target VM {0} does not exist. Continue with the restore operation.", vm.VmName));
                }
            }
            catch (Exception exception)
            {
                succeeded = false;
                Logging.LogCreate().Error(string.Format("Exception in PurgeVM {0}.", exception.Message));
            }

            Logging.LogCreate().Debug(string.Format("<=== PurgeVM. isSuccess={0} vmexists={1}", succeeded, vmExists));
            return succeeded;
        }

        /// <summary>
        /// For each disk, follows ParentVHDForChildVHD upward until it returns string.Empty and
        /// stores the chain, starting with the disk itself, under that disk's path. Example:
        /// vm_A1.avhdx has parent vm.vhdx, and vm.vhdx has an empty parent. The first pass adds
        /// vm_A1.avhdx and moves on to vm.vhdx. The second pass adds vm.vhdx and stops, giving
        /// [vm_A1.avhdx, vm.vhdx]. A path that appears twice in vhdList makes Dictionary.Add throw,
        /// and the caller's catch turns that into a failure.
        /// </summary>
        void GetParentVHDs(List<string> vhdList,  ref Dictionary<string, List<string>> vhdChainMap, string vmOwner)
        {
            Logging.LogCreate().Debug(string.Format("===> GetParentVHDs"));

            // PurgeVM calls this only on the isRCTCluster path, after disks were collected.
            foreach (string vhdEntry in vhdList)
            {
                string childVhd = vhdEntry;
                string parentVhd = string.Empty;
                List<string> vhdChain = new List<string>();

                // Loop until null parent is found.
                do
                {
                    // Get the vhd.
                    ParentVHDForChildVHD(vmOwner, childVhd, out parentVhd);

                    // Add to the chain even if parent is string.empty. indicate no more parents.
                    vhdChain.Add(childVhd);

                    // track to the next.
                    childVhd = parentVhd;

                } while (parentVhd != string.Empty);


                vhdChainMap.Add(vhdEntry, vhdChain);
            }

            Logging.LogCreate().Debug(string.Format("<=== GetParentVHDs"));
            return;
        }

        /// <summary>
        /// Asks the shared PowerShell restore helper to remove the VM with this GUID from the
        /// cluster. A false from the helper is logged at Debug level, and an exception is logged as
        /// an error and returns false. PreRestore treats either outcome only as a warning.
        /// </summary>
        bool RemoveFromClusterForVM(string vmGuid)
        {
            Logging.LogCreate().Debug(string.Format("Enter RemoveFromClusterForVM.[{0}]", vmGuid));
            bool ret = true;

            try
            {
                HypervPSRestore psRestore = HypervPSRestoreInterface;
                ret = psRestore.RemoveVMFromCluster(vmGuid);
                if (!ret)
                {
                    Logging.LogCreate().Debug(string.Format("RemoveFromClusterForVM failed to remove VM {0} from cluster.", vmGuid));
               }
            }
            catch (Exception exception)
            {
                ret = false;
                Logging.LogCreate().Error(string.Format("Exception in RemoveFromClusterForVM {0}.", exception.Message));
            }

            Logging.LogCreate().Debug(string.Format("Exit RemoveFromClusterForVM.", vmGuid));
            return ret;
        }

        
        /// <summary>
        /// Same wrapper shape, here moving the VM with this GUID to nodeName. A false from the
        /// helper is logged only at Debug level, while an exception is logged as an error and
        /// returns false.
        /// </summary>
        bool MoveVMtoClusterNode(string nodeName, string vmGuid)
        {
            Logging.LogCreate().Debug(string.Format("Enter MoveVMtoClusterNode.[{0}:{1}]", nodeName, vmGuid));
            bool ret = true;

            try
            {
                HypervPSRestore psRestore = HypervPSRestoreInterface;
                ret = psRestore.MoveVMtoClusterNode(nodeName, vmGuid);
                if (!ret)
                {
                    Logging.LogCreate().Debug(string.Format("MoveVMtoClusterNode failed to move VM {0} to node {1}", vmGuid, nodeName));
                }
            }
            catch (Exception exception)
            {
                ret = false;
                Logging.LogCreate().Error(string.Format("Exception in MoveVMtoClusterNode {0}", exception.Message));
            }

            Logging.LogCreate().Debug(string.Format("Exit MoveVMtoClusterNode", vmGuid));
            return ret;
        }


        #region regasm Registration
        
        /// <summary>
        /// regasm calls this during assembly registration. It parses AppId into a Guid and
        /// registers the local service under ServiceName. A malformed AppId or any registration
        /// failure is logged and rethrown, so the registration itself fails.
        /// </summary>
        [ComRegisterFunction]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static void Register(Type t)
        {
            try
            {
                WinClusterCom.RegasmRegisterLocalService(t, new Guid(AppId), ServiceName);
            }
            catch (Exception exception)
            {
                Logging.LogCreate().Error(string.Format("Exception in Register {0}.", exception.Message));
                throw exception;
            }
        }

        /// <summary>
        /// This is the counterpart that regasm runs when the assembly is unregistered. It uses the
        /// same AppId and also rethrows after logging.
        /// </summary>
        [ComUnregisterFunction]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static void Unregister(Type t)
        {
            try
            {
                WinClusterCom.RegasmUnregisterLocalService(t, new Guid(AppId));
            }
            catch (Exception exception)
            {
                Logging.LogCreate().Error(string.Format("Exception in UnRegister {0}.", exception.Message));
                throw exception;
            }
        }

        #endregion regasm Registration


        #region ObjHypervProxy members

        /// <summary>
        /// Creates the helper on first read and calls HypervPSInterface on it once. Later reads
        /// return the same instance, so PurgeVM, PreRestore and the cluster wrappers all share it.
        /// The setter can put in a different instance, and after a null assignment the next read
        /// builds a new one.
        /// </summary>
        private HypervPSRestore HypervPSRestoreInterface
        {
            get
            {
                if (hypervPSRestoreInterface == null)
                {
                    hypervPSRestoreInterface = new HypervPSRestore();
                    hypervPSRestoreInterface.HypervPSInterface();
                }
                return hypervPSRestoreInterface;
            }

            set
            {
                hypervPSRestoreInterface = value;
            }
        }

        public string GetObjInfo()
        {
            return "Object Info: " + base.ToString();
        }


        /// <summary>
        /// Runs in phases: deserialize the VMs, check overwrite permission for all of them, purge
        /// each one, then warn about VMs with the same name on any node. The overwrite check covers
        /// every VM before any purge starts, so one blocked VM ends the call before any VM is
        /// removed. statusMessage is always serialized. On failure it carries status code 32768 and
        /// the exception message.
        /// </summary>
        public bool PreRestore(bool overWrite, string xmlVMs, string logFileName, out string outputSvcInterop, out string statusMessage, bool debug)
        {
            bool ret = false;
            outputSvcInterop = "";
            statusMessage="";
            StatusInfo statusInfo = new StatusInfo();
            // If entry fails, the method returns false with empty outputs and without calling
            // ExitComMethod.
            if (!EnterComMethod(logFileName, "PreRestore", debug))
            {
                return false;
            }


            var vmFailed = new List<HypervVm>();
            HypervSvcInterop svcInterop = new HypervSvcInterop();

            try
            {
                Logging.LogCreate().Debug(string.Format("deserialize the VM."));
                List<HypervVm> vms = XMLSerialization.DeserializeHyperVVms(xmlVMs);

                // Check whether VMs exist and can be overwritten.
                foreach (HypervVm vm in vms)
                {
                    // ret is overwritten for each VM. The vmFailed list, not ret, decides whether
                    // to stop after this loop.
                    ret = AllowVmOverWrite(vm, overWrite);
                    if (!ret)
                    {
                        Logging.LogCreate().Error(string.Format("Targeted restore VM still exists. Cannot overwrite the VM:{0}.", vm.VmName));
                        vmFailed.Add(vm);
                    }
                }

                if (vmFailed.Count > 0)
                {
                    string msg = String.Format("Cannot write virtual machines because the 'Allow virtual machine overwrite' option (--allowoverwrite flag) has not been set.");
                    throw new Exception(msg);
                }

                // Purge failures are collected and the loop goes on, so later VMs are still purged
                // after an earlier one fails.
                foreach (HypervVm vm in vms)
                {
                    PreReleaseVhdInfo vhdInfo = new PreReleaseVhdInfo();
                    vhdInfo.VmName = vm.VmName;
                    vhdInfo.VmGuid = vm.VmGuidName;

                    bool vmExists=false;

                    ret = PurgeVM(vm, overWrite, out vmExists, vhdInfo);

                    if (!ret)
                    {
                        Logging.LogCreate().Error(string.Format("PreRestore failed for VM {0}.", vm.VmName));
                        vmFailed.Add(vm);
                    }
                    else
                    {
                        // Only VMs that already existed add a record. vhdInfo carries the VM name
                        // and GUID, and PostRestore passes vm.VmGuidName with the interop data to
                        // CleanupPreRestoreVhdsForVM.
                        if (vmExists)
                        {
                            if (null == svcInterop.RenamedVhdList)
                            {
                                svcInterop.RenamedVhdList = new List<PreReleaseVhdInfo>();
                            }
                            svcInterop.RenamedVhdList.Add (vhdInfo);

                            // Only for Cluster VM
                            if (WinClusterSvc.ConfigData.GarladexVirtualClientType == WinClusterSvc.ConfigData.VirtualClientTypes.ProxyVirtual ||
                                WinClusterSvc.ConfigData.GarladexVirtualClientType == WinClusterSvc.ConfigData.VirtualClientTypes.ProxyPhysical)
                            {
                                // Try to remove from cluster resource if it was in the cluster.
                                bool rc2 = RemoveFromClusterForVM(vm.VmGuidName);

                                if (!rc2)
                                {
                                    Logging.LogCreate().Warn(string.Format("Cannot remove VM:{0} from cluster resources.", vm.VmName));
                                }
                            }
                        }
                    }
                }

                if (null != svcInterop)
                {
                    // The output is serialized before the failure check below, so outputSvcInterop
                    // still carries the rename records when the method then throws and returns
                    // false.
                    outputSvcInterop = XMLSerialization.SerializeHypervInterop(svcInterop);
                }
                       
                if (vmFailed.Count > 0)
                {
                    string msg = String.Format("Cannot remove virtual machines for restore process.");
                    throw new Exception(msg);
                }


                // Retrieve a list of nodes in the cluster
                List<MSClusterNode> hvNodes = WinClusterSvc.ConfigData.NodeList;

                // get a wmi connection
                HypervPSRestore psRestore = HypervPSRestoreInterface;

                // Just log a warning at this time if the VM name is a duplicate. A process will handle the duplicate.
                foreach (HypervVm vm in vms)
                {
                    // Any other name is looked up with GetVM on every node in NodeList. A match
                    // only produces a warning and never changes ret.
                    if (vm.VmName.Contains("*"))
                    {
                        Logging.LogCreate().Warn(string.Format("The VM name {0} contains '*'.  Will not check for duplicate named VM(s), which may affect current restore.", vm.VmName));
                    }
                    else
                    {
                        foreach (MSClusterNode node in hvNodes)
                        {
                            string vmId = "";
                            bool vmExist = psRestore.GetVM(node.Name, vm.VmName, out vmId);
                            if (vmExist)
                            {
                                Logging.LogCreate().Warn(string.Format("Detected VM with the duplicate name {0} and different ID in host {1}.  This may conflict with VM(s) in the current restore.", vm.VmName, node.Name));
                            }
                        }

                    }
                }
            }
            catch (Exception exception)
            {
                ret = false;
                Logging.LogCreate().Error(string.Format("Exception in PreRestore {0}.", exception.Message));
                statusInfo.StatusCode = 32768;
                statusInfo.StatusMessage = exception.Message;
            }
            
            // With an empty VM list no loop assigns ret, so it stays false even though no
            // exception occurred and the status is left as constructed.
            statusMessage = SerializeStatusInfo(statusInfo);
            ExitComMethod("PreRestore");
            return ret;
        }

        

        /// <summary>
        /// For each VM it picks a host, restores the VM, cleans up that VM's renamed disks
        /// according to the outcome, and for proxy client types adds the VM to the cluster. The
        /// return value is true unless an exception escapes. Failures of individual VMs are
        /// reported only through outputXmlVMs, which stays empty when all succeed. If
        /// EnterComMethod fails, the method returns false before any work is done.
        /// </summary>
        public bool PostRestore(string xmlVMs, string xmlSvcInterop, string logFileName, out string outputXmlVMs, bool debug)
        {
            outputXmlVMs = "";
            bool ret = true;
            var vmFailed = new List<HypervVm>();

            if (!EnterComMethod(logFileName, "PostRestore", debug))
            {
                return false;
            }

            try
            {
                List<HypervVm> vms = XMLSerialization.DeserializeHyperVVms(xmlVMs);
                HypervSvcInterop svcInterop = XMLSerialization.DeserializeHyperVInteropInfo(xmlSvcInterop);

                foreach (HypervVm vm in vms)
                {
                    // GetOwnerNode may return string.Empty, and that value is passed to
                    // PostRestoreForVM unchanged.
                    string vmOnToNode = GetOwnerNode(vm);

                    bool isSuccess = PostRestoreForVM(vmOnToNode, vm);
                    if (!isSuccess)
                    {
                        // Cleanup runs on both branches: false after a failed restore, true after
                        // a successful one.
                        CleanupPreRestoreVhdsForVM(svcInterop, vm.VmGuidName, false);
                        Logging.LogCreate().Error(string.Format("PostRestore failed for VM {0}.", vm.VmName));
                        vmFailed.Add(vm);
                    }
                    else
                    {
                        CleanupPreRestoreVhdsForVM(svcInterop, vm.VmGuidName, true);

                        // If it is for a VM in a cluster, add it to the cluster.  Otherwise, just leave it on the node.
                        if (WinClusterSvc.ConfigData.GarladexVirtualClientType == WinClusterSvc.ConfigData.VirtualClientTypes.ProxyVirtual || WinClusterSvc.ConfigData.GarladexVirtualClientType == WinClusterSvc.ConfigData.VirtualClientTypes.ProxyPhysical)
                        {
                            // A VM that fails here is already restored and its disks already
                            // cleaned up with true. It is still listed in the failure output.
                            bool res = AddToClusterForVM(vm);
                            if (!res)
                            {
                                Logging.LogCreate().Error(string.Format("AddToCluster failed for VM {0}.", vm.VmName));
                                vmFailed.Add(vm);
                            }
                        }
                    }
                    
                }

                // If there were some VM that were failed to restore, we need to produce the outoput.
                if (vmFailed.Count > 0)
                {
                    outputXmlVMs = XMLSerialization.SerializeHypervVMList(vmFailed);
                }

            }
            catch (Exception exception)
            {
                ret = false;
                Logging.LogCreate().Error(string.Format("Exception in PostRestore {0}.", exception.Message));
            }

            ExitComMethod("PostRestore");
            return ret;
        }


        #endregion ObjHypervProxy members
    }
}
