/*
 * Checks ObjHypervBrowse.GetVMsForBrowse, which gives a host's or a cluster's VMs as XML, by
 * deserializing the result and comparing names, WMI paths, owners, disk paths, version buckets and
 * storage kinds. Each test gets its own Repository. Edit rewrites that repository's file as text
 * before a browse, and later browses see the change. That is how the version, storage and
 * cluster-membership rules are driven. The VM1 to VM5 identifiers used as GUIDs come from the
 * RepositoryVms base.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RENRILIO.FENDABEX.WMI.Virtualization;
using RENRILIO.FENDABEX.XML.Serialization;
using Xunit;

namespace WinClusterSvc.Tests
{
    public class ObjHypervBrowseTests : RepositoryVms, IDisposable
    {
        private readonly Repository repository = new Repository();

        public void Dispose()
        {
            repository.Dispose();
        }

        /// <summary>
        /// Runs the browse with its log in the test folder and fails the test at once if the call
        /// reports failure. It then turns the XML into HypervVm objects.
        /// </summary>
        private List<HypervVm> Browse(string hostName)
        {
            string xml;
            Assert.True(new ObjHypervBrowse().GetVMsForBrowse(hostName, Path.Combine(repository.Folder, "browse.log"), out xml, true));
            return XMLSerialization.DeserializeHyperVVms(xml);
        }

        /// <summary>
        /// Asserting the old text first makes a mistyped search string fail the test instead of
        /// silently leaving the data unchanged. Replace changes every occurrence, not only the
        /// first.
        /// </summary>
        private void Edit(string from, string to)
        {
            string text = File.ReadAllText(repository.File);
            Assert.Contains(from, text);
            File.WriteAllText(repository.File, text.Replace(from, to));
        }

        [Fact]
        public void GetVMsForBrowseListsTheHostsOrTheClustersVMs()
        {
            // A host browse: NODE1 holds VM1 and VM2, and each Path is the Msvm_ComputerSystem
            // object path in that host's root\virtualization\v2 namespace.
            List<HypervVm> vms = Browse("NODE1");
            Assert.Equal(new[] { "VM1", "VM2" }, vms.ConvertAll(vm => vm.VmName));
            Assert.Equal(@"\\NODE1\root\virtualization\v2:Msvm_ComputerSystem.CreationClassName=""Msvm_ComputerSystem"",Name=""" + VM1 + @"""", vms[0].Path);
            Assert.Equal("NODE1", vms[0].OwnerNodeName);
            Assert.Equal("/srv/vms/VM1", vms[0].ExternalDataRoot);
            Assert.Equal(new[] { @"\srv\vms\VM1\Virtual Hard Disks\VM1.vhdx", @"\srv\vms\VM1\Virtual Hard Disks\VM1-data.vhdx" },
                vms[0].VhdList.ConvertAll(vhd => vhd.VhdFilePath));
            Assert.Equal(new[] { @"\srv\vms\VM2\Virtual Hard Disks\VM2.vhdx" }, vms[1].VhdList.ConvertAll(vhd => vhd.VhdFilePath));
            Assert.Equal(new[] { "8.2+", "8.0-8.1" }, vms.ConvertAll(vm => vm.VMVersion));
            Assert.Equal(new[] { "Local", "Local" }, vms.ConvertAll(vm => vm.VMStorage));

            // A cluster name gives the cluster's VMs, with owner node, CSV resource name and the
            // cluster volume path as data root.
            List<HypervVm> clusterVms = Browse("CLUSTER1");
            Assert.Equal(new[] { "VM3", "VM4", "VM5" }, clusterVms.ConvertAll(vm => vm.VmName));
            HypervVm clustered = clusterVms[0];
            Assert.Equal(new[] { "VM3", VM3, "NODE1", "Virtual Machine VM3", "8.2+", @"C:\ClusterStorage\Volume1\VM3", "CSV" },
                new[] { clustered.VmName, clustered.VmGuidName, clustered.OwnerNodeName, clustered.CsvResourceName, clustered.VMVersion, clustered.ExternalDataRoot, clustered.VMStorage });
            Assert.Equal(@"C:\ClusterStorage\Volume1\VM3\Virtual Hard Disks\VM3.vhdx", Assert.Single(clustered.VhdList).VhdFilePath);

            string none;
            // An unknown host gives false and sets the out XML to an empty string, not null.
            Assert.False(new ObjHypervBrowse().GetVMsForBrowse("NODE9", "", out none, false));
            Assert.Equal(string.Empty, none);
        }

        [Fact]
        public void VersionsAreBucketedAt8And82()
        {
            // VM1 moves from 9.0 to exactly 8.2 and VM2 from 8.0 to 7.9, and the cluster VM's
            // numeric VmVersion changes. As a result, 8.2 still counts as 8.2+, 7.9 falls to
            // pre-8.0, and the cluster VM lands in 8.0-8.1.
            Edit(@"<property name=""Version"" type=""string"" value=""9.0"" />", @"<property name=""Version"" type=""string"" value=""8.2"" />");
            Edit(@"<property name=""Version"" type=""string"" value=""8.0"" />", @"<property name=""Version"" type=""string"" value=""7.9"" />");
            Edit(@"<property name=""VmVersion"" type=""uint32"" value=""2304"" />", @"<property name=""VmVersion"" type=""uint32"" value=""2049"" />");

            Assert.Equal(new[] { "8.2+", "pre-8.0" }, Browse("NODE1").ConvertAll(vm => vm.VMVersion));
            Assert.Equal("8.0-8.1", Browse("CLUSTER1")[0].VMVersion);
        }

        [Fact]
        public void StorageIsCsvOnADriveSmbOnAShareAndLocalOtherwise()
        {
            // A C:\ClusterStorage path reads as CSV and a UNC share path as SMB. Moving VM3 to
            // D:\VMs makes it Local, so a drive letter alone does not mean CSV.
            Edit(@"value=""/srv/vms/VM1"" />", @"value=""C:\ClusterStorage\Volume1\VM1"" />");
            Edit(@"value=""/srv/vms/VM2"" />", @"value=""\\SOFS1\VMStore\VM2"" />");
            Edit(@"value=""C:\ClusterStorage\Volume1\VM3"" />", @"value=""D:\VMs\VM3"" />");

            Assert.Equal(new[] { "CSV", "SMB" }, Browse("NODE1").ConvertAll(vm => vm.VMStorage));
            Assert.Equal("Local", Browse("CLUSTER1")[0].VMStorage);
        }

        [Fact]
        public void OnlyTheClustersVMsAreLeftOutOfTheHostsList()
        {
            // Once every Virtual Machine Configuration value is renamed, VM3 is no longer held
            // back as a cluster VM and joins NODE1's host list.
            Edit(@"value=""Virtual Machine Configuration"" />", @"value=""Virtual Machine Configuration Removed"" />");

            Assert.Equal(new[] { "VM1", "VM2", "VM3" }, Browse("NODE1").ConvertAll(vm => vm.VmName));
        }
    }
}
