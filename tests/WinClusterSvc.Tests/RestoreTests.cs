/*
 * Exercises ObjHypervProxy's restore operations on NODE1 against a per-test copy of the
 * repository. Each test builds VM configuration XML and placeholder disk files under that copy's
 * folder with Touch, RestoredVm and WithDataDisk. It passes the proxy XML arguments built by Vms,
 * Map and Xml. It then checks the outcome through WQL queries (Query, Vm, Related, Resources,
 * Disks, Snapshots) and by which files exist. xUnit makes a new instance for each test, so the
 * constructor and Dispose bracket every test with a fresh folder and environment variable, and the
 * assembly turns off parallel tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Xml.Linq;
using System.Xml.Serialization;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.HypervProxy;
using RENRILIO.FENDABEX.WMI.Virtualization;
using RENRILIO.FENDABEX.XML.Serialization;
using Xunit;

namespace WinClusterSvc.Tests
{
    /// <summary>
    /// The restore jobs of ObjHypervProxy on NODE1, with VM configuration files (the WMI stand-in's format,
    /// stubs/System.Management/Methods.Vsms.cs) and VHD files made in the test's Repository folder.
    /// </summary>
    public class RestoreTests : RepositoryVms, IDisposable
    {
        /// <summary>
        /// Ids of the VMs and snapshots the tests write into configuration files. VMR is the VM
        /// that RestoredVm writes, and UserSnapshot and RecoverySnapshot are its two snapshots. VMX
        /// and VMY are the VMs the PostRestore test derives from VMR's configuration.
        /// </summary>
        private const string VMX = "C0FFEE04-1D2E-4F30-8A41-5B6C7D8E9F10", VMR = "C0FFEE00-1D2E-4F30-8A41-5B6C7D8E9F10", UserSnapshot = "C0FFEE01-1D2E-4F30-8A41-5B6C7D8E9F10", RecoverySnapshot = "C0FFEE02-1D2E-4F30-8A41-5B6C7D8E9F10",
            VMY = "C0FFEE05-1D2E-4F30-8A41-5B6C7D8E9F10";
        /// <summary>
        /// Field initializers run before the constructor, so the repository folder exists and the
        /// environment variable is set before log and folder are derived from it.
        /// </summary>
        private readonly Repository repository = new Repository();
        private readonly ObjHypervProxy proxy = new ObjHypervProxy();
        private readonly string log, folder;

        public RestoreTests()
        {
            // The proxy's log lives in the temporary folder, so Dispose deletes it with everything
            // else, and the MergeVHDs test can read it back.
            log = Path.Combine(repository.Folder, "proxy.log");
            // Forces backslash separators so that every path F builds uses one separator style
            // throughout. Without this, a temp path with '/' would not compare equal to the paths
            // the proxy writes and the assertions expect.
            folder = repository.Folder.Replace('/', '\\');
            ConfigData.ConfigInit();
        }

        public void Dispose()
        {
            // Unsets the repository variable and deletes the folder with every configuration, disk
            // and log a test made.
            repository.Dispose();
        }

        /// <summary>
        /// Joins with a backslash, e.g. F(@"VMR\Snapshots") gives folder + @"\VMR\Snapshots";
        /// relative must not start with a separator.
        /// </summary>
        private string F(string relative)
        {
            return folder + @"\" + relative;
        }

        // A file with some content, in a folder made for it.
        private string Touch(string relative)
        {
            // WriteAllText does not create missing folders, so the parent is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(F(relative)));
            // The content is the relative path itself, which lets the merge test check
            // concatenated contents; for example, the base disk ends up holding "VM1\VM1.vhdx"
            // followed by "VM1\VM1_1.avhdx".
            File.WriteAllText(F(relative), relative);
            return F(relative);
        }

        // The VM VMR restored under VMR\: its configuration file VMR\Virtual Machines\configName (disk VMR.vhdx, a user snapshot
        // with disk VMR-S1.avhdx and a recovery snapshot, their files in VMR\snapshotFolder) and the files it names.
        private string RestoredVm(string configName, string snapshotFolder = "Snapshots")
        {
            // Both disks are created as files, so checks for the files a configuration names find
            // them.
            Touch(@"VMR\Virtual Hard Disks\VMR.vhdx");
            Touch(@"VMR\Virtual Hard Disks\VMR-S1.avhdx");
            // Builds one configuration for the given type and disk. A snapshot's configuration
            // (snapshotId given) has a snapshot_id and no snapshots list; the VM's own
            // configuration (snapshotId null) has the two-item list instead. XElement skips the
            // null children, so each variant leaves out the other's element.
            Func<string, string, string, XElement> config = (type, snapshotId, disk) => new XElement("configuration",
                new XElement("properties", new XElement("global_id", VMR), snapshotId == null ? null : new XElement("snapshot_id", snapshotId), new XElement("name", "VMR"),
                    new XElement("type", type), new XElement("version", "8.0"), new XElement("configuration_root", F("VMR")), new XElement("snapshot_root", F("VMR"))),
                new XElement("controller", new XAttribute("type", "SCSI"), new XElement("drive", new XAttribute("location", "0"), new XAttribute("path", disk))),
                new XElement("adapter", new XAttribute("name", "Network Adapter"), new XAttribute("switch", "LAN")),
                new XElement("reference_point", new XAttribute("id", "C0FFEE03-1D2E-4F30-8A41-5B6C7D8E9F10")),
                snapshotId != null ? null : new XElement("snapshots", new XElement("list", new XElement("size", new XAttribute("type", "integer"), 2),
                    new XElement("item0", UserSnapshot), new XElement("item1", RecoverySnapshot))));
            // The user snapshot names the differencing disk VMR-S1.avhdx and is saved as
            // <UserSnapshot>.xml under VMR\snapshotFolder.
            config("Microsoft:Hyper-V:Snapshot:Realized", UserSnapshot, F(@"VMR\Virtual Hard Disks\VMR-S1.avhdx")).Save(Touch(@"VMR\" + snapshotFolder + @"\" + UserSnapshot + ".xml"));
            // The recovery snapshot names the base disk; several tests check that only the user
            // snapshot survives a restore.
            config("Microsoft:Hyper-V:Snapshot:Recovery", RecoverySnapshot, F(@"VMR\Virtual Hard Disks\VMR.vhdx")).Save(Touch(@"VMR\" + snapshotFolder + @"\" + RecoverySnapshot + ".xml"));
            // Touch makes the folder and a placeholder file, which Save then overwrites with the
            // VM's own configuration.
            string file = Touch(@"VMR\Virtual Machines\" + configName);
            config("Microsoft:Hyper-V:System:Realized", null, F(@"VMR\Virtual Hard Disks\VMR.vhdx")).Save(file);
            return file;
        }

        // Gives the configuration file a second disk, VMR\Virtual Hard Disks\VMR-data.vhdx, at location 1 of its controller.
        private string WithDataDisk(string file)
        {
            XDocument config = XDocument.Load(file);
            // The second drive is appended after location 0, so it comes second in document order;
            // Names, which takes only the first drive, still reports VMR.vhdx.
            config.Root.Element("controller").Add(new XElement("drive", new XAttribute("location", "1"), new XAttribute("path", Touch(@"VMR\Virtual Hard Disks\VMR-data.vhdx"))));
            config.Save(file);
            return file;
        }

        private static string Vms(string name, string guid)
        {
            // Builds a one-VM list, e.g. Vms("VMR", VMR) for the VM that RestoredVm writes.
            return Vms(new HypervVm { VmName = name, VmGuidName = guid });
        }

        private static string Vms(params HypervVm[] vms)
        {
            foreach (HypervVm vm in vms)
            {
                // Each VM given is changed in place to be owned by NODE1, the node every proxy
                // call here names.
                vm.OwnerNodeName = "NODE1";
            }
            // The result is the XML VM list that the proxy methods take as their VM argument.
            return XMLSerialization.SerializeHypervVMList(vms.ToList());
        }

        private static string Xml<T>(T value)
        {
            StringWriter text = new StringWriter();
            // Plain XmlSerializer output, used for the VhdInfo lists the RCT import takes as a
            // string.
            new XmlSerializer(typeof(T)).Serialize(text, value);
            return text.ToString();
        }

        /// <summary>
        /// Takes alternating keys and values, e.g. Map(a, b, c, d) gives a→b and c→d; an odd count
        /// throws on keyValue[i + 1]. The result is the XML path map the proxy takes.
        /// </summary>
        private static string Map(params string[] keyValue)
        {
            List<StringToStringMapEntry> map = new List<StringToStringMapEntry>();
            for (int i = 0; i < keyValue.Length; i += 2)
            {
                map.Add(new StringToStringMapEntry { Key = keyValue[i], Value = keyValue[i + 1] });
            }
            return Xml(map);
        }

        private List<ManagementObject> Query(string wql)
        {
            return RctBackupTests.Query(wql);
        }

        private ManagementObject Vm(string guid)
        {
            // SingleOrDefault gives null when no VM has that Name, which the tests use to assert
            // that a VM was removed; it throws if two match.
            return Query("SELECT * FROM Msvm_ComputerSystem WHERE Name = '" + guid + "'").SingleOrDefault();
        }

        // The objects of the class associated with o through the association class.
        private List<ManagementObject> Related(ManagementObject o, string resultClass, string assocClass)
        {
            // Builds a WQL ASSOCIATORS OF query from the object's full path, limited to one result
            // class and one association class.
            return Query("ASSOCIATORS OF {" + o.Path.Path + "} WHERE ResultClass = " + resultClass + " AssocClass = " + assocClass);
        }

        // The resources of the class that the VM's own settings (or a snapshot's: settings given) hold.
        private List<ManagementObject> Resources(string guid, string resultClass, ManagementObject settings = null)
        {
            // With no settings given, it finds the VM's own settings through
            // Msvm_SettingsDefineState; Single throws if the VM has none or several.
            return Related(settings ?? Related(Vm(guid), "Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState").Single(), resultClass, "Msvm_VirtualSystemSettingDataComponent");
        }

        // The files of the VM's virtual hard disks; with files given, its disks are first pointed to them.
        private List<string> Disks(string guid, params string[] files)
        {
            // Disks come in query order, and files[i] is written to the i-th one; more files than
            // disks throws.
            List<ManagementObject> disks = Resources(guid, "Msvm_StorageAllocationSettingData");
            for (int i = 0; i < files.Length; i++)
            {
                // HostResource is an array; only its first entry is set and read back.
                disks[i]["HostResource"] = new[] { files[i] };
                disks[i].Put();
            }
            // Returns the first HostResource of every disk after any changes, e.g.
            // [restored\VMR.vhdx] after an import.
            return disks.ConvertAll(d => ((string[])d["HostResource"])[0]);
        }

        private List<ManagementObject> Snapshots(ManagementObject vm)
        {
            // A VM's snapshots are settings objects linked through Msvm_SnapshotOfVirtualSystem.
            return Related(vm, "Msvm_VirtualSystemSettingData", "Msvm_SnapshotOfVirtualSystem");
        }

        // What a configuration file names: [configuration root, snapshot root, first disk, listed snapshots...].
        private static List<string> Names(string file)
        {
            XElement config = XDocument.Load(file).Root;
            // The order is fixed: the two roots, the first drive's path, then each snapshot list
            // item except size. For RestoredVm's own configuration this gives [F("VMR"), F("VMR"),
            // F(@"VMR\Virtual Hard Disks\VMR.vhdx"), UserSnapshot, RecoverySnapshot].
            return new[] { "configuration_root", "snapshot_root" }.Select(e => (string)config.Element("properties").Element(e))
                .Concat(config.Descendants("drive").Take(1).Select(d => (string)d.Attribute("path")))
                .Concat(config.Elements("snapshots").Elements("list").Elements().Where(e => e.Name != "size").Select(e => e.Value)).ToList();
        }

        [Fact]
        public void UpdateConfigXMLSnapshotEmptiesTheSnapshotLists()
        {
            string file = RestoredVm(VMR + ".xml");
            // The two-item snapshots list must end up with size 0 and no items.
            Assert.True(proxy.UpdateConfigXMLSnapshot("NODE1", file));
            XElement snapshots = XDocument.Load(file).Root.Element("snapshots");
            Assert.Equal(@"<snapshots><list><size type=""integer"">0</size></list></snapshots>", snapshots.ToString(SaveOptions.DisableFormatting));
            // A configuration file that does not exist gives false.
            Assert.False(proxy.UpdateConfigXMLSnapshot("NODE1", F(@"VMR\Virtual Machines\missing.xml")));
        }

        [Fact]
        public void ModifyConfigFileExportsTheConfigurationWithTheRestoredPaths()
        {
            string file = RestoredVm(VMR + ".xml");
            // Asks for the configuration root from plan\Virtual Machines, the snapshot root from
            // VMR\Snapshots, the export under export, and a map for the base disk and one for the
            // snapshot disk.
            Assert.True(proxy.ModifyConfigFile(log, "NODE1", file, F(@"plan\Virtual Machines"), F(@"VMR\Snapshots"), F("export"),
                Map(F(@"VMR\Virtual Hard Disks\VMR.vhdx"), Touch(@"restored\VMR.vhdx")), Map(F(@"VMR\Virtual Hard Disks\VMR-S1.avhdx"), Touch(@"restored\VMR-S1.avhdx")),
                Vms("VMR", VMR), false, true, "", ""));
            // The exported copy has the configuration root F("plan") (the folder above Virtual
            // Machines), the snapshot root F("VMR"), the mapped disk, and only the user snapshot;
            // the recovery snapshot is dropped.
            Assert.Equal(new[] { F("plan"), F("VMR"), F(@"restored\VMR.vhdx"), UserSnapshot }, Names(F(@"export\VMR\Virtual Machines\" + VMR + ".xml")));
            // The snapshot's exported configuration names its mapped differencing disk.
            Assert.Equal(F(@"restored\VMR-S1.avhdx"), Names(F(@"export\VMR\Snapshots\" + UserSnapshot + ".xml"))[2]);
            // No planned VM may be left behind after the export.
            Assert.Empty(Query("SELECT * FROM Msvm_PlannedComputerSystem"));

            // A missing configuration fails, and no export folder is made for it.
            Assert.False(proxy.ModifyConfigFile(log, "NODE1", F(@"VMR\Virtual Machines\missing.xml"), F(@"plan\Virtual Machines"), F(@"VMR\Snapshots"), F("export2"),
                Map(F(@"VMR\Virtual Hard Disks\VMR.vhdx"), F(@"restored\VMR.vhdx")), "", Vms("VMR", VMR), false, true, "", ""));
            Assert.False(Directory.Exists(F("export2")));

            // A disk whose restored file is missing fails it, also when a later disk is changed.
            file = WithDataDisk(RestoredVm(VMR + ".xml"));
            // Location 0 maps to a file that does not exist, so the call fails even though
            // location 1 maps to a file that does.
            Assert.False(proxy.ModifyConfigFile(log, "NODE1", file, F(@"plan\Virtual Machines"), F(@"VMR\Snapshots"), F("export3"),
                Map(F(@"VMR\Virtual Hard Disks\VMR.vhdx"), F(@"restored\missing.vhdx"), F(@"VMR\Virtual Hard Disks\VMR-data.vhdx"), Touch(@"restored\VMR-data.vhdx")), "", Vms("VMR", VMR), false, true, "", ""));
        }

        [Fact]
        public void PreRestoreRemovesTheTargetVMAndRenamesItsDisks()
        {
            // VM1's two disks are pointed at files in the temporary folder so their renaming can
            // be seen.
            string disk = Touch(@"VM1\VM1.vhdx"), data = Touch(@"VM1\VM1-data.vhdx");
            Disks(VM1, disk, data);
            string interop, status;
            // Removes VM1 and renames its disks; interop returns the rename map and status returns
            // a status document.
            Assert.True(proxy.PreRestore(true, Vms("VM1", VM1), log, out interop, out status, true));
            Assert.Null(Vm(VM1));
            // VM1's KVP exchange component goes with it.
            Assert.Empty(Query("SELECT * FROM Msvm_KvpExchangeComponent WHERE SystemName = '" + VM1 + "'"));
            // The interop result holds one mapping for each disk, in the VM's disk order.
            List<VhdPrerestoreMapping> renamed = XMLSerialization.DeserializeHyperVInteropInfo(interop).GetVhdList(VM1).PrerestoreMapping;
            Assert.Equal(new[] { disk, data }, renamed.ConvertAll(m => m.OriginalVhdFilePath));
            // A renamed file keeps its folder and its original file name behind a
            // prerestore_<part>_ prefix.
            Assert.All(renamed, m => Assert.Matches(@"\\prerestore_[^\\]+_VM1(-data)?\.vhdx$", m.RenamedVhdFilePath));
            // The files are renamed, not copied: both originals are gone and both renamed files
            // exist.
            Assert.Equal(new[] { false, false, true, true }, new[] { disk, data }.Concat(renamed.Select(m => m.RenamedVhdFilePath)).Select(File.Exists));

            // With the first argument false, the call for VM2 fails and leaves the VM in place.
            Assert.False(proxy.PreRestore(false, Vms("VM2", VM2), log, out interop, out status, true));
            // The status document carries code 32768 for this failure.
            Assert.Equal("32768", XDocument.Parse(status).Root.Element("StatusCode").Value);
            Assert.NotNull(Vm(VM2));
        }

        [Fact]
        public void PostRestoreImportsTheVMsAndCleansUp()
        {
            // renamed and failedRenamed are the files a PreRestore would have left for two disks.
            string good = RestoredVm(VMR + ".xml"), renamed = Touch(@"VM1\prerestore_x_VM1.vhdx"), failedRenamed = Touch(@"VM2\prerestore_y_VM2.vhdx");
            // VMX's configuration is a copy of VMR's, made to fail to import: a new id and name,
            // no snapshot list, and a disk path that does not exist.
            XElement broken = XDocument.Load(good).Root;
            broken.Element("properties").Element("global_id").Value = VMX;
            broken.Element("properties").Element("name").Value = "VMX";
            broken.Element("snapshots").Remove();
            broken.Descendants("drive").Single().Attribute("path").Value = F(@"VMX\missing.vhdx");
            broken.Save(Touch(@"VMX\Virtual Machines\VMX.xml"));
            Func<string, string, string, PreReleaseVhdInfo> vhds = (guid, original, renamedTo) => new PreReleaseVhdInfo { VmGuid = guid,
                PrerestoreMapping = new List<VhdPrerestoreMapping> { new VhdPrerestoreMapping { OriginalVhdFilePath = original, RenamedVhdFilePath = renamedTo } } };
            // Gives each imported VM one renamed disk: VMR's VM1.vhdx became renamed, and VMX's
            // VM2.vhdx became failedRenamed.
            HypervSvcInterop interop = new HypervSvcInterop { RenamedVhdList = new List<PreReleaseVhdInfo> { vhds(VMR, F(@"VM1\VM1.vhdx"), renamed), vhds(VMX, F(@"VM2\VM2.vhdx"), failedRenamed) } };
            string failed;
            Assert.True(proxy.PostRestore(Vms(new HypervVm { VmName = "VMR", VmGuidName = VMR, ConfigXmlFile = good }, new HypervVm { VmName = "VMX", VmGuidName = VMX, ConfigXmlFile = F(@"VMX\Virtual Machines\VMX.xml") }),
                XMLSerialization.SerializeHypervInterop(interop), log, out failed, true));
            // Only the VM whose import failed is returned in failed; the call still returns true.
            Assert.Equal(new[] { "VMX" }, XMLSerialization.DeserializeHyperVVms(failed).ConvertAll(vm => vm.VmName));
            Assert.Equal(new[] { F(@"VMR\Virtual Hard Disks\VMR.vhdx") }, Disks(VMR));
            // Only the realized user snapshot is imported; the recovery snapshot is not.
            Assert.Equal(new[] { "Microsoft:Hyper-V:Snapshot:Realized" }, Snapshots(Vm(VMR)).ConvertAll(v => (string)v["VirtualSystemType"]));
            // For the imported VM the renamed disk is deleted; for the failed VM the renamed disk
            // is moved back to its original name.
            Assert.Equal(new[] { false, true, false }, new[] { renamed, F(@"VM2\VM2.vhdx"), failedRenamed }.Select(File.Exists));
            // The imported VM gets a cluster group named after it on NODE1.
            Assert.Single(RctBackupTests.Query("SELECT * FROM MSCluster_ResourceGroup WHERE Name = 'VMR'", @"\\NODE1\root\MSCluster"));
            Assert.Null(Vm(VMX));
            // Neither the successful nor the failed import leaves a planned VM.
            Assert.Empty(Query("SELECT * FROM Msvm_PlannedComputerSystem"));

            // A redirected restore whose configuration names the original disk, which is gone: the restore map gives its copy.
            broken.Element("properties").Element("global_id").Value = VMY;
            broken.Element("properties").Element("name").Value = "VMY";
            // The disk named in the configuration does not exist; only the restore map, whose
            // source is that path, points to a file.
            broken.Descendants("drive").Single().Attribute("path").Value = F(@"orig\VMY\VMY.vhdx");
            broken.Save(Touch(@"VMY\Virtual Machines\VMY.xml"));
            // A redirected restore takes its data roots from the VM entry rather than from the
            // configuration.
            HypervVm vmy = new HypervVm { VmName = "VMY", VmGuidName = VMY, ConfigXmlFile = F(@"VMY\Virtual Machines\VMY.xml"), IsRedirectedRestore = true,
                BaseVhdRoot = F("restored"), ExternalDataRoot = F("VMY"), SnapshotDataRoot = F("VMY") };
            vmy.RestoreMapList.Add(new RestoreMap { RestoreSource = F(@"orig\VMY\VMY.vhdx"), RestoreDestination = Touch(@"restored\VMY.vhdx") });
            // An empty interop document means there are no renamed disks to clean up.
            Assert.True(proxy.PostRestore(Vms(vmy), "<HypervSvcInterop/>", log, out failed, true));
            Assert.Equal("", failed);
            Assert.Equal(new[] { F(@"restored\VMY.vhdx") }, Disks(VMY));
            ManagementObject settings = Related(Vm(VMY), "Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState").Single();
            // Both settings roots come from ExternalDataRoot and SnapshotDataRoot, each F("VMY")
            // here.
            Assert.Equal(new[] { F("VMY"), F("VMY") }, new[] { settings["ConfigurationDataRoot"], settings["SnapshotDataRoot"] });
            Assert.Empty(Query("SELECT * FROM Msvm_PlannedComputerSystem"));
        }

        [Fact]
        public void PostRestoreDisconnectsAnAdapterWhoseSwitchTheHostLacks()
        {
            string config = RestoredVm(VMR + ".xml");
            XElement definition = XDocument.Load(config).Root;
            // The adapter now names a switch that the repository's host does not have.
            definition.Element("adapter").Attribute("switch").Value = "Lab";
            definition.Save(config);
            string failed;
            // The import still succeeds and reports no failed VM.
            Assert.True(proxy.PostRestore(Vms(new HypervVm { VmName = "VMR", VmGuidName = VMR, ConfigXmlFile = config }), "<HypervSvcInterop/>", log, out failed, true));
            Assert.Equal("", failed);
            // The adapter's allocation is left with EnabledState 3.
            Assert.Equal(3, Convert.ToInt32(Resources(VMR, "Msvm_EthernetPortAllocationSettingData").Single()["EnabledState"]));
        }

        [Fact]
        public void MergeVHDsMergesEachChildIntoItsBaseDisk()
        {
            string baseDisk = Touch(@"VM1\VM1.vhdx"), child = Touch(@"VM1\VM1_1.avhdx");
            // VM1's two disks are pointed at the child file and a data file, so VM1 has a disk
            // entry under the temporary folder.
            Disks(VM1, child, Touch(@"VM1\VM1-data.vhdx"));
            // These are VM1's VHD entries as the repository lists them. The one ending in
            // -data.vhdx becomes the child with baseDisk as its parent, and the other becomes
            // baseDisk with no parent, forming a two-file chain.
            foreach (ManagementObject vhd in Query("SELECT * FROM Msvm_VirtualHardDiskSettingData").Where(v => ((string)v["Path"]).StartsWith(@"\srv\vms\VM1\")))
            {
                bool isChild = ((string)vhd["Path"]).EndsWith("-data.vhdx");
                vhd["Path"] = isChild ? child : baseDisk;
                vhd["ParentPath"] = isChild ? baseDisk : "";
                vhd.Put();
            }
            HypervVm vm1 = new HypervVm { VmName = "VM1", VmGuidName = VM1 }, vm2 = new HypervVm { VmName = "VM2", VmGuidName = VM2 };
            // VM1 asks to merge the child; VM2's listed child does not exist.
            vm1.VmIncrInfo.AvhdFileList.Add(new ChildVhdFile { File = child });
            vm2.VmIncrInfo.AvhdFileList.Add(new ChildVhdFile { File = F(@"VM2\VM2_1.avhdx") });
            string failed;
            Assert.True(proxy.MergeVHDs("NODE1", Vms(vm1), log, out failed, true));
            Assert.Equal("", failed);
            // After the merge, VM1's first disk names the base disk instead of the child.
            Assert.Equal(baseDisk, Disks(VM1)[0]);
            Assert.False(File.Exists(child));
            // The child's content is appended to the base's, and the child file is deleted.
            Assert.Equal(@"VM1\VM1.vhdxVM1\VM1_1.avhdx", File.ReadAllText(baseDisk));

            Assert.False(proxy.MergeVHDs("NODE1", Vms(vm2), log, out failed, true));
            // The failed list may name VM2 more than once, so it is reduced with Distinct before
            // comparing.
            Assert.Equal(new[] { VM2 }, XMLSerialization.DeserializeHyperVVms(failed).ConvertAll(vm => vm.VmGuidName).Distinct());
            // Merge-VHD itself fails for the missing disk.
            Assert.Contains("MergeVHDs failed for VM VM2", File.ReadAllText(log));

            // VM9, on no host, merges its child disk (VM2's and the template's disk entries made into its chain) but cannot take it into its configuration.
            foreach (ManagementObject vhd in Query("SELECT * FROM Msvm_VirtualHardDiskSettingData WHERE Path LIKE '%VM2.vhdx' OR Path LIKE '%base.vhdx'"))
            {
                // The entry ending in VM2.vhdx becomes VM9's child and the base.vhdx entry its
                // parent, so a chain exists on disk for a VM the repository does not have.
                bool isChild = ((string)vhd["Path"]).EndsWith("VM2.vhdx");
                vhd["Path"] = Touch(isChild ? @"VM9\VM9_1.avhdx" : @"VM9\VM9.vhdx");
                vhd["ParentPath"] = isChild ? F(@"VM9\VM9.vhdx") : "";
                vhd.Put();
            }
            HypervVm vm9 = new HypervVm { VmName = "VM9", VmGuidName = VM9 };
            vm9.VmIncrInfo.AvhdFileList.Add(new ChildVhdFile { File = F(@"VM9\VM9_1.avhdx") });
            // The merge of VM9's child runs and deletes it, but the call still fails because there
            // is no VM to attach the result to.
            Assert.False(proxy.MergeVHDs("NODE1", Vms(vm9), log, out failed, true));
            Assert.False(File.Exists(F(@"VM9\VM9_1.avhdx")));
            // VM9 is reported exactly once.
            Assert.Equal(new[] { VM9 }, XMLSerialization.DeserializeHyperVVms(failed).ConvertAll(vm => vm.VmGuidName));
        }

        [Fact]
        public void ImportVmForRCTRestoreRealizesTheVMUnderItsName()
        {
            // An exported configuration whose snapshot configurations sit beside it in Virtual
            // Machines.
            string config = RestoredVm("exported.vmcx", "Virtual Machines");
            // Runtime files next to the configuration, which a successful import must delete.
            string[] runtime = { Touch(@"VMR\Virtual Machines\exported.vmrs"), Touch(@"VMR\Virtual Machines\exported.vmgs") };
            string restored = Touch(@"restored\VMR.vhdx");
            // Restores SCSI controller 0, address 0 to the restored base disk.
            string disks = Xml(new List<VhdInfo> { new VhdInfo { VhdControllerNumber = "0", VhdControllerType = "SCSI Controller", VhdControllerAddress = "0", VhdFilePath = restored } });
            string group = "C0FFEE09-1D2E-4F30-8A41-5B6C7D8E9F10";
            // Imports under the name VMR-restored into the group RestoreGroup with the given group
            // id.
            Assert.True(proxy.ImportVmForRCTRestore(log, "NODE1", config, F(@"VMR\Virtual Machines"), F(@"VMR\Snapshots"), disks, Vms("VMR-restored", VMR), "RestoreGroup", group, false, "", "", true));
            // The VM keeps VMR's id but takes the name from the VM list.
            Assert.Equal("VMR-restored", Vm(VMR)["ElementName"]);
            Assert.Equal(new[] { restored }, Disks(VMR));
            Assert.Equal(new[] { "Microsoft:Hyper-V:Snapshot:Realized" }, Snapshots(Vm(VMR)).ConvertAll(v => (string)v["VirtualSystemType"]));
            // The import leaves the VM no reference points.
            Assert.Empty(Related(Vm(VMR), "Msvm_VirtualSystemReferencePoint", "Msvm_ReferencePointOfVirtualSystem"));
            // The group collection named in the call is not left behind.
            Assert.Empty(Query("SELECT * FROM Msvm_VirtualSystemCollection WHERE ElementName = 'RestoreGroup'"));
            // No file named after VMR's id is left in the configuration folder.
            Assert.Empty(Directory.GetFiles(F(@"VMR\Virtual Machines"), VMR + ".*"));
            Assert.False(File.Exists(config) || runtime.Any(File.Exists));

            // The same configuration imported again with the same id fails while VMR already
            // exists.
            config = RestoredVm("exported.vmcx", "Virtual Machines");
            Assert.False(proxy.ImportVmForRCTRestore(log, "NODE1", config, F(@"VMR\Virtual Machines"), F(@"VMR\Snapshots"), disks, Vms("VMR-again", VMR), "RestoreGroup", group, false, "", "", true));

            config = RestoredVm("exported.vmcx", "Virtual Machines");
            // With the flag set to true, the import adds a second VM named VMR-copy. It maps the
            // user snapshot's disk and names UserSnapshot.
            Assert.True(proxy.ImportVmForRCTRestore(log, "NODE1", config, F(@"VMR\Virtual Machines"), F(@"VMR\Snapshots"), disks, Vms("VMR-copy", VMR), "RestoreGroup", group, true,
                Map(F(@"VMR\Virtual Hard Disks\VMR-S1.avhdx"), Touch(@"restored\VMR-S1.avhdx")), UserSnapshot, true));
            // Found by name, since VMR's id already belongs to the first import; it has just the
            // one snapshot.
            ManagementObject snapshot = Snapshots(Query("SELECT * FROM Msvm_ComputerSystem WHERE ElementName = 'VMR-copy'").Single()).Single();
            // The snapshot's disk is the mapped file, not the one its configuration named.
            Assert.Equal(F(@"restored\VMR-S1.avhdx"), ((string[])Resources(null, "Msvm_StorageAllocationSettingData", snapshot).Single()["HostResource"])[0]);
            // In this mode the exported configuration is kept.
            Assert.True(File.Exists(config));

            // A disk whose restored file is missing fails the import, also when a later disk is changed; so does a user snapshot's.
            Func<string, string, VhdInfo> disk = (address, file) => new VhdInfo { VhdControllerNumber = "0", VhdControllerType = "SCSI Controller", VhdControllerAddress = address, VhdFilePath = file };
            // The disk at address 0 maps to a file that does not exist, so the import fails even
            // though address 1 maps to a real file.
            Assert.False(proxy.ImportVmForRCTRestore(log, "NODE1", WithDataDisk(RestoredVm("exported.vmcx", "Virtual Machines")), F(@"VMR\Virtual Machines"), F(@"VMR\Snapshots"),
                Xml(new List<VhdInfo> { disk("0", F(@"restored\missing.vhdx")), disk("1", Touch(@"restored\VMR-data.vhdx")) }), Vms("VMR-two", VMR), "RestoreGroup", group, true, "", "", true));
            // Fails when the user snapshot's disk maps to a file that does not exist.
            Assert.False(proxy.ImportVmForRCTRestore(log, "NODE1", RestoredVm("exported.vmcx", "Virtual Machines"), F(@"VMR\Virtual Machines"), F(@"VMR\Snapshots"), disks, Vms("VMR-lost", VMR), "RestoreGroup", group, true,
                Map(F(@"VMR\Virtual Hard Disks\VMR-S1.avhdx"), F(@"restored\missing.avhdx")), UserSnapshot, true));
        }
    }
}
