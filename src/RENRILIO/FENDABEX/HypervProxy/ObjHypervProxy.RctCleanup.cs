/*
 * Cleans up Hyper-V backup leftovers (reference points, snapshot collections and VM groups) for
 * VMs that arrive as serialized XML, and wraps several restore and group-building calls. The
 * public methods deserialize the VM list, sort the VMs by VM group or by owner node, and open a
 * WMI management scope per owner node. They then call HypervAdvanceBackup or the RctRemove*
 * helpers, and several of them fan out across nodes with Parallel.ForEach, folding every failure
 * into one shared bool. RCTDestroyRefPoint and RctDestroySnapshotForVMCollection clear per-VM path
 * fields after a group is cleaned and serialize the list back with a chosen attribute set. The
 * private wrappers around HypervPSRestore and ClusterPSInterface turn exceptions into a logged
 * false return.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Management;
using System.Threading.Tasks;
using System.Xml.Serialization;
using WinClusterSvc;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.HypervProxy;
using RENRILIO.FENDABEX.WMI.Virtualization;
using RENRILIO.FENDABEX.XML.Serialization;
using RENRILIO.FENDABEX.PowerShell.FailOverClusters;
using RENRILIO.FENDABEX.PowerShell.HypervProxy;

namespace RENRILIO.FENDABEX.HypervProxy
{
    public partial class ObjHypervProxy : IObjHypervProxy
    {
          /// <summary>
          /// Destroys one reference point collection per VM group of the input VMs and returns the
          /// whole list as XML, with RctCollectionPath emptied for the members of each group whose
          /// cleanup call returned without an exception.
          /// </summary>
          public bool RCTDestroyRefPoint(
            string inputXmlVms,
            string logFileName,
            bool debug,
            out string outputXmlVms)
        {
            // ret only turns false when an exception escapes the per-group handling. A group that
            // is skipped for a missing path, a null scope or an exception from the destroy call
            // leaves ret true and keeps its members' paths in the output.
            var ret = true;
            outputXmlVms = string.Empty;

            Logging.LogCreate().Debug(string.Format("===> RCTDestroyRefPoint"));
          
            List<string> vmGroupNameList = new List<string>();
            ConcurrentDictionary<string, List<HypervVm>> vmGroupMembersMap = new ConcurrentDictionary<string, List<HypervVm>>();

            var vmList = XMLSerialization.DeserializeHyperVVms(inputXmlVms);

            // GetVmGroupList yields the group names and GetVmGroupMembers maps each name to its
            // member VMs. The loop below visits only the groups present in that map.
            GetVmGroupList(vmList, out vmGroupNameList);
            GetVmGroupMembers(vmList, vmGroupNameList, out vmGroupMembersMap);

            var pointCollectionDeviceId = string.Empty;
            // ownerNode is not reset per group. It is read only after a member with both fields
            // non-empty has set it in the same iteration, so it always belongs to the current
            // group.
            var ownerNode = string.Empty;
            ManagementPath refPointCollectionPath = null;
            try
            {
                // For each group, the first member with both a collection path and an owner node
                // supplies them for the whole group. For example, with members A (path "", node
                // N1) and B (path P, node N2), P is destroyed on N2.
                foreach (KeyValuePair<string, List<HypervVm>> pair in vmGroupMembersMap)
                {
                    // Reset per group so that a group with no qualifying member is skipped instead
                    // of reusing the previous group's path.
                    pointCollectionDeviceId = string.Empty;
                    var vmMembers = pair.Value;

                    foreach (var vm in vmMembers)
                    {
                        if (vm.RctCollectionPath != "" && vm.OwnerNodeName != "")
                        {
                            pointCollectionDeviceId = vm.RctCollectionPath;
                            ownerNode = vm.OwnerNodeName;
                            break;
                        }

                    }

                    if (pointCollectionDeviceId == string.Empty)
                    {
                        Logging.LogCreate().Debug(string.Format("No referencepoint collection object found for group {0}.", pair.Key.ToString()));
                        continue;
                    }

                    // The path is built outside the inner try, so an exception here reaches the
                    // outer handler. That stops the remaining groups and sets ret to false.
                    refPointCollectionPath = new ManagementPath(pointCollectionDeviceId);
                    try
                    {
                        // A null scope means the node's virtualization namespace could not be
                        // reached. The group is skipped and its members keep their path in the
                        // output.
                        ManagementScope scope = this.GetManagementScopeObject(ownerNode);
                        if (scope == null)
                        {
                            Logging.LogCreate().Error(string.Format("Failed to connect with the virtualization namespace for node '{0}' and group '{1}'", ownerNode.ToString(), pair.Key.ToString()));
                            continue;
                        }

                        Logging.LogCreate().Info(string.Format("Cleaning up reference point for vmgroup '{0}' on node '{1}'", pair.Key.ToString(), ownerNode.ToString()));
                        this.RctDestroyReferencePoint(scope, pair.Key, refPointCollectionPath);
                    }
                    catch (Exception ex)
                    {
                        // continue skips the clearing loop below, so the output still carries this
                        // group's collection path for its members.
                        Logging.LogCreate().Error(String.Format("Exception. Failed to clean up reference point for vmgroup '{0}' '{1}'.", pair.Key, ex.Message));
                        continue;
                    }

                    // Each member is matched by VmGuidName in vmList, the list that gets
                    // serialized, so the cleared path shows up in the output. A member with no
                    // match (index -1) changes nothing.
                    foreach (var vm in vmMembers)
                    {
                        var index = vmList.FindIndex(
                                    delegate(HypervVm inputVm)
                                    {
                                        return inputVm.VmGuidName == vm.VmGuidName;
                                    });
                        if (index > -1)
                        {
                            Logging.LogCreate().Info(String.Format("Cleanup of reference point successful for vm '{0}'",vmList[index].VmName.ToString()));
                            vmList[index].RctCollectionPath = "";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Exception in Refpoint cleanup. {0}.", e.Message));
                ret = false;
            }
             
           
            // Runs whether or not the loop failed, so outputXmlVms is always produced from the
            // current state of vmList. Each VM gets a new list naming the attributes handed to the
            // serializer.
            foreach (var hvVm in vmList)
            {
                hvVm.SerialisedAttributes = new List<string>();
                hvVm.SerialisedAttributes.Add("VmGuidName");
                hvVm.SerialisedAttributes.Add("VmName");
                hvVm.SerialisedAttributes.Add("RctCollectionPath");
                hvVm.SerialisedAttributes.Add("ChkPointStatus");
            }
            outputXmlVms = XMLSerialization.SerializeHypervVMList(vmList);

            Logging.LogCreate().Debug(String.Format("<=== RCTDestroyRefPoint"));

            return ret;
        }       
       ///<summary>
        /// Deletes the Vm Groups (VM Collections) of the specified VMs on their owner nodes.
        /// Input: list of source VMs whose Vm Group is to be deleted.
        /// Input: log file name
        /// Input: debug flag
        /// Output: return status to indicate success or failure
        ///          Vm group members are removed.
        ///          Vm group is removed.
        /// </summary>
        public bool RctVMGroupCleanup(
                    String logFileName,
                    Boolean debug,
                    String inputXmlVms)
        {
            // ret is shared by all parallel iterations, which only ever set it to false, so a
            // failure on one node is kept whatever the other nodes do.
            var ret = true;

            // If EnterComMethod fails, the method returns false before any node is contacted.
            if (!EnterComMethod(logFileName, "RctVMGroupCleanup", debug))
                return false;

            List<string> vmGroupOwnerList = new List<string>();
            var vmList = XMLSerialization.DeserializeHyperVVms(inputXmlVms);

            // Each entry of the owner list produced here becomes one iteration of the parallel
            // loop below.
            GetUniqueTargetOwnerList(vmList, out vmGroupOwnerList);

            // Nodes are processed concurrently with the options in ConfigData.ParallelOps.
            // Parallel.ForEach returns only after every node's iteration has finished.
            Parallel.ForEach(vmGroupOwnerList, ConfigData.ParallelOps, (groupOwnerNode) =>
            {
                Logging.LogCreate().Debug(string.Format("Getting all vm groups on node '{0}'", groupOwnerNode.ToString()));
                try
                {
                    ManagementScope scope = this.GetManagementScopeObject(groupOwnerNode);
                    if (scope == null)
                    {
                        Logging.LogCreate().Error(string.Format("Failed to connect with WMI namespace"));                    
                    }

                    // Only the VMs owned by this node are used to find group names, so each node
                    // removes just the groups of its own VMs.
                    List<HypervVm> currentListOfVM = vmList.FindAll(delegate(HypervVm vm) { return vm.OwnerNodeName == groupOwnerNode; });

                    List<string> vmGroupNameList = new List<string>();
                    // A failed group lookup ends this node's iteration with ret set to false. The
                    // other nodes carry on.
                    if (!GetVmGroupList(currentListOfVM, out vmGroupNameList))
                    {
                        Logging.LogCreate().Error(string.Format("Failed in getting vmgroup list for node {0}. Cleanup may be required before next backup.", groupOwnerNode));
                        ret = false;
                        return;
                    }

                    Logging.LogCreate().Debug(string.Format("Found {0} vm group(s) on node '{1}'", vmGroupNameList.Count, groupOwnerNode.ToString()));

                    foreach (var groupName in vmGroupNameList)
                    {
                        Logging.LogCreate().Debug(string.Format("Removing vmgroup members of group {0}", groupName.ToString()));
                        // A new set is made for every group and passed by ref to
                        // RctRemoveVMGroupMember. It is not read again in this method.
                        HashSet<string> vmList1 = new HashSet<string>();

                        // Members are removed before the group itself. If member removal fails,
                        // the group is left in place and ret is set to false.
                        if (!RctRemoveVMGroupMember(scope, groupName, ref vmList1))
                        {
                            Logging.LogCreate().Error(string.Format("Failed to RemoveVMGroupMember for groupname {0}. Cleanup may be required before next backup.", groupName));
                            ret = false;
                            continue;
                        }
                        else
                        {
                            Logging.LogCreate().Debug(string.Format("Removing vmgroup {0}", groupName.ToString()));
                            // A failed group removal sets ret to false, and the loop still moves
                            // on to the next group.
                            if (!RctRemoveVMGroup(scope, groupName))
                            {
                                ret = false;
                                Logging.LogCreate().Error(string.Format("Failed to RemoveVMGroup for groupname {0}. Cleanup may be required before next backup.", groupName));
                            }
                        } // else 
                    }//foreach (var groupName in vmGroupNameList)
                }
                catch (Exception e)
                {
                    // The exception is caught inside the lambda, so it does not stop
                    // Parallel.ForEach or the other nodes. It only marks the whole call as failed.
                    Logging.LogCreate().Error(string.Format("Failed to perform vmgroup cleanup on node '{0}'. Exception: {1}", groupOwnerNode.ToString(), e.Message));
                    ret = false;
                }
            }); // Parallel.ForEach(vmGroupOwnerList, ConfigData.ParallelOps, (groupOwnerNode) =>}

            Logging.LogCreate().Debug(string.Format("<=== RctVMGroupCleanup"));
            return ret;
        }

        /// <summary>
        /// Destroy the snapshot collections of the VM groups of the specified VMs.
        /// Input: list of source VMs whose snapshots are to be destroyed.
        /// Input: log file name
        /// Input: debug flag
        /// Output: return status to indicate success or failure
        ///     the serialized VM list, with the snapshot collection path and
        ///     recovery snapshot id cleared for the cleaned up VMs.
        /// </summary>
        public bool RctDestroySnapshotForVMCollection(
            string inputXmlVms,
            String logFileName,
            Boolean debug,
            out string outList)
        {
            // As in RCTDestroyRefPoint, only an exception escaping the per-group handling sets ret
            // to false. Groups that are skipped or fail inside the inner try leave it true.
            bool ret = true;

            outList = string.Empty;

            Logging.LogCreate().Debug(String.Format("===> RctDestroySnapshotForVMCollection."));

            List<string> vmGroups = new List<string>();
            ConcurrentDictionary<string, List<HypervVm>> vmGroupMembersMap = new ConcurrentDictionary<string, List<HypervVm>>();

            string vmCollectionDeviceId = string.Empty;
            // Not reset per group. It is only read after a member in the same iteration has set it
            // together with vmCollectionDeviceId.
            string ownerNode = string.Empty;

            var vmList = XMLSerialization.DeserializeHyperVVms(inputXmlVms);

            GetVmGroupList(vmList, out vmGroups);
            GetVmGroupMembers(vmList, vmGroups, out vmGroupMembersMap);

            try
            {
                foreach (KeyValuePair<string, List<HypervVm>> pair in vmGroupMembersMap)
                {
                    vmCollectionDeviceId = string.Empty;
                    var vmMembers = pair.Value;

                    // The first member with both a snapshot collection path and an owner node
                    // decides which collection is destroyed, and on which node, for the whole
                    // group.
                    foreach (var vm in vmMembers)
                    {
                        if (vm.SnapshotCollectionPath != "" && vm.OwnerNodeName != "")
                        {
                            vmCollectionDeviceId = vm.SnapshotCollectionPath;
                            ownerNode = vm.OwnerNodeName;
                            break;
                        }
                    }

                    // A group with no qualifying member is logged at debug level and left out. Its
                    // members keep their fields unchanged in the output.
                    if (vmCollectionDeviceId == string.Empty)
                    {
                        Logging.LogCreate().Debug(string.Format("No snapshot collection object found for group {0}.", pair.Key));
                        continue;
                    }
                    try
                    {
                        ManagementScope scope = this.GetManagementScopeObject(ownerNode);
                 
                        if (scope == null)
                        {
                            Logging.LogCreate().Error(string.Format("Failed to connect with the virtualization namespace for node '{0}' and group '{1}'", ownerNode.ToString(), pair.Key.ToString()));
                            continue;
                        }

                        // Unlike RCTDestroyRefPoint, the path is built inside the per-group try,
                        // so an exception here skips only this group.
                        ManagementPath vmCollectionPath = new ManagementPath(vmCollectionDeviceId);

                        Logging.LogCreate().Info(string.Format("Cleaning up checkpoint created on group {0}: checkpoint {1} .", pair.Key.ToString(), vmCollectionDeviceId.ToString()));
                        // If this call throws, the clearing loop below is skipped, so the group's
                        // members keep their snapshot collection path and recovery snapshot id in
                        // the output.
                        HypervAdvanceBackup.RCTDestroySnapshotforvmcollection(scope, vmCollectionPath);
                       
                        
                    }
                    catch (Exception ex)
                    {
                        Logging.LogCreate().Error(string.Format("Failed to clean up snapshot for vmcollection '{0}' '{1}'. Exception",pair.Key, ex.Message));
                        continue;
                    }

                    foreach (var vm in vmMembers)
                    {
                        var index = vmList.FindIndex(
                                    delegate(HypervVm temp)
                                    {
                                        return temp.VmGuidName == vm.VmGuidName;
                                    });
                        if (index > -1)
                        {
                            // Both the collection path and the recovery snapshot id are emptied on
                            // the vmList entry with the same VmGuidName, so the output no longer
                            // points to the destroyed collection.
                            vmList[index].SnapshotCollectionPath = "";
                            vmList[index].RecoverySnapshotId = "";
                        }                        
                    } // foreach VM VM inside Vm group                    
                } // foreach KeyValuePair vmGroupMembersMap
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Exception in snapshot cleanup {0}.", e.Message));
                ret = false;
            }



            // Runs even after an exception, so outList is always built. The attribute set names
            // the two cleared fields together with the VM identity and ChkPointStatus.
            foreach (var hvVm in vmList)
            {
                hvVm.SerialisedAttributes = new List<string>();
                hvVm.SerialisedAttributes.Add("VmGuidName");
                hvVm.SerialisedAttributes.Add("VmName");
                hvVm.SerialisedAttributes.Add("SnapshotCollectionPath");
                hvVm.SerialisedAttributes.Add("RecoverySnapshotId");
                hvVm.SerialisedAttributes.Add("ChkPointStatus");
            }
            outList = XMLSerialization.SerializeHypervVMList(vmList);

            Logging.LogCreate().Debug(String.Format("<=== RctDestroySnapshotForVMCollection."));
            return ret;
        }

        /// <summary>
        /// Sweeps one host, or every node of a cluster, for the VM groups that GetVMGroup returns
        /// for a fixed group name. For each group it destroys every snapshot association, then
        /// removes the group's members and then the group itself.
        /// </summary>
        public bool RCTCleanupStaleSnapshotEntries(
                      string hostName,
                      bool isCluster,
                      String logFileName,
                      Boolean debug)
        {
            var ret = true;
            // These are stored in instance fields before EnterComMethod, so they stay set on this
            // object after the call returns.
            isClustered = isCluster;
            strClusterName = hostName;

            if (!EnterComMethod(logFileName, "RCTCleanupStaleSnapshotEntries", debug)) return false;

            List<string> ownerList = new List<string>();
            if (isCluster)
            {
                Logging.LogCreate().Debug(string.Format("Getting the hyper-v host(s) present in the cluster '{0}'", hostName.ToString()));    
                // If GetClusterNodes yields no nodes, the parallel loop has nothing to run and the
                // method returns true.
                GetClusterNodes(hostName,out ownerList);
            }
            else
            {
                ownerList.Add(hostName);
            }
            // Each host runs in parallel. ret is shared and only ever set to false: by a failed
            // group lookup (as when the host cannot be connected), removal or exception on any host.
            Parallel.ForEach(ownerList, ConfigData.ParallelOps, (currentOwnerNode) =>
            {
                // The same group name constant is passed to GetVMGroup for every host.
                const string targetVmGroup = "GarladexBackup";

                List<string> vmGroups = new List<string>();
                
                try
                {
                    ManagementScope scope = this.GetManagementScopeObject(currentOwnerNode);

                    // A null scope ends this host's iteration without changing ret.
                    if (scope == null)
                    {
                        Logging.LogCreate().Error(string.Format("Failed to connect with namespace"));                    
                        return;
                    }
                    if (!GetVMGroup(currentOwnerNode, targetVmGroup, out vmGroups, logFileName, debug))
                    {
                        Logging.LogCreate().Debug(string.Format("Failed to get groups on host '{0}'", currentOwnerNode.ToString()));
                        ret = false;
                        return;
                    }

                    Logging.LogCreate().Info(string.Format("Found {0} stale vmgroup(s) on host '{1}'", vmGroups.Count, currentOwnerNode.ToString()));

                    foreach (string vmGroupName in vmGroups)
                    {
                        ManagementPath vmCollectionPath = null;
                        List<string> vmCollPaths = new List<string>();            

                        // Every collection path associated with the group is destroyed in turn. An
                        // exception from any destroy call jumps to this host's catch, which skips
                        // the group's member and group removal and any remaining groups on the
                        // host.
                        vmCollPaths = HypervAdvanceBackup.GetAllSnapshotAssociationsOfVMGroup(scope, vmGroupName);

                        if (vmCollPaths.Count != 0)
                        {
                            Logging.LogCreate().Debug(string.Format("Cleaning up stale snapshot entries on host '{0}' for group '{1}'", currentOwnerNode.ToString(), vmGroupName.ToString()));
                            Logging.LogCreate().Info(string.Format("Found {0} stale checkpoint entries for vmgroup '{1}'", vmCollPaths.Count, vmGroupName.ToString()));
                        }
                        else
                        {
                            Logging.LogCreate().Info(string.Format("No stale checkpoint entries found for vmgroup '{0}'", vmGroupName.ToString()));
                        }
                        // With an empty list no snapshot is destroyed, and the method goes
                        // straight on to member removal.
                        foreach (var vmCollectionDeviceId in vmCollPaths)
                        {
                            vmCollectionPath = new ManagementPath(vmCollectionDeviceId);
                            HypervAdvanceBackup.RCTDestroySnapshotforvmcollection(scope, vmCollectionPath);
                        }

                        Logging.LogCreate().Info(String.Format("Removing vmgroup members for vmgroup '{0}'", vmGroupName.ToString()));
                        HashSet<string> vmList = new HashSet<string>();

                        // If member removal fails, the group is skipped and left in place, and
                        // ret is set to false. The loop continues with the next group.
                        if (!RctRemoveVMGroupMember(scope, vmGroupName, ref vmList))
                        {
                            Logging.LogCreate().Error(string.Format("Failed to RemoveVMGroupMember for groupname {0}.", vmGroupName));
                            ret = false;
                            continue;
                        }

                        Logging.LogCreate().Info(string.Format("Removing vmgroup '{0}'", vmGroupName.ToString()));
                        if (!this.RctRemoveVMGroup(scope, vmGroupName))
                        {
                            ret = false;
                            Logging.LogCreate().Error(string.Format("Failed to RemoveVMGroup for groupname {0}.", vmGroupName));
                        }
                    }
                }
                catch (Exception e)
                {
                    Logging.LogCreate().Error(string.Format("Failed to clean up stale snapshot for host '{0}'. Exception: '{1}'", currentOwnerNode.ToString(), e.Message));
                    ret = false;
                }
            });
            
            // Called once after Parallel.ForEach has finished all hosts, pairing the
            // EnterComMethod above.
            ExitComMethod("RCTCleanupStaleSnapshotEntries");

            return ret;
        }

        //
        // Destroy the reference points listed in the Rct ids of the VMs.
        // input: xml string list of VMs
        // output: output xml string list of VMs
        // debug: trace
        //
        public bool RCTDestroyRctIds(
            string inputXmlVms,
            string logFileName,
            bool debug,
            out string outList)
        {     
            bool ret = true;
            // Set to the input first, so the early return below hands back the unchanged XML.
            outList = inputXmlVms;

            if (!EnterComMethod(logFileName, "RCTDestroyRctIds", debug)) return false;

            var vmList = XMLSerialization.DeserializeHyperVVms(inputXmlVms);

            List<string> vmOwnerList = new List<string>();
            GetUniqueTargetOwnerList(vmList, out vmOwnerList);

            // An exception that escapes a per-node lambda surfaces from Parallel.ForEach and is
            // caught here, which sets ret to false.
            try
            {
                Parallel.ForEach(vmOwnerList, ConfigData.ParallelOps, ownerNode =>
                {
                    // The scope is built directly from the node name. For example, node HV01 gives
                    // \\HV01\root\virtualization\v2. No connection is made until the scope is
                    // first used by a query.
                    ManagementScope scope = new System.Management.ManagementScope("\\\\" + ownerNode + "\\root\\virtualization\\v2");

                    List<HypervVm> ownerVms = vmList.FindAll(delegate(HypervVm vm) { return vm.OwnerNodeName == ownerNode; });

                    if (scope == null)
                    {
                        Logging.LogCreate().Error(string.Format("Failed to connect with namespace"));
                    }

                    // VMs on one node are processed in parallel inside the per-node parallel loop.
                    // ret is only ever set to false, by a failed reference point lookup or
                    // destruction, so one failure is kept whatever the others do.
                    Parallel.ForEach(ownerVms, ConfigData.ParallelOps, vm =>
                        {
                            try
                            {
                                // The result is keyed by InstanceID, so each matching reference
                                // point is destroyed at most once per VM.
                                var referencePointObjects = GetReferencePointForDeletion(scope, vm);
                                foreach (var refPtObj in referencePointObjects.Values)
                                {
                                    // A false result marks the call as failed, but the loop still
                                    // goes on to the VM's remaining reference points.
                                    if (!HypervAdvanceBackup.RCTDestroyReferencePoint(scope, refPtObj))
                                    {
                                        ret = false;
                                    }
                                }
                            }
                            catch(Exception e)
                            {
                                Logging.LogCreate().Error(string.Format("Exception in ReferencePoints deletion for virtual machine {0} : {1}.", vm.VmName, e.Message));
                                ret = false;
                            }
                        });
                });
            }
            catch (Exception e)
            {                
                Logging.LogCreate().Error(string.Format("Exception in ReferencePoints deletion : {0}", e.Message));
                ret = false;
            }

            // vmList is serialized as it was deserialized. This method changes no VM field and
            // sets no SerialisedAttributes.
            outList = XMLSerialization.SerializeHypervVMList(vmList);

            ExitComMethod("RCTDestroyRctIds");

            return ret;
        }


        /// <summary>
        /// Returns the reference point objects of the VM whose InstanceID is listed in
        /// vm.RctIdsMap, keyed by InstanceID. Any exception is logged and rethrown, so the caller
        /// does not take a failed lookup for a VM without reference points.
        /// </summary>
        private Dictionary<string, ManagementObject> GetReferencePointForDeletion(ManagementScope scope, HypervVm vm)
        {
            Dictionary<string, ManagementObject> referencePointObjects = new Dictionary<string, ManagementObject>();

            try
            {
                Logging.LogCreate().Info(string.Format("Get the Rct Ids for the VM {0}", vm.VmName));
                // The GUID name is escaped for a single-quoted WQL literal by doubling backslashes
                // and turning each quote into a backslash-quote, so a name like O'B becomes O\'B.
                // A null name becomes an empty literal.
                String wmiQuery = "Select * From Msvm_ComputerSystem where Name='" + (vm.VmGuidName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'") + "'";

                ObjectQuery query = new ObjectQuery(wmiQuery);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                using (ManagementObjectCollection queryCollection = searcher.Get())
                {
                    foreach (System.Management.ManagementObject result in queryCollection)
                    {
                        // GetRelationships returns the association instances of this class, not
                        // the reference points themselves. Each association's Dependent property
                        // holds the path of a reference point.
                        using (ManagementObjectCollection refPointCollection = result.GetRelationships("Msvm_ReferencePointOfVirtualSystem"))
                        {
                            HashSet<string> idSet = new HashSet<string>();
                            // Each map value is a comma-separated list of entries, and the text
                            // after the first '#' in each entry is taken as an InstanceID. For
                            // example, "a#X1,b#X2" adds X1 and X2. An entry without '#' is
                            // ignored.
                            foreach (StringToStringMapEntry stringMap in vm.RctIdsMap)
                            {
                                string[] rctIdsArray = stringMap.Value.Split(new char[] { ',' });
                                foreach (string rctId in rctIdsArray)
                                {
                                    string[] idParts = rctId.Split(new char[] { '#' });
                                    if ((idParts.Length >= 2) && (!idSet.Contains(idParts[1])))
                                    {
                                        idSet.Add(idParts[1]);
                                    }
                                }
                            }

                            foreach (System.Management.ManagementObject refPointObject in refPointCollection)
                            {
                                PropertyData pdc = refPointObject.Properties["Dependent"];
                                // The reference point is opened from the association's Dependent
                                // path, and its InstanceID is read from that object.
                                var refObj = new System.Management.ManagementObject(pdc.Value.ToString());
                                string instanceID = (string)refObj.Properties["InstanceID"].Value;
                                // Only reference points whose InstanceID is in idSet are kept, and
                                // a repeated InstanceID keeps the first object found.
                                if ((idSet.Contains(instanceID)) && (!referencePointObjects.ContainsKey(instanceID)))
                                {
                                    referencePointObjects.Add(instanceID, refObj);
                                }
                            }
                            // Stops after the first computer system returned by the query, so only
                            // one VM's relationships are read.
                            break;
                        }
                    }
                }
            }
           catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Failed to get the Rct Ids for the VM {0} : Exception {1}", vm.VmName, e.Message));
                // throw without an argument rethrows the original exception with its stack trace.
                // RCTDestroyRctIds catches it per VM.
                throw;
            }
            return referencePointObjects;
       }


        /// <summary>
        /// Looks up the parent of a child VHD through HypervPSRestore. parentVhd stays empty unless
        /// the call sets it, and any exception is logged and returned as false.
        /// </summary>
        private bool ParentVHDForChildVHD(
            string computerName,
            string childVhd,
            out string parentVhd)
        {
            Logging.LogCreate().Debug(string.Format("Enter ParentVHDForChildVHD."));

            var ret = true;
            parentVhd = string.Empty;

            try
            {
                HypervPSRestore hvRestore = new HypervPSRestore();
                // HypervPSInterface is called on each new HypervPSRestore before it is used, as in
                // UpdateConfigXmlForVmRedirectedRestore below.
                hvRestore.HypervPSInterface();

                ret = hvRestore.ParentVHD(computerName, childVhd, out parentVhd);
                if (ret == false)
                {
                    Logging.LogCreate().Debug(string.Format("ParentVHDForChildVHD failed to to determine parent VHD {0} for child {1}.", parentVhd, childVhd));
                }
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(string.Format("Exception in ParentVHDForChildVHD {0}.", e.Message));
            }

            Logging.LogCreate().Debug(string.Format("Exit ParentVHDForChildVHD."));
            return ret;
        }

        /// <summary>
        /// Delegates to UpdateConfigXML. A plain false is logged at debug level only, while an
        /// exception is logged as an error and also returned as false.
        /// </summary>
        private bool UpdateConfigXmlForVM(
            string computerName,
            HypervVm vm,
            string sourceVhd,
            string updatedVhd)
        {
            Logging.LogCreate().Debug(string.Format("Enter UpdateConfigXmlForVM."));

            var ret = true;

            try
            {
                ret = UpdateConfigXML(computerName, vm, sourceVhd, updatedVhd);
                if (ret == false)
                {
                    Logging.LogCreate().Debug(string.Format("UpdateConfigXmlForVM failed to update Config XML file."));
                }
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(string.Format("Exception in UpdateConfigXmlForVM {0}.", e.Message));
            }

            Logging.LogCreate().Debug(string.Format("Exit UpdateConfigXmlForVM."));
            return ret;
        }

        /// <summary>
        /// Same pattern as ParentVHDForChildVHD: a new HypervPSRestore is prepared with
        /// HypervPSInterface, and failures come back as false.
        /// </summary>
        private bool UpdateConfigXmlForVmRedirectedRestore(
            string computerName,
            HypervVm vm)
        {
            Logging.LogCreate().Debug(string.Format("Enter UpdateConfigXmlForVmRedirectedRestore."));

            var ret = true;

            try
            {
                HypervPSRestore hvRestore = new HypervPSRestore();
                
                hvRestore.HypervPSInterface();                
                ret = hvRestore.UpdateConfigXmlForVmRedirectedRestore(computerName, vm);
                if (ret == false)
                {
                    Logging.LogCreate().Debug(string.Format("UpdateConfigXmlForVmRedirectedRestore failed to update Config XML file."));
                }
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(string.Format("Exception in UpdateConfigXmlForVmRedirectedRestore {0}.", e.Message));
            }

            Logging.LogCreate().Debug(string.Format("Exit UpdateConfigXmlForVmRedirectedRestore."));
            return ret;
        }

        /// <summary>
        /// Serializes a StatusInfo to XML text through an in-memory stream. On any exception the
        /// error is logged and an empty string is returned.
        /// </summary>
        public string SerializeStatusInfo(StatusInfo returnStatus)
        {
            string retStatusXml = string.Empty;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(StatusInfo));
                System.IO.MemoryStream stream = new System.IO.MemoryStream();
                serializer.Serialize(stream, returnStatus);
                long position = stream.Position;
                // The stream is rewound to 0 because Serialize leaves the position at the end, and
                // reading from there would give an empty string.
                stream.Position = 0;
                System.IO.StreamReader streamReader = new System.IO.StreamReader(stream);
                retStatusXml = streamReader.ReadToEnd();
                stream.Position = position;
            }

            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Failed to create the status info: {0}", e.Message));
            }

            return retStatusXml;
        }


        /// <summary>
        /// Creates a VM group through ClusterPSInterface.NewVMGroup on groupOwner. groupId stays
        /// empty unless that call sets it, and exceptions become a logged false.
        /// </summary>
        private bool CreateNewVMGroup(
            string groupName,
            string vmCollType,
            String logFileName,
            Boolean debug,
            string groupOwner,
            out string groupId)
        {
            var ret = true;
            groupId = string.Empty;
            Logging.LogCreate().Debug(String.Format("===> CreateNewVMGroup."));

            try
            {
                ClusterPSInterface clusterPSInterface = new ClusterPSInterface();
                ret = clusterPSInterface.NewVMGroup(groupName, vmCollType, groupOwner, out groupId);
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(string.Format("Exception in CreateNewVMGroup {0}.", e.Message));
            }

            Logging.LogCreate().Debug(String.Format("<=== CreateNewVMGroup."));

            return ret;
        }


        /// <summary>
        /// Adds the members described by vmObjList to the named group on groupOwner through
        /// ClusterPSInterface. Exceptions become a logged false.
        /// </summary>
        private bool AddVMGroupMember(
            string groupName,
            string vmObjList,
            String logFileName,
            Boolean debug,
            string groupOwner)
        {
            var ret = true;

            Logging.LogCreate().Debug(String.Format("===> AddVMGroupMember."));

            try
            {
                ClusterPSInterface clusterPSInterface = new ClusterPSInterface();
                ret = clusterPSInterface.AddVMGroupMember(groupName, vmObjList, groupOwner);
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(string.Format("Exception in AddVMGroupMember {0}.", e.Message));
            }

            Logging.LogCreate().Debug(String.Format("<=== AddVMGroupMember."));
            return ret;
        }

        /// <summary>
        /// Unlike the wrappers around it, this one brackets the cluster call with EnterComMethod
        /// and ExitComMethod. An early false leaves vhdpath empty and b_byteslength at 0.
        /// </summary>
        private bool GetVHDInfo(
            System.String vmid,
            out string vhdpath,
            out UInt64 b_byteslength,
            String logFileName,
            Boolean debug)
        {
            var ret = true;
            vhdpath = string.Empty;
            b_byteslength = 0;

            if (!EnterComMethod(logFileName, "GetVHDInfo", debug))
                return false;

            try
            {
                ClusterPSInterface clusterPSInterface = new ClusterPSInterface();
                ret = clusterPSInterface.GetVHDInfo(vmid, out vhdpath, out b_byteslength);
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(string.Format("Exception in GetVHDInfo {0}.", e.Message));
            }

            ExitComMethod("GetVHDInfo");
            return ret;
        }

         /// <summary>
         /// Builds a PowerShell expression that yields the group's VM members and hands it, with
         /// the raw names, to ClusterPSInterface.RemoveVMGroupMember.
         /// </summary>
         private bool RemoveVMGroupMember(
            string groupName,
            String logFileName,
            Boolean debug,
            string groupOwner)
        {
            var ret = true;

            Logging.LogCreate().Debug(String.Format("===> RemoveVMGroupMember."));

            // Single quotes are doubled to fit PowerShell single-quoted strings, and null becomes
            // empty. For example, group O'Neil on node HV01 gives (Get-VMGroup -name 'O''Neil'
            // -ComputerName 'HV01').VMMembers.
            String expression = "(Get-VMGroup -name '" + (groupName ?? string.Empty).Replace("'", "''") + "' -ComputerName '" + (groupOwner ?? string.Empty).Replace("'", "''") + "').VMMembers";
            try
            {
                ClusterPSInterface clusterPSInterface = new ClusterPSInterface();
                ret = clusterPSInterface.RemoveVMGroupMember(expression, groupName, groupOwner);
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(string.Format("Exception in RemoveVMGroupMember {0}.", e.Message));
            }

            Logging.LogCreate().Debug(String.Format("<=== RemoveVMGroupMember."));
            return ret;
        }

    } // public class ObjHypervProxy
} // namespace RENRILIO.FENDABEX.HypervProxy
