/*
 * Runs a Hyper-V RCT backup in stages over a list of VMs that comes in as XML and goes back out as
 * XML. RCTAdvanceCreateCheckpoint builds VM groups for each owner node and creates one collection
 * checkpoint per group, with a single retry after failed members are removed when partial backups
 * are allowed. It then recalculates VHD info and RCT IDs per owner node and, for incremental
 * backups, queries RCT extents. RCTAdvanceCreateRefPoint turns each group's checkpoint collection
 * into a reference point collection and stores the RCT IDs for each disk. RCTAdvanceBackupCleanup
 * removes reference points, then snapshots, then VM groups. Each VM's outcome is carried in
 * ChkPointStatus, and each method picks which properties are written to the XML through
 * SerialisedAttributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.WMI.Virtualization;
using RENRILIO.FENDABEX.XML.Serialization;
using File = System.IO.File;
using System.IO;

namespace RENRILIO.FENDABEX.HypervProxy
{
    public partial class ObjHypervProxy : IObjHypervProxy
    {
        /// <summary>
        /// Returns false if EnterComMethod fails. It also returns false when the whole run fails: a
        /// count mismatch, no VM groups, or an exception in the outer try. Without
        /// savePartialBackup, it also returns false when any owner or group fails. With
        /// savePartialBackup, a failure only marks the affected VMs as Failed_chkpoint, and the
        /// method can still return true.
        /// </summary>
        public bool RCTAdvanceCreateCheckpoint(string hostName, string inputxmlVMs, string logFileName,
                                               int guestBackupLevel, int consistentyLevel, int backup_batch_size,
                                               out string resultOutVmXml, bool debug,
                                               bool savePartialBackup, string backupLevel, string callerVarDir,
                                               bool bPromoteToFullOnExtentsError, bool bDbgRCTExtents)
        {
            bool ret = true;
            // The input XML is copied to the output first. A caller that gets false from the
            // EnterComMethod check therefore receives its own XML back. The list below is
            // deserialized from this copy.
            resultOutVmXml = inputxmlVMs;

            // This early return skips ExitComMethod. It is the only path that leaves without
            // re-serializing the list.
            if (!EnterComMethod(logFileName, "RCTAdvanceCreateCheckpoint", debug))
            {
                return false;
            }

            // Get the list of virtual machine groups. We will work on the parallel
            // lists that correspond to each vm group node owner
            List<string> vmGroupOwnersList = new List<string>();

            // Convert the collection in to list
            var vmList = XMLSerialization.DeserializeHyperVVms(resultOutVmXml);

            // Get the unique group owner list
            GetUniqueTargetOwnerList(vmList, out vmGroupOwnersList);

            // Parallel workers add their per-owner results here. List is not thread-safe, so every
            // AddRange is done under a lock on this list.
            var vmListNew = new List<HypervVm>();

            try
            {
                #region Create Checkpoints
                
                // For each owner, create a cluster of virtual machines
                Parallel.ForEach(vmGroupOwnersList, WinClusterSvc.ConfigData.ParallelOps, (groupOwner) =>
                {
                    // Every owner's call to CreateTargetGroups gets this same fixed label.
                    string operation = "GarladexBackup";

                        // Iterate over owner list and create target groups
                    var targetGrpList = vmList.FindAll(vm => vm.OwnerNodeName == groupOwner);

                    // targetGrpList is passed by ref, so CreateTargetGroups may replace it.
                    // Whatever list it holds afterwards, on success or failure, is what gets added
                    // at the lock below.
                    try
                    {
                        // If returns false then the backup and cleanup would be handled by the calling function
                        if (!CreateTargetGroups(consistentyLevel, groupOwner, operation, logFileName, debug,
                                                backup_batch_size, ref targetGrpList, savePartialBackup))
                        {
                            // A false return is turned into an exception. The local catch then
                            // handles it exactly like a thrown error and fails all of this owner's
                            // VMs.
                            throw new Exception(string.Format("Failed in create target groups on node '{0}'", groupOwner.ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.LogCreate().Info(string.Format("Exception in vmgroup creation on node '{0}' : {1}", groupOwner.ToString(), ex.Message));

                        foreach (HypervVm vm in targetGrpList)
                        {
                            vm.ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                        }
                        // With partial backup, only this owner's VMs fail. Otherwise ret goes
                        // false, the remaining owners still finish, and the check after the group
                        // loop fails every VM.
                        if (!savePartialBackup)
                        {
                            ret = false;
                        }
                    }

                    // Every owner adds its list here, failed or not, so that the count check below
                    // can compare totals.
                    lock (vmListNew)
                    {
                        vmListNew.AddRange(targetGrpList);
                    }
                });

                // Catches VMs that were lost or added during group creation. For example, 6 VMs
                // deserialized but only 5 collected means every VM is failed, and control jumps
                // straight to the recalculation and serialization stage.
                if (vmListNew.Count != vmList.Count)
                {
                    Logging.LogCreate().Error(string.Format("Mismatch in target count after group creation"));
                    foreach (var vm in vmList)
                    {
                        vm.ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                    }
                    ret = false;
                    goto CheckpointDone;
                }

                // vmList is swapped for the collected objects, which may be new instances from
                // CreateTargetGroups. Later lookups by group name then see the updated VmGroupName
                // values.
                vmList.Clear();
                vmList = new List<HypervVm>(vmListNew);
                vmListNew.Clear();

                // Get the vm group list
                var vmGroupList = new List<string>();
                // Fills the group names from the rebuilt vmList. vmListNew is replaced just after
                // so the checkpoint pass gathers into an empty list.
                GetVmGroupList(vmList, out vmGroupList);
                vmListNew = new List<HypervVm>();

                // Set causality tracker and create checkpoint for set of virtual machines
                // in the collection.

                if (vmGroupList.Count <= 0)
                {
                    // With no group at all there is nothing to checkpoint. Every VM fails whatever
                    // savePartialBackup says.
                    Logging.LogCreate().Error(string.Format("No valid virtual machine group found. Setting checkpoint status as failed for all targets"));
                    foreach (var vm in vmList)
                    {
                        vm.ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                    }
                    ret = false;
                    goto CheckpointDone;
                }

                // Second parallel pass, one worker per VM group. These locals are per worker, so
                // the retry below can reset them without touching other groups.
                Parallel.ForEach(vmGroupList, WinClusterSvc.ConfigData.ParallelOps, groupName =>
                {
                    string grpOwnerNode = string.Empty;
                    string snapshotId = string.Empty;
                    ManagementObjectCollection vmCollectionSnapshots = null;
                    ManagementPath snapshotPath = null;
                    HashSet<string> failedVms = null;
                    Dictionary<string, string> vmSnapshotIdMap = null;

                    // tmpList holds the same VM objects as vmList. Status and path changes made
                    // through it therefore show up in vmList and in the final XML.
                    var tmpList = vmList.FindAll(vm => vm.VmGroupName == groupName);

                    try
                    {
                        // Get the owner node
                        foreach (var t in tmpList)
                        {
                            // The WMI scope node is taken from the first member that is not
                            // already failed and has an owner name.
                            if (t.ChkPointStatus != HypervVmCheckpointStatus.Failed_chkpoint && t.OwnerNodeName.Length > 0)
                            {
                                grpOwnerNode = t.OwnerNodeName;
                                break;
                            }
                        }

                        // If every member is already failed or has no owner name, the group fails
                        // through the catch below.
                        if (grpOwnerNode == string.Empty)
                        {
                            throw new Exception(string.Format("No valid targets found for group '{0}'", groupName.ToString()));
                        }

                        ManagementScope vhdScope = GetManagementScopeObject(grpOwnerNode);
                        if (vhdScope == null)
                        {
                            throw new Exception(string.Format("Failed to connect with the WMI namespace."));
                        }


                        // Check if the vmgroup has failed vms. If the vmgroup has a failed vm, the checkpoint creation is expected to fail.

                        bool failedTarget = false;
                        foreach (var tmpVM in tmpList)
                        {
                            if (tmpVM.ChkPointStatus == HypervVmCheckpointStatus.Failed_chkpoint)
                            {
                                failedTarget = true;
                                break;
                            }
                        }
                        if (failedTarget)
                        {
                            // Throwing here sends control to the catch, which fails every member
                            // of the group, including the members that were still healthy.
                            throw new Exception(string.Format("Skipping group {0} from snapshot creation as it contains failed VMs.", groupName.ToString()));
                        }

                        // Create checkpoint
                        Logging.LogCreate().Info(string.Format("Creating checkpoint on vmgroup '{0}' on node '{1}'", groupName.ToString(), grpOwnerNode.ToString ()));

                        // Returns the collection snapshot objects. Through its out parameters it
                        // also returns the GUIDs of VMs that failed, a map from VM GUID to that
                        // VM's snapshot ID, and the collection's snapshot ID.
                        vmCollectionSnapshots = RctCreateCheckpointForVMCollection(vhdScope, groupName,
                                                        guestBackupLevel, consistentyLevel, out failedVms,
                                                        out vmSnapshotIdMap, out snapshotId, logFileName, debug);

                        // Retry checkpoint creation for failed targets
                        if (vmCollectionSnapshots == null || failedVms != null)
                        {
                            // A null collection with no failed-VM set means the whole group failed
                            // and no subset can be retried.
                            if (failedVms == null)
                            {
                                throw new Exception(string.Format("Failed to create checkpoint for groupname {0}.", groupName.ToString()));
                            }
                            // CreateCheckpoint failed for a few targets. Set the status for those targets to fail and remove those targets from the cluster.
                            var failedTargets = new HashSet<string>();
                            Logging.LogCreate().Error(string.Format("Failed to create checkpoint for some vms in vmcollection for groupname {0}.", groupName.ToString()));
                            // GUIDs that match no member of this group are ignored. failedTargets
                            // keeps each matched GUID once, so its count never exceeds the number
                            // of members.
                            foreach (var guid in failedVms)
                            {
                                var failedTargetIndex = tmpList.FindIndex(vm => vm.VmGuidName == guid);
                                if (failedTargetIndex > -1)
                                {
                                    Logging.LogCreate().Info(
                                        string.Format("Creation of checkpoint failed for vm '{0}'. Setting its checkpoint status as failed.",
                                        tmpList[failedTargetIndex].VmName.ToString()));
                                    tmpList[failedTargetIndex].ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;

                                    // Add the failed targets to a collection so that we can remove the failed target from vm cluster
                                    if (!failedTargets.Contains(guid))
                                    {
                                        failedTargets.Add(guid);
                                    }
                                }
                            }

                            // A retry needs partial backup and at least one member left. For
                            // example, with 3 members and 1 failed, the group is retried with 2.
                            // If all 3 failed, 3 < 3 is false and the group goes to the last else
                            // branch.
                            if (savePartialBackup && failedTargets.Count < tmpList.Count)
                            {
                                // Reset the failed values and retry checkpoint creation
                                failedVms = null;
                                vmSnapshotIdMap = null;
                                snapshotId = string.Empty;
                                vmCollectionSnapshots = null;

                                // Remove the failed targets from the vm group
                                try
                                {
                                    Logging.LogCreate().Debug(string.Format("Removing {0} failed targets from vm group {1}.", failedTargets.Count, groupName));
                                    // Removes the failed VMs from the Hyper-V group itself, so the
                                    // retried checkpoint covers only the remaining members.
                                    if (!RctRemoveVMGroupMember(vhdScope, groupName, ref failedTargets))
                                    {
                                        throw new Exception(string.Format("Failed to remove failed targets from vm group {0}.", groupName));
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    Logging.LogCreate().Error(string.Format("Exception in RemoveVMGroupMember {0}.", ex.Message));
                                    // A false return or an exception from the removal both end up
                                    // as one exception. The outer catch then fails the whole
                                    // group.
                                    throw new Exception(string.Format("Failed to retry vm checkpoint creation for vmgroup {0}.", groupName));
                                }

                                Logging.LogCreate().Debug(string.Format("Retrying checkpoint creation for vmgroup {0}.", groupName));

                                vmCollectionSnapshots = RctCreateCheckpointForVMCollection(vhdScope, groupName,
                                                        guestBackupLevel, consistentyLevel, out failedVms,
                                                        out vmSnapshotIdMap, out snapshotId, logFileName, debug);
                                // A retry that still returns failedVms with a non-null collection
                                // is not retried again; the targets that failed in it are marked
                                // failed here, as are those from the loop above.
                                if (vmCollectionSnapshots == null)
                                {
                                    // If the retry gets no collection, the group fails as a whole,
                                    // including the members that survived the first attempt.
                                    throw new Exception(string.Format("Retry failed to create checkpoint for vmcollection for groupname {0}.", groupName));
                                }
                                foreach (HypervVm t in tmpList)
                                {
                                    if (failedVms != null && failedVms.Contains(t.VmGuidName))
                                    {
                                        t.ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                                    }
                                }
                            }
                            else if (!savePartialBackup)
                            {
                                // Without partial backup, any failed member fails the whole group,
                                // and the catch sets ret to false.
                                throw new Exception(string.Format("Checkpoint creation failed. Exiting the process."));
                            }
                            else
                            {
                                Logging.LogCreate().Info(string.Format("Checkpoint creation cannot be retried for vm group {0}.", groupName.ToString()));
                                // Reached only when the failed set is as large as the group. Its
                                // members are already marked failed, so both the success block and
                                // the catch are skipped, and only the add at SetCheckpointDone
                                // runs.
                                goto SetCheckpointDone;
                            }
                        }

                        // If checkpoint creation succeeds, set the checkpoint creation status as passed.

                        foreach (ManagementObject vmCollectionSnapshot in vmCollectionSnapshots)
                        {
                            // If several objects come back, the path of the last one is kept as
                            // the group's collection path.
                            Logging.LogCreate().Info(string.Format("Checkpoint creation successful on vmgroup '{0}'", groupName.ToString()));
                            snapshotPath = vmCollectionSnapshot.Path;
                        }

                        // Each member that did not fail gets the shared collection path, the group
                        // snapshot ID as VmGroupId, and its own snapshot ID. A member missing from
                        // the map is failed on its own without affecting the others.
                        foreach (HypervVm t in tmpList)
                        {
                            if (t.ChkPointStatus != HypervVmCheckpointStatus.Failed_chkpoint)
                            {
                                Logging.LogCreate().Debug(
                                    string.Format("Checkpoint creation passed for vm {0}.", t.VmName));
                                t.SnapshotCollectionPath = snapshotPath.ToString();
                                t.VmGroupId = snapshotId;

                                var vmSnapshotId = string.Empty;
                                if (!vmSnapshotIdMap.TryGetValue(t.VmGuidName, out vmSnapshotId))
                                {
                                    Logging.LogCreate().Error(string.Format("Virtual Machine Snapshot ID not found for VM {0}, Owner {1}.", t.VmName, t.OwnerNodeName));
                                    t.ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                                }
                                else
                                {
                                    t.RecoverySnapshotId = vmSnapshotId;
                                }
                            }
                        }
                    }


                    catch (Exception ex)
                    {
                        // Fails every member of the group, including any that passed before the
                        // exception. ret goes false only when partial backup is off.
                        Logging.LogCreate().Info(string.Format("Exception in Checkpoint creation on vmgroup '{0}' : {1}", groupName.ToString(), ex.Message));

                        foreach (HypervVm t in tmpList)
                        {
                            t.ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                        }
                        if (!savePartialBackup)
                        {
                            ret = false;
                        }
                    }

                // Reached by normal flow, from the catch, and by the goto. Every path adds the
                // group's members exactly once.
                SetCheckpointDone:
                    lock (vmListNew)
                    {
                        vmListNew.AddRange(tmpList);
                    }
                });

                // Same count check as after group creation. For example, a VM whose VmGroupName is
                // not among the collected group names would never be added, and every VM would be
                // failed.
                if (vmListNew.Count != vmList.Count)
                {
                    Logging.LogCreate().Error(string.Format("Mismatch in target count after checkpoint creation"));
                    foreach (var vm in vmList)
                    {
                        vm.ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                    }
                    ret = false;
                    goto CheckpointDone;
                }

                vmList.Clear();
                vmList = new List<HypervVm>(vmListNew);
                vmListNew.Clear();


                // ret is false here only when partial backup is off and some owner or group
                // failed. The whole checkpoint set is then failed, so a non-partial backup is
                // all-or-nothing.
                if (!ret)
                {
                    foreach (var vm in vmList)
                    {
                        vm.ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                    }
                    goto CheckpointDone;
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception that escapes the stages fails every VM in the current vmList.
                Logging.LogCreate().Error(string.Format("Exception in checkpoint creation. {0}.", ex.Message));
                foreach (var vm in vmList)
                {
                    vm.ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                }
                ret = false;
            }

        // Every path, success or failure, lands here. The caller therefore always gets
        // recalculated VHD info and a status for each VM in the XML.
        CheckpointDone:

            var ownerVmlist = GroupByOwnerNode(vmList);

            // Clear the vmList to get the new vhd chain ID, before each call to recalculate
            vmList.Clear();

            // Local virtualization namespace. It is passed to RecalculateVhdInfoAndRctId together
            // with each owner node's remote path.
            var scopePathForVhdInfo = @"root\virtualization\v2";
            ManagementScope scopeForVhdInfo = new ManagementScope(scopePathForVhdInfo);
            if (scopeForVhdInfo == null)
            {
                Logging.LogCreate().Error(string.Format("Failed to connect to local namespace '{0}'. Exiting the process", scopeForVhdInfo.ToString ()));
                foreach (string groupOwner in ownerVmlist.Keys)
                {
                    var vmOwnerList = ownerVmlist[groupOwner];
                    foreach (HypervVm vm in vmOwnerList)
                    {
                        vm.ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                    }
                    vmList.AddRange(vmOwnerList);
                }
            }
            else
            {
                // One worker per owner node. Each worker creates its own HypervDataProvider, so a
                // connection scope is never shared between nodes.
                Parallel.ForEach(ownerVmlist.Keys, WinClusterSvc.ConfigData.ParallelOps, groupOwner =>
                {
                Logging.LogCreate()
                       .Debug(string.Format("Getting recalculated vhd info for the targets"));
                var dataProvider = new HypervDataProvider();
                var tmpVmList = ownerVmlist[groupOwner];
                // For example, owner NODE1 gives \\NODE1\root\virtualization\v2.
                var scopePath = "\\\\" + groupOwner + @"\root\virtualization\v2";

                dataProvider.scope = dataProvider.GetWmiConnection(scopePath);
                if (null == dataProvider.scope)
                {
                    Logging.LogCreate().Error(string.Format("Failed to connect namespace."));
                }

                // The returned list replaces tmpVmList and is what goes back into vmList. Failed
                // VMs are passed along with passed ones.
                tmpVmList = dataProvider.RecalculateVhdInfoAndRctId(tmpVmList, scopePath, scopeForVhdInfo);

                // Only the exact lowercase string "incremental" turns on the extents query and the
                // ExtentsStatus attribute below.
                if (backupLevel == "incremental")
                {
                    // When callerVarDir exists, each disk map's RCTExtentsFile is set to that
                    // directory before the extents are queried. Otherwise the value already in
                    // each map is kept.
                    if (Directory.Exists(callerVarDir))
                    {
                        foreach (var vm in tmpVmList)
                        {
                            foreach (var vMap in vm.VmVhdMapList)
                            {
                                vMap.RCTExtentsFile = callerVarDir;
                            }
                        }
                    }

                    Logging.LogCreate().Info(string.Format("Incremental backup is selected. Querying the RCT extents for target virtual machines"));
                    // Updates the list in place through ref. bPromoteToFullOnExtentsError is
                    // passed through unchanged.
                    dataProvider.GetRCTExtents(ref tmpVmList, scopePath, bPromoteToFullOnExtentsError);
                }
                
                // vmList was emptied before the parallel loop and is rebuilt here by all the owner
                // workers at once, so the adds must be locked.
                lock (vmList)
                    {
                        vmList.AddRange(tmpVmList);
                    }
                });
            }

            Logging.LogCreate().Info(string.Format("Count of vmList {0}", vmList.Count));

            // SerialisedAttributes picks the properties that SerializeHypervVMList writes, so it
            // must be set on each VM before serializing. ExtentsStatus is written only for
            // incremental backups.
            foreach (HypervVm vm in vmList)
            {
                vm.SerialisedAttributes = new List<string>();
                vm.SerialisedAttributes.Add("VmGuidName");
                vm.SerialisedAttributes.Add("VmName");
                vm.SerialisedAttributes.Add("VmGroupName");
                vm.SerialisedAttributes.Add("VmGroupId");
                vm.SerialisedAttributes.Add("SnapshotCollectionPath");
                vm.SerialisedAttributes.Add("ChkPointStatus");
                vm.SerialisedAttributes.Add("RecoverySnapshotId");
                vm.SerialisedAttributes.Add("VmVhdMapList");
                vm.SerialisedAttributes.Add("RctIdsMap");
                if (backupLevel == "incremental")
                {
                    vm.SerialisedAttributes.Add("ExtentsStatus");
                }
            }

            // Overwrites the output that was seeded from the input with the updated list.
            resultOutVmXml = XMLSerialization.SerializeHypervVMList(vmList);

            if (bDbgRCTExtents)
                Logging.LogCreate().Debug(string.Format("xml:{0}", resultOutVmXml));

            // Called on every path past the EnterComMethod check, including failures.
            ExitComMethod("RCTAdvanceCreateCheckpoint");
            return ret;
        }

        /// <summary>
        /// Expects each VM to carry VmGroupName, SnapshotCollectionPath, OwnerNodeName and
        /// ChkPointStatus. Returns false on an outer exception or a count mismatch, or when any
        /// group fails without savePartialBackup.
        /// </summary>
        public bool RCTAdvanceCreateRefPoint(string inputxmlVMs, string logFileName, out string resultOutVmXml, bool debug, bool savePartialBackup)
        {
            bool ret = true;
            // Callers that get false from the EnterComMethod check receive an empty string rather
            // than their input.
            resultOutVmXml = string.Empty;

            if (!EnterComMethod(logFileName, "RCTAdvanceCreateRefPoint", debug))
            {
                return false;
            }

            // Convert the collection in to list
            var vmList = XMLSerialization.DeserializeHyperVVms(inputxmlVMs);
            var vmListNew = new List<HypervVm>();

            // Get the vm group list
            var vmGroupList = new List<string>();
            // One parallel worker per group name found in the input list.
            GetVmGroupList(vmList, out vmGroupList);

            try
            {
                Parallel.ForEach(vmGroupList, WinClusterSvc.ConfigData.ParallelOps, (groupName) =>
                {
                    ManagementPath snapshotPath = null;
                    ManagementPath refPath = null;
                    ManagementObjectCollection refConObject = null;
                    // Replaced by the out map from the conversion call. The map is keyed by VM
                    // GUID and holds each VM's list of disk-to-RCT-ID entries.
                    var RctIdMapList = new Dictionary<string, List<StringToStringMapEntry>>();
                    string grpOwner = string.Empty;
                    var tmpList = vmList.FindAll(vm => vm.VmGroupName == groupName);

                    // An empty group skips the work and adds nothing to vmListNew.
                    if (tmpList.Count <= 0)
                    {
                        Logging.LogCreate().Error(string.Format("No targets found for group {0}", groupName.ToString()));
                        goto SetRefPointStatus;
                    }

                    // The first member with a path, an owner and no failure supplies the path for
                    // the whole group. In the checkpoint stage every passing member of a group
                    // gets the same collection path.
                    foreach (HypervVm t in tmpList)
                    {
                        if (t.SnapshotCollectionPath != "" && t.OwnerNodeName != "" && t.ChkPointStatus != HypervVmCheckpointStatus.Failed_chkpoint)
                        {
                            snapshotPath = new ManagementPath(t.SnapshotCollectionPath);
                            grpOwner = t.OwnerNodeName;
                            break;
                        }
                    }

                    try
                    {
                        if (snapshotPath == null || grpOwner == "")
                        {
                            throw new Exception(string.Format("Failed to get snapshotpath or groupowner node for group {0}", groupName.ToString()));
                        }

                        var vhdScope = GetManagementScopeObject(grpOwner);
                        if (vhdScope == null)
                        {
                            throw new Exception(string.Format("Failed to connect with the virtualization namespace for node {0}.", grpOwner.ToString()));
                        }

                        Logging.LogCreate().Info(string.Format("Creating reference point for vmgroup {0} on node {1} and checkpoint: {2}",
                                                               groupName.ToString(), grpOwner.ToString(), snapshotPath.ToString()));

                        // Converts the group's checkpoint collection into a reference point
                        // collection and returns the RCT IDs for each VM through RctIdMapList. A
                        // null result fails the group.
                        refConObject = RctConvertToReferencePointCollection(vhdScope,
                                       groupName, snapshotPath, out RctIdMapList);

                        if (refConObject == null)
                        {
                            throw new Exception(string.Format("Failed to convert referencepoint for groupname {0}", groupName.ToString()));
                        }

                        // As with checkpoints, the path of the last returned object is used for
                        // every member.
                        foreach (ManagementObject refpt in refConObject)
                        {
                            refPath = refpt.Path;
                        }

                        // Each member's status is set again from the map alone. A member present
                        // in the map becomes Passed_chkpoint, and one missing becomes
                        // Failed_chkpoint, whatever status it had on input.
                        foreach (var t in tmpList)
                        {
                            t.RctCollectionPath = refPath.ToString();

                            // Add all agent required info to the targets
                            // Get the list with rct ids for each VM
                            var rctIds = new List<StringToStringMapEntry>();
                            if (!RctIdMapList.TryGetValue(t.VmGuidName, out rctIds))
                            {
                                Logging.LogCreate().Error(string.Format("RCT ID(s) not found for VM {0}.", t.VmName));
                                t.ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                            }
                            else
                            {
                                Logging.LogCreate().Info(string.Format("Reference point conversion successful for vm {0}.", t.VmName.ToString()));
                                t.ChkPointStatus = HypervVmCheckpointStatus.Passed_chkpoint;

                                // Adjusts the entries by ref using this VM's data before they are
                                // stored on the VM.
                                updateRctDiskIdMap(ref rctIds, t);

                                t.RctIdsMap = rctIds;
                                
                                // Debug to write RCT IDs
                                Logging.LogCreate().Info(string.Format("RCT ID for VM: {0}.", t.VmName.ToString()));
                                for (int i = 0; i < rctIds.Count; i++)
                                {
                                    Logging.LogCreate().Info(string.Format("Disk {0} RCT ID {1}.", rctIds[i].Key.ToString(), rctIds[i].Value.ToString()));
                                }

                                // Cleared only after a successful conversion, so the serialized VM
                                // no longer points to the checkpoint collection.
                                t.SnapshotCollectionPath = "";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Fails every member of the group. ret goes false only when partial backup
                        // is off.
                        Logging.LogCreate().Info(string.Format("Exception in reference point creation for vm group '{0}' : {1}", groupName.ToString(), ex.Message));

                        foreach (HypervVm t in tmpList)
                        {
                            Logging.LogCreate().Info(string.Format("Reference point conversion failed for vm {0}.", t.VmName.ToString()));
                            t.ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                        }
                        if (!savePartialBackup)
                        {
                            ret = false;
                        }
                    }

                // Reached both after normal processing and from the empty-group goto.
                SetRefPointStatus:
                    lock (vmListNew)
                    {
                    	vmListNew.AddRange(tmpList);
                    } 
                });

                // Besides a count mismatch, any group failure without partial backup fails every
                // VM here, so the reference point stage is all-or-nothing in that mode.
                if (vmListNew.Count != vmList.Count || (!ret && !savePartialBackup))
                {
                    Logging.LogCreate().Error(string.Format("Mismatch in target count after referencepoint creation"));
                    foreach (var vm in vmList)
                    {
                        vm.ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                    }
                    ret = false;
                    goto ConversionDone;
                }

                // Swaps in the collected objects for the serialization below.
                vmList.Clear();
                vmList = new List<HypervVm>(vmListNew);
                vmListNew.Clear();
            }
            catch (Exception ex)
            {
                Logging.LogCreate().Error(string.Format("Exception in RCT Refpoint creation. {0}.", ex.Message));
                foreach (var vm in vmList)
                {
                    vm.ChkPointStatus = HypervVmCheckpointStatus.Failed_chkpoint;
                }
                ret = false;
            }

            // Reached on every path, so the output XML always lists the VMs with their current
            // status.
            ConversionDone:
            foreach (HypervVm vm in vmList)
            {
                // This stage writes only identity, paths, RCT IDs and status, a smaller set than
                // the checkpoint stage writes.
                vm.SerialisedAttributes = new List<string>();
                vm.SerialisedAttributes.Add("VmGuidName");
                vm.SerialisedAttributes.Add("VmName");
                vm.SerialisedAttributes.Add("SnapshotCollectionPath");
                vm.SerialisedAttributes.Add("RctCollectionPath");
                vm.SerialisedAttributes.Add("RctIdsMap");
                vm.SerialisedAttributes.Add("ChkPointStatus");
            }

            // Serializes the list with the attributes chosen above.
            resultOutVmXml = XMLSerialization.SerializeHypervVMList(vmList);

            ExitComMethod("RCTAdvanceCreateRefPoint");
            return ret;
        }

        /// <summary>
        /// Runs the three cleanups in order: reference points, then snapshots, then VM groups. Each
        /// one gets the same input XML and runs only if the one before it succeeded. The first
        /// failure stops the chain and returns false.
        /// </summary>
        public bool RCTAdvanceBackupCleanup(string logFileName, string inputxmlVMs, bool debug)
        {
            bool ret = true;

            if (!EnterComMethod(logFileName, "RCTAdvanceBackupCleanup", debug))
            {
                return false;
            }

            // Receives the XML output of each cleanup call. This method does not use those
            // outputs.
            string outxml = string.Empty;

            try
            {
                Logging.LogCreate().Info(string.Format("Cleanup any Reference points created"));

                // Cleanup the reference point created on the target owner nodes - either finally or if failed in between
                if (!RCTDestroyRefPoint(inputxmlVMs, logFileName, debug, out outxml))
                {
                    Logging.LogCreate().Debug(string.Format("Failed to cleanup reference point."));
                    ret = false;
                }
                else
                {
                    // Cleared before it is reused as the snapshot cleanup's output.
                    outxml = string.Empty;
                    // Cleanup the snapshots created on the target owner nodes - either finally or if failed in between
                    Logging.LogCreate().Info(string.Format("Cleanup any checkpoint(s) created"));
                    if (!RctDestroySnapshotForVMCollection(inputxmlVMs, logFileName, debug, out outxml))
                    {
                        Logging.LogCreate().Debug(string.Format("Failed to cleanup snapshot"));
                        ret = false;
                    }
                    else
                    {
                        // Remove the targets from the vmgroup(s)
                        Logging.LogCreate().Info(string.Format("Cleanup any vmgroup(s) created"));
                        // The VM groups are removed last, after their reference points and
                        // snapshots are gone.
                        if (!RctVMGroupCleanup(logFileName, debug, inputxmlVMs))
                        {
                            Logging.LogCreate().Debug(string.Format("Failed to cleanup vmgroups"));
                            ret = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any step stops the remaining steps and returns false.
                Logging.LogCreate().Error(string.Format("Exception in RCT full cleanup. {0}.", ex.Message));
                ret = false;
            }

            // Reached on both success and failure after the EnterComMethod check.
            ExitComMethod("RCTAdvanceBackupCleanup");
            return ret;
        }
    }
}
