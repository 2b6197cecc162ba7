using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Xml.Linq;
using System.Xml.Serialization;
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
    public class RestoreTests : IDisposable
    {
        private const string VMR = "C0FFEE00-1D2E-4F30-8A41-5B6C7D8E9F10", UserSnapshot = "C0FFEE01-1D2E-4F30-8A41-5B6C7D8E9F10", RecoverySnapshot = "C0FFEE02-1D2E-4F30-8A41-5B6C7D8E9F10";
        private readonly Repository repository = new Repository();
        private readonly ObjHypervProxy proxy = new ObjHypervProxy();
        private readonly ManagementScope node1 = new ManagementScope(@"\\NODE1\root\virtualization\v2");
        private readonly string log, folder;

        public RestoreTests()
        {
            log = Path.Combine(repository.Folder, "proxy.log");
            folder = repository.Folder.Replace('/', '\\');
            ConfigData.ConfigInit();
        }

        public void Dispose()
        {
            repository.Dispose();
        }

        private string F(string relative)
        {
            return folder + @"\" + relative;
        }

        // A file with some content, in a folder made for it.
        private string Touch(string relative)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(F(relative)));
            File.WriteAllText(F(relative), relative);
            return F(relative);
        }

        // The VM VMR restored under VMR\: its configuration file (disk VMR.vhdx, a user snapshot with disk VMR-S1.avhdx and a
        // recovery snapshot) and the files it names.
        private string RestoredVm(string configName)
        {
            Touch(@"VMR\Virtual Hard Disks\VMR.vhdx");
            Touch(@"VMR\Virtual Hard Disks\VMR-S1.avhdx");
            Func<string, string, string, XElement> config = (type, snapshotId, disk) => new XElement("configuration",
                new XElement("properties", new XElement("global_id", VMR), snapshotId == null ? null : new XElement("snapshot_id", snapshotId), new XElement("name", "VMR"),
                    new XElement("type", type), new XElement("version", "8.0"), new XElement("configuration_root", F("VMR")), new XElement("snapshot_root", F("VMR"))),
                new XElement("controller", new XAttribute("type", "SCSI"), new XElement("drive", new XAttribute("location", "0"), new XAttribute("path", disk))),
                new XElement("adapter", new XAttribute("name", "Network Adapter"), new XAttribute("switch", "LAN")),
                new XElement("reference_point", new XAttribute("id", "C0FFEE03-1D2E-4F30-8A41-5B6C7D8E9F10")),
                snapshotId != null ? null : new XElement("snapshots", new XElement("list", new XElement("size", new XAttribute("type", "integer"), 2),
                    new XElement("item0", UserSnapshot), new XElement("item1", RecoverySnapshot))));
            config("Microsoft:Hyper-V:Snapshot:Realized", UserSnapshot, F(@"VMR\Virtual Hard Disks\VMR-S1.avhdx")).Save(Touch(@"VMR\Snapshots\" + UserSnapshot + ".xml"));
            config("Microsoft:Hyper-V:Snapshot:Recovery", RecoverySnapshot, F(@"VMR\Virtual Hard Disks\VMR.vhdx")).Save(Touch(@"VMR\Snapshots\" + RecoverySnapshot + ".xml"));
            string file = Touch(@"VMR\Virtual Machines\" + configName);
            config("Microsoft:Hyper-V:System:Realized", null, F(@"VMR\Virtual Hard Disks\VMR.vhdx")).Save(file);
            return file;
        }

        private static string Vms(string name, string guid)
        {
            return XMLSerialization.SerializeHypervVMList(new List<HypervVm> { new HypervVm { VmName = name, VmGuidName = guid, OwnerNodeName = "NODE1" } });
        }

        private static string Xml<T>(T value)
        {
            StringWriter text = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(text, value);
            return text.ToString();
        }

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
            return new ManagementObjectSearcher(node1, new ObjectQuery(wql)).Get().Cast<ManagementObject>().ToList();
        }

        // What a configuration file names: [configuration root, snapshot root, first disk, listed snapshots...].
        private static List<string> Names(string file)
        {
            XElement config = XDocument.Load(file).Root;
            return new[] { "configuration_root", "snapshot_root" }.Select(e => (string)config.Element("properties").Element(e))
                .Concat(config.Descendants("drive").Take(1).Select(d => (string)d.Attribute("path")))
                .Concat(config.Elements("snapshots").Elements("list").Elements().Where(e => e.Name != "size").Select(e => e.Value)).ToList();
        }

        [Fact]
        public void UpdateConfigXMLSnapshotEmptiesTheSnapshotLists()
        {
            string file = RestoredVm(VMR + ".xml");
            Assert.True(proxy.UpdateConfigXMLSnapshot("NODE1", file));
            XElement snapshots = XDocument.Load(file).Root.Element("snapshots");
            Assert.Equal(@"<snapshots><list><size type=""integer"">0</size></list></snapshots>", snapshots.ToString(SaveOptions.DisableFormatting));
            Assert.False(proxy.UpdateConfigXMLSnapshot("NODE1", F(@"VMR\Virtual Machines\missing.xml")));
        }

        [Fact]
        public void ModifyConfigFileExportsTheConfigurationWithTheRestoredPaths()
        {
            string file = RestoredVm(VMR + ".xml");
            Assert.True(proxy.ModifyConfigFile(log, "NODE1", file, F(@"plan\Virtual Machines"), F(@"VMR\Snapshots"), F("export"),
                Map(F(@"VMR\Virtual Hard Disks\VMR.vhdx"), F(@"restored\VMR.vhdx")), Map(F(@"VMR\Virtual Hard Disks\VMR-S1.avhdx"), F(@"restored\VMR-S1.avhdx")),
                Vms("VMR", VMR), false, true, "", ""));
            Assert.Equal(new[] { F("plan"), F("VMR"), F(@"restored\VMR.vhdx"), UserSnapshot }, Names(F(@"export\VMR\Virtual Machines\" + VMR + ".xml")));
            Assert.Equal(F(@"restored\VMR-S1.avhdx"), Names(F(@"export\VMR\Snapshots\" + UserSnapshot + ".xml"))[2]);
            Assert.Empty(Query("SELECT * FROM Msvm_PlannedComputerSystem"));

            Assert.False(proxy.ModifyConfigFile(log, "NODE1", F(@"VMR\Virtual Machines\missing.xml"), F(@"plan\Virtual Machines"), F(@"VMR\Snapshots"), F("export2"),
                Map(F(@"VMR\Virtual Hard Disks\VMR.vhdx"), F(@"restored\VMR.vhdx")), "", Vms("VMR", VMR), false, true, "", ""));
            Assert.False(Directory.Exists(F("export2")));
        }
    }
}
