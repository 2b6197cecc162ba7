/*
 * Runs the resilient change tracking backup steps of ObjHypervProxy on NODE1's VM1 and VM2 and
 * checks their effects through WMI queries on the test repository. The steps covered are grouping
 * VMs under a checkpoint, turning it into reference points, destroying checkpoints, reference
 * points and RCT ids, and removing the groups. The helpers chain the steps as a client would:
 * Targets builds the request from GetTargetVMsForRCT, Checkpoint creates the checkpoint, and
 * Client feeds a step's result into the next step. HypervAdvanceBackup.isClustered is static, so
 * the constructor sets it to false before each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using RENRILIO.FENDABEX.HypervProxy;
using RENRILIO.FENDABEX.WMI.Virtualization;
using RENRILIO.FENDABEX.XML.Serialization;
using Xunit;

namespace WinClusterSvc.Tests
{
    /// <summary>The resilient change tracking backup jobs of ObjHypervProxy on NODE1's VMs VM1 and VM2.</summary>
    public class RctBackupTests : RepositoryVms, IDisposable
    {
        /// <summary>
        /// VM1's two disk ids and VM2's one, as they appear as RctIdsMap keys, and the InstanceID
        /// of VM1's existing reference point.
        /// </summary>
        private const string Disk1 = "1E0B7C51-6A2F-4D38-8B49-5C6D7E8F9001", Disk2 = "1E0B7C51-6A2F-4D38-8B49-5C6D7E8F9002", Disk3 = "1E0B7C51-6A2F-4D38-8B49-5C6D7E8F9003",
            LastPoint = "Microsoft:5F3E2D1C-4B5A-4968-8776-A5B4C3D2E101";
        private readonly Repository repository = new Repository();
        private readonly ObjHypervProxy proxy = new ObjHypervProxy();
        private readonly string log;

        public RctBackupTests()
        {
            log = Path.Combine(repository.Folder, "rct.log");
            ConfigData.ConfigInit();
            ConfigData.SetWMIStringlocale();
            HypervAdvanceBackup.isClustered = false;
        }

        public void Dispose()
        {
            repository.Dispose();
        }

        // The client's VM list: VM1 and VM2 as GetTargetVMsForRCT gives them, at the backup level, and maybe more VMs.
        private string Targets(string level, params HypervVm[] more)
        {
            // Asks for VM1 and VM2 by GUID only. Extra VMs are appended without a lookup, which
            // lets a VM unknown to the host, such as VM9, reach the checkpoint step.
            string xml, merging;
            Assert.True(proxy.GetTargetVMsForRCT("NODE1", true, VmBrowseType.ShowAll,
                XMLSerialization.SerializeHypervVMList(new List<HypervVm> { new HypervVm { VmGuidName = VM1 }, new HypervVm { VmGuidName = VM2 } }), out xml, log, false, false, out merging));
            List<HypervVm> vms = Vms(xml);
            vms.AddRange(more);
            // Every VM, the extras included, gets the same BackupLevel.
            vms.ForEach(vm => vm.BackupLevel = level);
            return XMLSerialization.SerializeHypervVMList(vms);
        }

        private string Checkpoint(string targets, int consistency, string level, int batch = 0)
        {
            string xml;
            // Consistency 1 gives -app- group names and 2 gives -crash- in the tests below. The
            // batch value splits the VMs into numbered groups, and the repository folder comes
            // back as each disk's RCTExtentsFile.
            Assert.True(proxy.RCTAdvanceCreateCheckpoint("NODE1", targets, log, 1, consistency, batch, out xml, true, true, level, repository.Folder, false, false));
            return xml;
        }

        // A job's result as the client passes it on: with the owner node and, when the result lacks it, the VM group of its own list.
        private static string Client(string xml, string group = null, string node = "NODE1")
        {
            List<HypervVm> vms = Vms(xml);
            // Passing NODE9 as node is how the tests hand over a result whose owner cannot be
            // reached.
            vms.ForEach(vm => { vm.OwnerNodeName = node; vm.VmGroupName = group ?? vm.VmGroupName; });
            return XMLSerialization.SerializeHypervVMList(vms);
        }

        // A job's VMs by name (jobs on VM groups return them in the order the groups finish).
        private static List<HypervVm> Vms(string xml)
        {
            return XMLSerialization.DeserializeHyperVVms(xml).OrderBy(vm => vm.VmName).ToList();
        }

        internal static List<ManagementObject> Query(string wql, string nameSpace = @"\\NODE1\root\virtualization\v2")
        {
            // Materializes the whole result so callers can count it, take Single or check that it
            // is empty. The default scope is NODE1's root\virtualization\v2.
            return new ManagementObjectSearcher(new ManagementScope(nameSpace), new ObjectQuery(wql)).Get().Cast<ManagementObject>().ToList();
        }

        // The VM and type of the checkpoint with the configuration id, or null.
        private static string Snapshot(string configurationId)
        {
            // Gives, for example, VM1's identifier followed by "
            // Microsoft:Hyper-V:Snapshot:Recovery". SingleOrDefault also throws if two settings
            // share the configuration id.
            return Query("SELECT * FROM Msvm_VirtualSystemSettingData WHERE ConfigurationID = '" + configurationId + "'")
                .Select(s => s["VirtualSystemIdentifier"] + " " + s["VirtualSystemType"]).SingleOrDefault();
        }

        [Fact]
        public void CreateCheckpointGroupsTheVMsInBatchesAndTakesAnApplicationConsistentCheckpoint()
        {
            // Three VMs with batch 2: VM1 and VM2 fill group -0, and VM9, which is not on the
            // host, ends up in group -1.
            string xml = Checkpoint(Targets("full", new HypervVm { VmName = "VM9", VmGuidName = VM9, OwnerNodeName = "NODE1" }), 1, "full", 2);
            List<HypervVm> vms = Vms(xml);
            Assert.Equal(new[] { VM1, VM2, VM9 }, vms.Select(vm => vm.VmGuidName));
            Assert.StartsWith("GarladexBackup_NODE1-app-", vms[0].VmGroupName);
            Assert.EndsWith("-0", vms[0].VmGroupName);
            Assert.Equal(vms[0].VmGroupName, vms[1].VmGroupName);
            // Status is per VM: VM9 fails its checkpoint without failing the call.
            Assert.Equal(new[] { "Passed_chkpoint", "Passed_chkpoint", "Failed_chkpoint" }, vms.Select(vm => vm.ChkPointStatus.ToString()));
            // The group's snapshot collection, opened by its path, carries the group's name and
            // id.
            ManagementObject snapshots = new ManagementObject(vms[0].SnapshotCollectionPath);
            Assert.Equal(new[] { vms[0].VmGroupName, vms[0].VmGroupId }, new[] { snapshots["ElementName"], snapshots["CollectionID"] });
            Assert.Equal(new[] { VM1, VM2 }.Select(vm => vm + " Microsoft:Hyper-V:Snapshot:Recovery"), vms.Take(2).Select(vm => Snapshot(vm.RecoverySnapshotId)));
            // The unknown VM9 is left out of its own group, which gets no checkpoint.
            Assert.EndsWith("-1", vms[2].VmGroupName);
            Assert.Equal("", vms[2].SnapshotCollectionPath);

            // The disks with their parents, and VM1's RCT ids of the last backup's reference point.
            Assert.Equal(new[] { @"\srv\vms\VM2\Virtual Hard Disks\VM2.vhdx", @"\srv\vms\Templates\WS2016-base.vhdx" }, vms[1].VmVhdMapList.Select(d => d.Child));
            Assert.Equal(@"\srv\vms\Templates\WS2016-base.vhdx", vms[1].VmVhdMapList[0].Parent);
            Assert.Equal(new[] { Disk1, Disk2 }, vms[0].RctIdsMap.Select(r => r.Key));
            // Each value is the disk's RCT id, then "#" and the reference point it came from. A
            // full backup asks for no changed extents.
            Assert.Equal("rctX:" + Disk1 + ":00000003#" + LastPoint, vms[0].RctIdsMap[0].Value);
            Assert.Empty(vms[0].VmVhdMapList[0].RCTExtentsList);
        }

        [Fact]
        public void IncrementalCheckpointGivesTheExtentsChangedSinceTheLastReferencePoint()
        {
            // Consistency 2 gives a crash-consistent group. The extents of each of VM1's disks are
            // offset+length pairs.
            List<HypervVm> vms = Vms(Checkpoint(Targets("incremental"), 2, "incremental"));
            Assert.StartsWith("GarladexBackup_NODE1-crash-", vms[0].VmGroupName);
            Assert.True(vms.TrueForAll(vm => vm.ChkPointStatus == HypervVmCheckpointStatus.Passed_chkpoint && vm.ExtentsStatus == HypervRCTExtentsStatus.Extents_success));
            Assert.Equal(new[] { "0+1048576", "1073741824+4194304" }, vms[0].VmVhdMapList[0].RCTExtentsList.Select(e => e.Offset + "+" + e.Length));
            Assert.Equal(new[] { "21474836480+67108864" }, vms[0].VmVhdMapList[1].RCTExtentsList.Select(e => e.Offset + "+" + e.Length));
            // Each disk's extents file location is the folder that Checkpoint passes to the call.
            Assert.Equal(repository.Folder, vms[0].VmVhdMapList[0].RCTExtentsFile);
            // VM2 has no reference point yet, so nothing to compare with.
            Assert.Empty(vms[1].RctIdsMap);
            Assert.Empty(vms[1].VmVhdMapList[0].RCTExtentsList);

            // A second reference point of VM1: its disks' values hold two entries, and the changes are asked since the last one.
            ManagementObject point = Query("SELECT * FROM Msvm_VirtualSystemReferencePoint WHERE InstanceID = '" + LastPoint + "'").Single(),
                link = Query("SELECT * FROM Msvm_ReferencePointOfVirtualSystem").Single(l => ((string)l["Dependent"]).Contains(LastPoint));
            point["InstanceID"] = LastPoint.Replace("E101", "E102");
            link["Dependent"] = point.Put().Path;
            link.Put();
            HypervVm again = Vms(Checkpoint(Targets("incremental"), 2, "incremental"))[0];
            // With two points, each value splits on commas into two entries, and the changes are
            // still found, with two extents on the first disk.
            Assert.Equal(new[] { "2", "Extents_success" }, new[] { again.RctIdsMap[0].Value.Split(',').Length.ToString(), again.ExtentsStatus.ToString() });
            Assert.Equal(2, again.VmVhdMapList[0].RCTExtentsList.Count);
        }

        [Fact]
        public void CreateRefPointTurnsTheCheckpointIntoReferencePointsWithNewRctIds()
        {
            // One application-consistent group of both VMs, passed to CreateRefPoint with NODE1 as
            // owner.
            string checkpoint = Checkpoint(Targets("full"), 1, "full"), xml;
            HypervVm vm1 = Vms(checkpoint)[0];
            Assert.True(proxy.RCTAdvanceCreateRefPoint(Client(checkpoint), log, out xml, true, true));
            List<HypervVm> vms = Vms(xml);
            // The snapshot collection path is cleared, and both VMs share one reference point
            // collection named like the group.
            Assert.True(vms.TrueForAll(vm => vm.ChkPointStatus == HypervVmCheckpointStatus.Passed_chkpoint && vm.SnapshotCollectionPath == ""));
            Assert.Equal(vm1.VmGroupName, new ManagementObject(vms[0].RctCollectionPath)["ElementName"]);
            Assert.Equal(vms[0].RctCollectionPath, vms[1].RctCollectionPath);
            // VM1's disks move on from 00000003 in the last point to 00000004, and VM2's only disk
            // starts at 00000001.
            Assert.Equal(new[] { Disk1 + "=rctX:" + Disk1 + ":00000004", Disk2 + "=rctX:" + Disk2 + ":00000004" }, vms[0].RctIdsMap.Select(r => r.Key + "=" + r.Value));
            Assert.Equal(new[] { Disk3 + "=rctX:" + Disk3 + ":00000001" }, vms[1].RctIdsMap.Select(r => r.Key + "=" + r.Value));
            // The checkpoints are gone; each VM keeps the new reference point, VM1 also the last one.
            Assert.Null(Snapshot(vm1.RecoverySnapshotId));
            // The group's snapshot collection is removed along with the recovery checkpoints.
            Assert.Empty(Query("SELECT * FROM Msvm_SnapshotCollection WHERE ElementName = '" + vm1.VmGroupName + "'"));
            Assert.Equal(new[] { 2, 1 }, new[] { VM1, VM2 }.Select(vm => Query("SELECT * FROM Msvm_VirtualSystemReferencePoint WHERE VirtualSystemIdentifier = '" + vm + "'").Count));
        }

        [Fact]
        public void CreateRefPointOnAClusterTakesTheRctIdsOfTheCheckpointThatTheListNames()
        {
            // The group holds an older checkpoint too; the list names the newer one.
            HypervAdvanceBackup.isClustered = true;
            // The flag stays set for the rest of this test only, since the constructor resets it.
            List<HypervVm> named = Vms(Client(Checkpoint(Targets("full"), 1, "full")));
            // Takes a second snapshot of the group's VM collection through
            // Msvm_CollectionSnapshotService.CreateSnapshot, whose ResultingSnapshotCollection is
            // the newer collection's path.
            ManagementObject service = Query("SELECT * FROM Msvm_CollectionSnapshotService").Single();
            ManagementBaseObject inParams = service.GetMethodParameters("CreateSnapshot");
            inParams["Collection"] = Query("SELECT * FROM Msvm_VirtualSystemCollection WHERE ElementName = '" + named[0].VmGroupName + "'").Single().Path.Path;
            string newer = (string)service.InvokeMethod("CreateSnapshot", inParams, null)["ResultingSnapshotCollection"], xml;
            // Every VM in the list now names the newer collection; VM2's disk still gets 00000001
            // from it.
            named.ForEach(vm => vm.SnapshotCollectionPath = newer);
            Assert.True(proxy.RCTAdvanceCreateRefPoint(XMLSerialization.SerializeHypervVMList(named), log, out xml, true, true));
            Assert.Equal(new[] { Disk3 + "=rctX:" + Disk3 + ":00000001" }, Vms(xml)[1].RctIdsMap.Select(r => r.Key + "=" + r.Value));
        }

        [Fact]
        public void DestroyRefPointAndBackupCleanupRemoveTheReferencePointCollectionAndTheGroup()
        {
            // The group name is taken from the checkpoint result because later steps need it
            // handed back through Client.
            string checkpoint = Checkpoint(Targets("full"), 1, "full"), group = Vms(checkpoint)[0].VmGroupName, refPoint, xml;
            Assert.True(proxy.RCTAdvanceCreateRefPoint(Client(checkpoint), log, out refPoint, true, true));
            string rctCollection = Vms(refPoint)[0].RctCollectionPath;

            // The reference point collection is deleted, so reading it throws, and
            // RctCollectionPath is cleared. The three points remain: VM1's last one plus one new
            // point for each VM.
            Assert.True(proxy.RCTDestroyRefPoint(Client(refPoint, group), log, true, out xml));
            Assert.True(Vms(xml).TrueForAll(vm => vm.RctCollectionPath == "" && vm.ChkPointStatus == HypervVmCheckpointStatus.Passed_chkpoint));
            Assert.Throws<ManagementException>(() => new ManagementObject(rctCollection)["ElementName"]);
            Assert.Equal(3, Query("SELECT * FROM Msvm_VirtualSystemReferencePoint").Count);

            // Cleanup removes the group, and VM1 is left a member of no collection at all.
            Assert.True(proxy.RCTAdvanceBackupCleanup(log, Client(xml, group), true));
            Assert.Empty(Query("SELECT * FROM Msvm_VirtualSystemCollection WHERE ElementName = '" + group + "'"));
            Assert.Empty(Query("SELECT * FROM Msvm_CollectedVirtualSystems WHERE Member = 'Msvm_ComputerSystem.CreationClassName=\"Msvm_ComputerSystem\",Name=\"" + VM1 + "\"'"));
        }

        [Fact]
        public void DestroySnapshotAndGroupCleanupUndoABackupThatStoppedAfterTheCheckpoint()
        {
            // A crash-consistent checkpoint is undone without any reference points. Destroying it
            // empties both the collection path and the recovery snapshot id.
            string checkpoint = Checkpoint(Targets("full"), 2, "full"), group = Vms(checkpoint)[0].VmGroupName, xml;
            Assert.True(proxy.RctDestroySnapshotForVMCollection(Client(checkpoint), log, true, out xml));
            Assert.True(Vms(xml).TrueForAll(vm => vm.SnapshotCollectionPath == "" && vm.RecoverySnapshotId == ""));
            Assert.Null(Snapshot(Vms(checkpoint)[0].RecoverySnapshotId));
            Assert.Empty(Query("SELECT * FROM Msvm_SnapshotCollection WHERE ElementName = '" + group + "'"));

            // Group cleanup gets the group name back through Client, since the destroy result is
            // passed on with it.
            Assert.True(proxy.RctVMGroupCleanup(log, true, Client(xml, group)));
            Assert.Empty(Query("SELECT * FROM Msvm_VirtualSystemCollection WHERE ElementName = '" + group + "'"));
            Assert.Empty(Query("SELECT * FROM Msvm_CollectedVirtualSystems WHERE Member = 'Msvm_ComputerSystem.CreationClassName=\"Msvm_ComputerSystem\",Name=\"" + VM1 + "\"'"));
            // A group on a node that cannot be reached is not removed.
            Assert.False(proxy.RctVMGroupCleanup(log, true, Client(xml, group, "NODE9")));
        }

        [Fact]
        public void CleanupStaleSnapshotEntriesRemovesTheBackupGroupsLeftOnAHostOrTheCluster()
        {
            // NODE1's stale backup groups and snapshots go, leaving only the Web Farm collection
            // with its single member. An unknown host fails.
            Assert.True(proxy.RCTCleanupStaleSnapshotEntries("NODE1", false, log, true));
            Assert.False(proxy.RCTCleanupStaleSnapshotEntries("NODE9", false, log, true));
            Assert.Equal(new[] { "Web Farm" }, Query("SELECT * FROM Msvm_VirtualSystemCollection").Select(g => (string)g["ElementName"]));
            Assert.Single(Query("SELECT * FROM Msvm_CollectedVirtualSystems"));
            Assert.Empty(Query("SELECT * FROM Msvm_SnapshotCollection"));
            Assert.Null(Snapshot("3C2B1A09-8F7E-4D6C-9B5A-0F1E2D3C4B03"));

            // On the cluster both nodes work on the cluster's namespace (GetWMINameSpace) at once; one may fail on what the other removed.
            proxy.RCTCleanupStaleSnapshotEntries("CLUSTER1", true, log, true);
            // Each of the four classes is checked in the cluster's namespace rather than NODE1's
            // default one.
            foreach (string cls in new[] { "Msvm_VirtualSystemCollection", "Msvm_CollectedVirtualSystems", "Msvm_SnapshotCollection", "Msvm_VirtualSystemSettingData" })
                Assert.Empty(Query("SELECT * FROM " + cls, @"\\CLUSTER1\root\HyperVCluster\v2"));
        }

        [Fact]
        public void DestroyRctIdsRemovesTheReferencePointsThatTheRctIdsName()
        {
            // An incremental checkpoint whose result carries VM1's RCT ids naming LastPoint, while
            // VM2 has none.
            string input = Client(Checkpoint(Targets("incremental"), 2, "incremental")), xml;
            Assert.True(proxy.RCTDestroyRctIds(input, log, true, out xml));
            // The result is the input unchanged, and every reference point and its link is gone,
            // VM1's earlier one included.
            Assert.Equal(input, xml);
            Assert.Empty(Query("SELECT * FROM Msvm_VirtualSystemReferencePoint"));
            Assert.Empty(Query("SELECT * FROM Msvm_ReferencePointOfVirtualSystem"));
            // On a node that cannot be reached the reference points cannot be looked up.
            Assert.False(proxy.RCTDestroyRctIds(Client(input, null, "NODE9"), log, true, out xml));
        }
    }
}
