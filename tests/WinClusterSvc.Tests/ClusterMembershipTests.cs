/*
 * Exercises the ObjHypervProxy jobs that add VMs to the cluster, remove them from it, move them
 * and delete them from Hyper-V, each against a per-test Repository. The constructor rewrites that
 * repository's file so that the VM folders lie under the test folder, and it creates the disk
 * files there. Each test builds its input with Vm and Xml as a serialized HypervVm list and reads
 * the proxy's out lists back with Names. Roles and HostVms then summarise the resulting state as
 * sorted strings from WQL queries, so the asserts compare plain arrays, and the disks are checked
 * as real files. xUnit builds a new instance for each fact, so every test starts from its own
 * repository and disks, which Dispose releases.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.HypervProxy;
using RENRILIO.FENDABEX.PowerShell.HypervProxy;
using RENRILIO.FENDABEX.WMI.Virtualization;
using RENRILIO.FENDABEX.XML.Serialization;
using Xunit;

namespace WinClusterSvc.Tests
{
    /// <summary>
    /// The jobs of ObjHypervProxy that add VMs to the cluster, move them, take them out of it and remove
    /// them (with their drives) from Hyper-V. VM1 and VM2 are NODE1's own VMs, VM3 is a role on NODE1,
    /// VM4 and VM5 are roles on NODE2; VM9 is nowhere.
    /// </summary>
    public class ClusterMembershipTests : RepositoryVms, IDisposable
    {
        /// <summary>
        /// These paths are relative to root. Index 0 and 1 are VM1's system and data drives, 2 is
        /// VM2's drive, 3 is the template and 4 and 5 belong to VM4 and VM5. The tests pick disks
        /// by these indexes, for example Take(3) for the three disks that purging renames.
        /// </summary>
        private static readonly string[] Disks = { @"VM1\Virtual Hard Disks\VM1.vhdx", @"VM1\Virtual Hard Disks\VM1-data.vhdx", @"VM2\Virtual Hard Disks\VM2.vhdx", @"Templates\WS2016-base.vhdx",
            @"VM4\Virtual Hard Disks\VM4.vhdx", @"VM5\Virtual Hard Disks\VM5.vhdx" };
        private readonly Repository repository = new Repository();
        private readonly ObjHypervProxy proxy = new ObjHypervProxy();
        private readonly string log, root;

        public ClusterMembershipTests()
        {
            // Every proxy call in the tests writes to this log inside the repository folder.
            log = Path.Combine(repository.Folder, "cluster.log");
            // The VMs' folders (but VM3's) are under the test's folder, written as a rooted path with backslashes, and their disks are files.
            root = repository.Folder.Replace('/', '\\');
            // Three folder prefixes in the repository file are swapped for paths under root. For
            // example, VM4's cluster shared volume folder becomes root\VM4, so removing, renaming
            // or checking a VM's disk acts on the files created below.
            File.WriteAllText(repository.File, File.ReadAllText(repository.File).Replace(@"\srv\vms", root)
                .Replace(@"C:\ClusterStorage\Volume1\VM4", root + @"\VM4").Replace(@"\\SOFS1\VMStore\VM5", root + @"\VM5"));
            foreach (string disk in Disks.Select(Disk))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(disk));
                // Each disk's content is its own full path, which gives every file distinct,
                // non-empty content.
                File.WriteAllText(disk, disk);
            }
            ConfigData.ConfigInit();
        }

        public void Dispose()
        {
            repository.Dispose();
        }

        /// <summary>
        /// The parts are joined with a backslash rather than Path.Combine, so the result matches
        /// the backslash spelling written into the repository; test asserts compare it with stored
        /// HostResource and OriginalVhdFilePath values by exact string.
        /// </summary>
        private string Disk(string path)
        {
            return root + @"\" + path;
        }

        private static HypervVm Vm(string name, string guid)
        {
            // Every VM is given NODE1 as its owner, even VM4 and VM5, whose roles are on NODE2.
            return new HypervVm { VmName = name, VmGuidName = guid, OwnerNodeName = "NODE1" };
        }

        private static string Xml(params HypervVm[] vms)
        {
            return XMLSerialization.SerializeHypervVMList(vms.ToList());
        }

        private static string[] Names(string xml)
        {
            return XMLSerialization.DeserializeHyperVVms(xml).Select(vm => vm.VmName).ToArray();
        }

        // The cluster's VM roles as "name owner resource-count".
        private static string[] Roles()
        {
            // Counts each role's resources with a second query on OwnerGroup. A role with two
            // resources owned by NODE1 gives "VM3 NODE1 2", and the sort makes the order
            // independent of the repository.
            return RctBackupTests.Query("SELECT * FROM MSCluster_ResourceGroup WHERE GroupType = 111", @"\\CLUSTER1\root\MSCluster").Select(g => g["Name"] + " " + g["OwnerNode"]
                + " " + RctBackupTests.Query("SELECT * FROM MSCluster_Resource WHERE OwnerGroup = '" + g["Name"] + "'", @"\\CLUSTER1\root\MSCluster").Count).OrderBy(r => r).ToArray();
        }

        private static string[] HostVms(string host)
        {
            // Lists the ElementName of every VM in the host's virtualization namespace, sorted, so
            // an empty array means the host has no VM left.
            return RctBackupTests.Query("SELECT * FROM Msvm_ComputerSystem", @"\\" + host + @"\root\virtualization\v2").Select(vm => (string)vm["ElementName"]).OrderBy(n => n).ToArray();
        }

        private static int StatusCode(string status)
        {
            return ((StatusInfo)new XmlSerializer(typeof(StatusInfo)).Deserialize(new StringReader(status))).StatusCode;
        }

        [Fact]
        public void AddToClusterMakesRolesNamedByTheRestoreAndListsTheFailedOrTheAddedVMs()
        {
            string failed, added;
            HypervVm redirected = Vm("VM1", VM1), grouped = Vm("VM2", VM2);
            redirected.IsRedirectedRestore = true;
            grouped.CsvGroupName = "Web";
            // VM9 has no VM, so it comes back in failed while the call still returns true. The
            // redirected restore of VM1 becomes a role named Garladex_VM1, as the expected roles
            // show.
            Assert.True(proxy.AddToCluster("NODE1", Xml(redirected, Vm("VM9", VM9)), log, out failed, false));
            Assert.Equal(new[] { "VM9" }, Names(failed));
            // Here the out list holds the added VMs instead. VM2, which has a CsvGroupName, gets a
            // role named Web rather than VM2.
            Assert.True(proxy.AddVMToCluster(Xml(grouped, Vm("VM9", VM9)), log, out added, false));
            Assert.Equal(new[] { "VM2" }, Names(added));
            Assert.Equal(new[] { "Garladex_VM1 NODE1 2", "VM3 NODE1 2", "VM4 NODE2 2", "VM5 NODE2 2", "Web NODE1 2" }, Roles());
        }

        [Fact]
        public void RemoveFromClusterRemovesTheRolesAndListsTheFailedOrTheRemovedVMs()
        {
            string failed, removed;
            // VM9's role does not exist, so it is reported in failed while VM3's role is removed.
            Assert.True(proxy.RemoveFromCluster("NODE1", Xml(Vm("VM3", VM3), Vm("VM9", VM9)), log, out failed, false));
            Assert.Equal(new[] { "VM9" }, Names(failed));
            Assert.True(proxy.RemoveVMFromCluster(Xml(Vm("VM4", VM4), Vm("VM9", VM9)), log, out removed, false));
            Assert.Equal(new[] { "VM4" }, Names(removed));
            // Only VM5's role is left, because VM3 and VM4 were taken out of the cluster just
            // above.
            Assert.Equal(new[] { "VM5 NODE2 2" }, Roles());
            // The VMs stay on their hosts.
            Assert.Equal(new[] { "VM1", "VM2", "VM3" }, HostVms("NODE1"));
            Assert.Equal(new[] { "VM4", "VM5" }, HostVms("NODE2"));
        }

        [Fact]
        public void MoveVMstoClusterNodeMovesTheRolesWithTheirVMsAndListsTheMovedVMs()
        {
            string moved;
            Assert.True(proxy.MoveVMstoClusterNode("NODE1", Xml(Vm("VM4", VM4), Vm("VM5", VM5)), log, out moved, false));
            Assert.Equal(new[] { "VM4", "VM5" }, Names(moved));
            // All three roles now name NODE1 as their owner, and the next two asserts show the VMs
            // themselves moved from NODE2 as well.
            Assert.Equal(new[] { "VM3 NODE1 2", "VM4 NODE1 2", "VM5 NODE1 2" }, Roles());
            Assert.Equal(new[] { "VM1", "VM2", "VM3", "VM4", "VM5" }, HostVms("NODE1"));
            Assert.Empty(HostVms("NODE2"));

            // Moving to an unknown node still returns true, but moved is empty and VM3's role
            // keeps NODE1 as its owner.
            Assert.True(proxy.MoveVMstoClusterNode("NODE9", Xml(Vm("VM3", VM3)), log, out moved, false));
            Assert.Empty(Names(moved));
            Assert.Equal("VM3 NODE1 2", Roles()[0]);
        }

        [Fact]
        public void RemoveVMfromHyperVRemovesTheVMsButNotTheirDisks()
        {
            Assert.True(proxy.RemoveVMfromHyperV(Xml(Vm("VM1", VM1), Vm("VM2", VM2)), log, false));
            Assert.Equal(new[] { "VM3" }, HostVms("NODE1"));
            // Removing the VMs from Hyper-V leaves every disk file in place, including the drives
            // of VM1 and VM2.
            Assert.True(Disks.Select(Disk).All(File.Exists));
            // VM9's failure is not hidden by VM3's removal after it.
            Assert.False(proxy.RemoveVMfromHyperV(Xml(Vm("VM9", VM9), Vm("VM3", VM3)), log, false));
            Assert.Empty(HostVms("NODE1"));
        }

        [Fact]
        public void RemoveVHDfromHypervVMStopsTheVMAndRemovesTheDrive()
        {
            // Takes out the drive at SCSI controller 0, location 1, which is VM1's data disk, so
            // only the system disk at Disks[0] remains attached.
            Assert.True(proxy.RemoveVHDfromHypervVM("NODE1", VM1, "VM1", "SCSI", "0", "1", log, false));
            // The LIKE pattern matches the storage settings whose InstanceID starts with
            // Microsoft: and VM1's guid, so it picks only VM1's drives.
            Assert.Equal(new[] { Disk(Disks[0]) }, RctBackupTests.Query("SELECT * FROM Msvm_StorageAllocationSettingData WHERE InstanceID LIKE 'Microsoft:" + VM1 + "%'")
                .Select(d => ((string[])d["HostResource"])[0]));
            // EnabledState 3 is CIM's Disabled state, which shows that the VM was stopped before
            // the drive was removed.
            Assert.Single(RctBackupTests.Query("SELECT * FROM Msvm_ComputerSystem WHERE Name = '" + VM1 + "' AND EnabledState = 3"));
            // Only the drive goes away; the data disk's file stays on disk.
            Assert.True(File.Exists(Disk(Disks[1])));
            // VM9 does not exist, so the job fails and returns false.
            Assert.False(proxy.RemoveVHDfromHypervVM("NODE1", VM9, "VM9", "SCSI", "0", "0", log, false));
        }

        [Fact]
        public void PurgeVMFromClusterRemovesTheVMsAndRenamesTheirDisks()
        {
            string purged, status;
            Assert.True(proxy.PurgeVMFromCluster(Xml(Vm("VM1", VM1), Vm("VM2", VM2), Vm("VM9", VM9)), log, out purged, out status, false));
            // VM9 is on no node, which leaves nothing to purge.
            Assert.Equal(new[] { "VM1", "VM2", "VM9" }, Names(purged));
            Assert.Equal(0, StatusCode(status));
            Assert.Equal(new[] { "VM3" }, HostVms("NODE1"));
            // The regex strips the prefix, so a name like prerestore_ab12cd34.tmp_VM1.vhdx gives
            // VM1.vhdx. An ordinal sort puts VM1-data.vhdx first because '-' comes before '.'.
            Assert.Equal(new[] { "VM1-data.vhdx", "VM1.vhdx", "VM2.vhdx" }, Directory.GetFiles(repository.Folder, "prerestore_*", SearchOption.AllDirectories)
                .Select(f => Regex.Replace(Path.GetFileName(f), @"^prerestore_\w{8}\.\w{3}_", "")).OrderBy(n => n, StringComparer.Ordinal));
            // None of the first three original paths exists any longer, because each was renamed
            // rather than copied.
            Assert.DoesNotContain(Disks.Take(3).Select(Disk), File.Exists);
        }

        [Fact]
        public void PurgeVMFromClusterExRenamesTheTopDiskOfEachChainAndHandsOnTheRenames()
        {
            string purged, status, renamed;
            // VM1 without its drives has no disk to rename.
            HypervPSRestore drives = new HypervPSRestore();
            drives.HypervPSInterface();
            // Removes both of VM1's drives, at locations 0 and 1 of SCSI controller 0, before the
            // purge.
            Assert.True(drives.RemoveVHD("NODE1", "VM1", "SCSI", "0", "0") && drives.RemoveVHD("NODE1", "VM1", "SCSI", "0", "1"));
            Assert.True(proxy.PurgeVMFromClusterEx(Xml(Vm("VM9", VM9), Vm("VM2", VM2), Vm("VM1", VM1)), log, out purged, out status, false, out renamed, true));
            // The purged list and RenamedVhdList below keep the input order, with VM9 first.
            Assert.Equal(new[] { "VM9", "VM2", "VM1" }, Names(purged));
            Assert.Equal(0, StatusCode(status));
            Assert.Equal(new[] { "VM3" }, HostVms("NODE1"));
            // An entry per VM: VM2's maps its disk; its parent disk and VM1's disks keep their names.
            HypervSvcInterop interop = XMLSerialization.DeserializeHyperVInteropInfo(renamed);
            Assert.Equal(new[] { VM9, VM2, VM1 }, interop.RenamedVhdList.Select(v => v.VmGuid));
            PreReleaseVhdInfo vhds = interop.GetVhdList(VM2);
            Assert.Equal(new[] { Disk(Disks[2]) }, vhds.PrerestoreMapping.Select(m => m.OriginalVhdFilePath));
            Assert.Empty(interop.GetVhdList(VM1).PrerestoreMapping);
            // VM1's system disk keeps its name because it was detached before the purge.
            Assert.True(File.Exists(Disk(Disks[0])));
            // Each mapping's renamed file exists and its original path is gone, so the files were
            // moved and not copied.
            Assert.True(vhds.PrerestoreMapping.TrueForAll(m => File.Exists(m.RenamedVhdFilePath) && !File.Exists(m.OriginalVhdFilePath)));
            // The template at Disks[3] keeps its name, because only the top disk of each chain is
            // renamed.
            Assert.True(File.Exists(Disk(Disks[3])));
        }
    }
}
