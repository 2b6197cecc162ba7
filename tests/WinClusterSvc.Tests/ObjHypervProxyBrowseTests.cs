/*
 * Drives ObjHypervProxy through its browse, backup-preparation, incremental-flag, client-check,
 * CSV-ownership and restore-path calls against a per-test Repository, as the service would. Most
 * calls take and return VM lists as XML. Vms builds the inputs, while Guids or
 * DeserializeHyperVVms read the results, so assertions compare GUIDs in the order returned. xUnit
 * builds a fresh instance per test, so the constructor's configuration calls run before every
 * test. Every call logs to proxy.log in that test's folder.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Management;
using RENRILIO.FENDABEX.HypervProxy;
using RENRILIO.FENDABEX.WMI.Virtualization;
using RENRILIO.FENDABEX.XML.Serialization;
using Xunit;

namespace WinClusterSvc.Tests
{
    /// <summary>The browse and backup-preparation jobs of ObjHypervProxy, as the service starts it.</summary>
    public class ObjHypervProxyBrowseTests : RepositoryVms, IDisposable
    {
        private readonly Repository repository = new Repository();
        /// <summary>
        /// One proxy per test; all calls within a test go through this same instance.
        /// </summary>
        private readonly ObjHypervProxy proxy = new ObjHypervProxy();
        /// <summary>
        /// Set in the constructor to proxy.log inside the test folder and passed to every call that
        /// takes a log path.
        /// </summary>
        private readonly string log;

        public ObjHypervProxyBrowseTests()
        {
            log = Path.Combine(repository.Folder, "proxy.log");
            // Runs for every test, so each test starts after ConfigInit and SetWMIStringlocale
            // have both run.
            ConfigData.ConfigInit();
            ConfigData.SetWMIStringlocale();
        }

        public void Dispose()
        {
            repository.Dispose();
        }

        // VM-list XML of (name, GUID, owner node) triples.
        private static string Vms(params string[] nameGuidOwner)
        {
            List<HypervVm> vms = new List<HypervVm>();
            // Steps by three, so Vms("VM4", VM4, "") gives one VM with an empty owner and Vms() an
            // empty list. An argument count that is not a multiple of three throws
            // IndexOutOfRangeException on the last partial triple.
            for (int i = 0; i < nameGuidOwner.Length; i += 3)
            {
                vms.Add(new HypervVm { VmName = nameGuidOwner[i], VmGuidName = nameGuidOwner[i + 1], OwnerNodeName = nameGuidOwner[i + 2] });
            }
            return XMLSerialization.SerializeHypervVMList(vms);
        }

        private static List<string> Guids(string xml)
        {
            // Keeps only each returned VM's GUID, in result order, so a comparison checks both
            // which VMs came back and their order.
            return XMLSerialization.DeserializeHyperVVms(xml).ConvertAll(vm => vm.VmGuidName);
        }

        [Fact]
        public void GetObjInfoNamesTheObject()
        {
            // The text is a fixed prefix followed by the proxy's full type name.
            Assert.Equal("Object Info: RENRILIO.FENDABEX.HypervProxy.ObjHypervProxy", proxy.GetObjInfo());
        }

        [Fact]
        public void GetClusterVMsGivesTheClusterVMsWithDetailsFromTheirOwners()
        {
            string xml;
            // ShowAll with no node filter gives VM3, VM4 and VM5, with FQDN, configuration file
            // and first disk size filled in from their owner nodes.
            Assert.True(proxy.GetClusterVMs("CLUSTER1", "", true, VmBrowseType.ShowAll, "", out xml, log, true, false));
            List<HypervVm> vms = XMLSerialization.DeserializeHyperVVms(xml);
            Assert.Equal(new[] { VM3, VM4, VM5 }, vms.ConvertAll(vm => vm.VmGuidName));
            Assert.Equal(new[] { "VM3", "NODE1", "vm3.corp.example", @"C:\ClusterStorage\Volume1\VM3\Virtual Machines\" + VM3 + ".vmcx" },
                new[] { vms[0].VmName, vms[0].OwnerNodeName, vms[0].FQDN, vms[0].ConfigXmlFile });
            Assert.Equal(new ulong[] { 85899345920, 53687091200, 32212254720 }, vms.ConvertAll(vm => vm.VhdList[0].Size));
            // VM3 and VM4 are on CSV and VM5 on SMB; the SMB checks below rely on this split.
            Assert.Equal(new[] { "CSV", "CSV", "SMB" }, vms.ConvertAll(vm => vm.VMStorage));

            // The node argument narrows the list to VMs that node owns, and ShowSMB to SMB
            // storage, which together leave VM5.
            Assert.True(proxy.GetClusterVMs("CLUSTER1", "NODE2", false, VmBrowseType.ShowSMB, "", out xml, log, false, false));
            Assert.Equal(new[] { VM5 }, Guids(xml));
            // NODE1 owns none of the SMB VMs.
            Assert.True(proxy.GetClusterVMs("CLUSTER1", "NODE1", false, VmBrowseType.ShowSMB, "", out xml, log, false, false));
            // A filter that matches nothing still returns true, with an empty list.
            Assert.Empty(Guids(xml));
        }

        [Fact]
        public void GetProxyVmsForBrowseFiltersTheClusterVMsByStorage()
        {
            string xml;
            // The same storage split as GetClusterVMs applies: ShowCSV keeps VM3 and VM4, and
            // ShowSMB keeps VM5.
            Assert.True(proxy.GetProxyVmsForBrowse("CLUSTER1", VmBrowseType.ShowAll, log, out xml, true));
            Assert.Equal(new[] { VM3, VM4, VM5 }, Guids(xml));
            Assert.True(proxy.GetProxyVmsForBrowse("CLUSTER1", VmBrowseType.ShowCSV, log, out xml, true));
            Assert.Equal(new[] { VM3, VM4 }, Guids(xml));
            // The second CSV VM, VM4, has a group named after the VM, the resource "Virtual
            // Machine VM4" and NODE2 as owner.
            HypervVm csv = XMLSerialization.DeserializeHyperVVms(xml)[1];
            Assert.Equal(new[] { VM4, "VM4", "NODE2", "Virtual Machine VM4" }, new[] { csv.VmGuidName, csv.CsvGroupName, csv.OwnerNodeName, csv.CsvResourceName });
            Assert.True(proxy.GetProxyVmsForBrowse("CLUSTER1", VmBrowseType.ShowSMB, log, out xml, true));
            Assert.Equal(new[] { VM5 }, Guids(xml));

            // Without the failover cluster's WMI namespace this machine is no cluster node.
            using (Repository standalone = new Repository())
            {
                // A second repository is opened while the test's own one is still alive, and only
                // its file loses root\MSCluster. The call then fails and leaves the XML empty.
                File.WriteAllText(standalone.File, File.ReadAllText(standalone.File).Replace(@"""root\MSCluster""", @"""root\NoCluster"""));
                Assert.False(proxy.GetProxyVmsForBrowse("CLUSTER1", VmBrowseType.ShowAll, log, out xml, true));
                Assert.Equal("", xml);
            }
        }

        [Fact]
        public void GetTargetVMsForRCTQueriesTheRequestedVMsOnTheirOwnersAndPicksTheWmiNamespace()
        {
            string xml, merging;
            // The request names VM1 only by GUID and VM2 only by name, and adds an unknown VM9.
            // VM1 and VM2 are found either way, and VM9 is dropped without failing the call.
            Assert.True(proxy.GetTargetVMsForRCT("NODE1", true, VmBrowseType.ShowAll, Vms("", VM1, "", "VM2", "", "", "VM9", VM9, "NODE1"), out xml, log, true, false, out merging));
            List<HypervVm> vms = XMLSerialization.DeserializeHyperVVms(xml);
            Assert.Equal(new[] { VM1, VM2 }, vms.ConvertAll(vm => vm.VmGuidName));
            // ConfigXmlFile is the data root with \Virtual Machines\<GUID>.vmcx appended, keeping
            // the root's forward slashes. The merging output is the string "false".
            Assert.Equal(new[] { "VM1", "NODE1", "vm1.corp.example", @"/srv/vms/VM1\Virtual Machines\" + VM1 + ".vmcx", "false" },
                new[] { vms[0].VmName, vms[0].OwnerNodeName, vms[0].FQDN, vms[0].ConfigXmlFile, merging });
            Assert.Equal(2, vms[0].VmVhdMapList.Count);
            Assert.Equal(new[] { "Local", "Local" }, vms.ConvertAll(vm => vm.VMStorage));
            // VM2's checkpoint configuration appears among its files, and the log must not hold
            // the snapshot-file error.
            Assert.Contains(@"/srv/vms/VM2\Snapshots\3C2B1A09-8F7E-4D6C-9B5A-0F1E2D3C4B03.vmcx", vms[1].ConfigFilesList.ConvertAll(f => f.FilePathName));
            Assert.DoesNotContain("Error in getting the Snapshot files", File.ReadAllText(log));
            // Checked right after the host call: for NODE1 the namespace is that host's own
            // root\virtualization\v2.
            Assert.Equal(@"\\NODE1\root\virtualization\v2", proxy.GetWMINameSpace("NODE1"));

            // An empty VM list means every cluster VM that passes the CSV filter. Their order is
            // not fixed here, hence the sorted comparison and the lookup by owner.
            Assert.True(proxy.GetTargetVMsForRCT("CLUSTER1", true, VmBrowseType.ShowCSV, "", out xml, log, false, false, out merging));
            HypervVm vm4 = XMLSerialization.DeserializeHyperVVms(xml).Single(vm => vm.OwnerNodeName == "NODE2");
            Assert.Equal(new[] { VM3, VM4 }, Guids(xml).OrderBy(g => g));
            Assert.Equal(new[] { VM4, "NODE2", @"C:\ClusterStorage\Volume1\VM4", "8.2+" }, new[] { vm4.VmGuidName, vm4.OwnerNodeName, vm4.ExternalDataRoot, vm4.VMVersion });
            // Checked after the cluster call: for NODE2 the namespace is the cluster's
            // root\HyperVCluster\v2, not the node's own.
            Assert.Equal(@"\\CLUSTER1\root\HyperVCluster\v2", proxy.GetWMINameSpace("NODE2"));

            // An unknown host fails, and so does a list whose only VM is unknown, which also
            // leaves the XML empty.
            Assert.False(proxy.GetTargetVMsForRCT("NODE9", true, VmBrowseType.ShowAll, "", out xml, log, false, false, out merging));
            Assert.False(proxy.GetTargetVMsForRCT("NODE1", true, VmBrowseType.ShowAll, Vms("VM9", VM9, "NODE1"), out xml, log, false, false, out merging));
            Assert.Equal("", xml);
        }

        [Fact]
        public void PrepareVmsForBackupSetsTheFlagOfTheRequestedClusterVMs()
        {
            string xml;
            // VM4 is given without an owner and VM9 is unknown. Only VM4 returns, with owner,
            // group and configuration file filled in and, with the third argument true,
            // EnableIncremental set.
            Assert.True(proxy.PrepareVmsForBackup("CLUSTER1", Vms("VM4", VM4, "", "VM9", VM9, ""), true, log, out xml, true, false));
            HypervVm vm4 = Assert.Single(XMLSerialization.DeserializeHyperVVms(xml));
            Assert.Equal(new[] { VM4, "NODE2", "VM4", @"C:\ClusterStorage\Volume1\VM4\Virtual Machines\" + VM4 + ".vmcx" },
                new[] { vm4.VmGuidName, vm4.OwnerNodeName, vm4.CsvGroupName, vm4.ConfigXmlFile });
            Assert.True(vm4.EnableIncremental);
            Assert.Equal(53687091200UL, vm4.VhdList[0].Size);
            // Reading the flag back from NODE2 shows it was stored, not only reported in the
            // result.
            Assert.True(proxy.GetIncrementalFlagForCluster(Vms("VM4", VM4, "NODE2"), out xml, log, false));
            Assert.True(XMLSerialization.DeserializeHyperVVms(xml)[0].EnableIncremental);

            // An empty list with false gives all three cluster VMs, each with the flag cleared.
            Assert.True(proxy.PrepareVmsForBackup("CLUSTER1", "", false, log, out xml, false, false));
            Assert.Equal(new[] { VM3, VM4, VM5 }, Guids(xml));
            Assert.True(XMLSerialization.DeserializeHyperVVms(xml).TrueForAll(vm => !vm.EnableIncremental));
        }

        [Fact]
        public void IncrementalFlagIsSetReadAndResetOnEachOwnerNode()
        {
            string xml;
            // VM9 is placed on NODE9, which is not found, yet the calls below still succeed for
            // the other VMs.
            string vms = Vms("VM1", VM1, "NODE1", "VM4", VM4, "NODE2", "VM9", VM9, "NODE9");
            // A list whose only VM is unknown on its node succeeds with an empty result.
            Assert.True(proxy.SetIncrementalFlagForCluster(Vms("VM9", VM9, "NODE1"), out xml, true, log, true));
            Assert.Empty(Guids(xml));
            Assert.True(proxy.SetIncrementalFlagForCluster(vms, out xml, true, log, true));
            Assert.Equal(new[] { VM1, VM4 }, Guids(xml));
            Assert.True(XMLSerialization.DeserializeHyperVVms(xml).TrueForAll(vm => vm.EnableIncremental));

            // The read keeps input order and drops VM9: VM1 and VM4 were set above, while VM2
            // never was.
            Assert.True(proxy.GetIncrementalFlagForCluster(Vms("VM1", VM1, "NODE1", "VM2", VM2, "NODE1", "VM4", VM4, "NODE2", "VM9", VM9, "NODE1"), out xml, log, true));
            Assert.Equal(new[] { true, false, true }, XMLSerialization.DeserializeHyperVVms(xml).ConvertAll(vm => vm.EnableIncremental));

            // Reset returns the VMs it touched and clears the flag on each owner, as the read that
            // follows confirms.
            Assert.True(proxy.ResetIncrementalFlag(vms, log, out xml, true));
            Assert.Equal(new[] { VM1, VM4 }, Guids(xml));
            Assert.True(proxy.GetIncrementalFlagForCluster(vms, out xml, log, true));
            Assert.Equal(new[] { false, false }, XMLSerialization.DeserializeHyperVVms(xml).ConvertAll(vm => vm.EnableIncremental));
        }

        [Fact]
        public void CheckifClientinstalledWantsTheClientAndItsHypervPlugin()
        {
            // Only NODE1 passes; NODE2 and the unknown NODE9 both give false.
            Assert.True(proxy.CheckifClientinstalled("NODE1", log, true));
            Assert.False(proxy.CheckifClientinstalled("NODE2", log, true));
            Assert.False(proxy.CheckifClientinstalled("NODE9", log, true));
        }

        [Fact]
        public void ChangeCSVOwnershipMovesTheVolumeToTheNode()
        {
            // The move is read back through System.Management in NODE1's root\MSCluster namespace,
            // where the volume's OwnerNode is now NODE2. An unknown disk name fails.
            Assert.True(proxy.ChangeCSVOwnership("NODE2", log, "Cluster Disk 1", true));
            using (ManagementObject csv = new ManagementObject(@"\\NODE1\root\MSCluster:MSCluster_ClusterSharedVolume.Name=""Cluster Disk 1"""))
            {
                Assert.Equal("NODE2", csv["OwnerNode"]);
            }
            Assert.False(proxy.ChangeCSVOwnership("NODE2", log, "Cluster Disk 9", true));
        }

        [Fact]
        public void GetDefaultRestorePathGivesEachVMItsRestoreHostsDefaults()
        {
            string xml;
            // The result is not in input order. VM9, whose owner NODE9 is unknown, comes second
            // and still gets \srv\vms. VM4 on NODE2 gets the cluster volume as root and a
            // BaseVhdRoot beneath it.
            Assert.True(proxy.GetDefaultRestorePath(Vms("VM1", VM1, "NODE1", "VM4", VM4, "NODE2", "VM9", VM9, "NODE9"), out xml));
            List<HypervVm> vms = XMLSerialization.DeserializeHyperVVms(xml);
            Assert.Equal(new[] { VM1, VM9, VM4 }, vms.ConvertAll(vm => vm.VmGuidName));
            Assert.Equal(new[] { @"\srv\vms", @"\srv\vms", @"C:\ClusterStorage\Volume1" }, vms.ConvertAll(vm => vm.ExternalDataRoot));
            Assert.Equal(@"C:\ClusterStorage\Volume1\Virtual Hard Disks", vms[2].BaseVhdRoot);

            // No VMs gives true and an empty string rather than XML for an empty list.
            Assert.True(proxy.GetDefaultRestorePath(Vms(), out xml));
            Assert.Equal("", xml);
        }
    }
}
