// Stand-in for the Hyper-V WMI provider (root\virtualization\v2): the methods of Msvm_VirtualSystemManagementService
// (import of system and snapshot definitions as a planned system, its validation and realization, changes of system
// and resource settings, destruction, export), of Msvm_VirtualSystemSnapshotService (DestroySnapshot) and
// Msvm_ConcreteJob.GetErrorEx, which gives the Msvm_Error instances a job recorded (a validation's findings or a failure).
//
// A system (Msvm_ComputerSystem, or Msvm_PlannedComputerSystem before it is realized; keys CreationClassName, Name =
// its GUID) owns, through these associations, the objects that it is made of:
//   Msvm_SettingsDefineState (ManagedElement -> SettingData)           its Msvm_VirtualSystemSettingData (VSSD)
//   Msvm_SnapshotOfVirtualSystem (Antecedent -> Dependent)             its snapshots (VSSDs)
//   Msvm_ReferencePointOfVirtualSystem (Antecedent -> Dependent)       its Msvm_VirtualSystemReferencePoint
//   Msvm_SystemExportSettingData (AffectedElement -> SettingData)      its Msvm_VirtualSystemExportSettingData
//   Msvm_VirtualSystemSettingDataComponent (GroupComponent -> PartComponent), from a VSSD: its resources, i.e.
//     controllers (Msvm_ResourceAllocationSettingData, ResourceType 5 IDE / 6 SCSI), drives (ResourceType 17, Parent
//     the controller's path, AddressOnParent), disks (Msvm_StorageAllocationSettingData, Parent the drive's path,
//     HostResource the file) and network connections (Msvm_EthernetPortAllocationSettingData, EnabledState 2 when
//     connected, HostResource the Msvm_VirtualEthernetSwitch's path, LastKnownSwitchName).
//
// The definition files (VM configuration files) are XML, whatever their extension (.xml, .vmcx):
//   <configuration>
//     <properties>
//       <global_id>VM GUID</global_id>
//       <snapshot_id>GUID</snapshot_id>             a snapshot's file only (it lies in the VM's snapshot folder)
//       <name>VM1</name>
//       <type>Microsoft:Hyper-V:System:Realized</type>    a snapshot's: Microsoft:Hyper-V:Snapshot:Realized or :Recovery
//       <version>8.0</version>
//       <configuration_root>\vms\vm1</configuration_root> <snapshot_root>...</snapshot_root> <swap_root>...</swap_root>
//     </properties>
//     <controller type="SCSI">                      IDE or SCSI, numbered per type in file order
//       <drive location="0" path="\vms\vm1\disk.vhdx"/>
//     </controller>
//     <adapter name="Network Adapter" switch="LAN"/>      switch: the virtual switch's name (none: not connected)
//     <reference_point id="GUID"/>
//     <snapshots><list><size type="integer">1</size><item0>snapshot GUID</item0></list></snapshots>
//   </configuration>
// Importing reads each listed snapshot from <snapshot folder>\<snapshot GUID>.xml (or .vmcx); one not found there is
// imported as a snapshot of type Microsoft:Hyper-V:Snapshot:Missing. Export writes the same files.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    internal static partial class Methods
    {
        const string Vsms = "Msvm_VirtualSystemManagementService", Vssd = "Msvm_VirtualSystemSettingData", Component = "Msvm_VirtualSystemSettingDataComponent";
        const string Sasd = "Msvm_StorageAllocationSettingData", Rasd = "Msvm_ResourceAllocationSettingData", Epasd = "Msvm_EthernetPortAllocationSettingData";
        const string VhdSubType = "Microsoft:Hyper-V:Virtual Hard Disk";

        /// <summary>Definition file element -> VSSD property.</summary>
        static readonly string[][] FileProperties = { new[] { "name", "ElementName" }, new[] { "type", "VirtualSystemType" }, new[] { "version", "Version" },
            new[] { "configuration_root", "ConfigurationDataRoot" }, new[] { "snapshot_root", "SnapshotDataRoot" }, new[] { "swap_root", "SwapFileDataRoot" } };

        /// <summary>Association class, owning end, owned end: what a removed object takes with it.</summary>
        static readonly string[][] Owned = { new[] { "Msvm_SettingsDefineState", "ManagedElement", "SettingData" }, new[] { "Msvm_SnapshotOfVirtualSystem", "Antecedent", "Dependent" },
            new[] { "Msvm_ReferencePointOfVirtualSystem", "Antecedent", "Dependent" }, new[] { "Msvm_SystemExportSettingData", "AffectedElement", "SettingData" },
            new[] { Component, "GroupComponent", "PartComponent" }, new[] { "Msvm_SystemDevice", "GroupComponent", "PartComponent" } };

        /// <summary>
        /// Imports SystemDefinitionFile (and the snapshots it lists, from SnapshotFolder) as a new planned system: a job
        /// naming it, and ImportedSystem. 32779 when the file is missing, 32775 when a system with its id exists.
        /// </summary>
        [WmiMethod(Vsms, "ImportSystemDefinition")]
        static uint ImportSystemDefinition(MethodCall call)
        {
            string file = call["SystemDefinitionFile"] as string, folder = call["SnapshotFolder"] as string;
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return 32779;
            XElement config = Load(file);
            if (config == null)
                return 32773;
            bool fresh = Convert.ToBoolean(call["GenerateNewSystemIdentifier"] ?? false);
            string id = fresh ? NewId() : (string)config.Element("properties").Element("global_id");
            if (new[] { "Msvm_ComputerSystem", "Msvm_PlannedComputerSystem" }.Any(c => call.Query("SELECT Name FROM " + c + " WHERE Name = '" + id + "'").Count > 0))
                return 32775;
            ManagementObject system = call.New("Msvm_PlannedComputerSystem", "CreationClassName", "Name");
            system["CreationClassName"] = "Msvm_PlannedComputerSystem";
            system["Name"] = id;
            system["ElementName"] = (string)config.Element("properties").Element("name") ?? "";
            system["EnabledState"] = (ushort)3;
            system["Description"] = "Microsoft Planned Virtual Machine";
            system.Put();
            ManagementObject settings = Define(call, config, id, id, "Microsoft:Hyper-V:System:Planned");
            Link(call, "Msvm_SettingsDefineState", "ManagedElement", system, "SettingData", settings);
            ManagementObject export = Setting(call, "Msvm_VirtualSystemExportSettingData", settings["InstanceID"] + @"\Export", "CopySnapshotConfiguration", (byte)0,
                "CopyVmRuntimeInformation", true, "CopyVmStorage", false, "CreateVmExportSubdirectory", true);
            Link(call, "Msvm_SystemExportSettingData", "AffectedElement", system, "SettingData", export);
            foreach (XElement point in config.Elements("reference_point"))
            {
                string pointId = fresh ? NewId() : (string)point.Attribute("id");
                ManagementObject rp = Setting(call, "Msvm_VirtualSystemReferencePoint", "Microsoft:" + pointId, "ElementName", pointId, "VirtualSystemIdentifier", id,
                    "ResilientChangeTrackingIdentifiers", new string[0], "VirtualDiskIdentifiers", new string[0]);
                Link(call, "Msvm_ReferencePointOfVirtualSystem", "Antecedent", system, "Dependent", rp);
            }
            foreach (string snapshotId in config.Elements("snapshots").Elements("list").Elements().Where(e => e.Name.LocalName != "size").Select(e => e.Value.Trim()))
            {
                string found = string.IsNullOrEmpty(folder) || !Directory.Exists(folder) ? null
                    : Directory.GetFiles(folder, snapshotId + ".*").FirstOrDefault(IsDefinition);
                XElement snapshot = (found == null ? null : Load(found)) ?? new XElement("configuration", new XElement("properties", new XElement("type", "Microsoft:Hyper-V:Snapshot:Missing")));
                ImportSnapshot(call, system, snapshot, fresh ? NewId() : snapshotId);
            }
            call.Out["ImportedSystem"] = system.ToString();
            return call.Job(system);
        }

        /// <summary>
        /// Imports into PlannedSystem the snapshot definition files of SnapshotFolder that belong to it (global_id) and
        /// that it lacks: a job naming them, and ImportedSnapshots.
        /// </summary>
        [WmiMethod(Vsms, "ImportSnapshotDefinitions")]
        static uint ImportSnapshotDefinitions(MethodCall call)
        {
            ManagementObject system = call.Object(call["PlannedSystem"]);
            string folder = call["SnapshotFolder"] as string;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return 32779;
            List<string> have = Related(system, Vssd, "Msvm_SnapshotOfVirtualSystem").Select(s => (string)s["ConfigurationID"]).ToList();
            List<ManagementObject> imported = new List<ManagementObject>();
            foreach (string file in Directory.GetFiles(folder).Where(IsDefinition))
            {
                XElement snapshot = Load(file);
                string id = snapshot == null ? null : (string)snapshot.Element("properties").Element("snapshot_id");
                if (id != null && Cim.Same((string)snapshot.Element("properties").Element("global_id"), (string)system["Name"]) && !have.Any(h => Cim.Same(h, id)))
                    imported.Add(ImportSnapshot(call, system, snapshot, id));
            }
            call.Out["ImportedSnapshots"] = imported.Select(s => s.ToString()).ToArray();
            return call.Job(imported.ToArray());
        }

        /// <summary>
        /// Checks PlannedSystem: a job (completed) naming it, that records an Msvm_Error 40010 per virtual hard disk
        /// whose file is missing and 33012 per connected network adapter whose switch the host lacks.
        /// </summary>
        [WmiMethod(Vsms, "ValidatePlannedSystem")]
        static uint ValidatePlannedSystem(MethodCall call)
        {
            ManagementObject system = call.Object(call["PlannedSystem"]);
            return Job(call, Problems(call, system), false, system);
        }

        /// <summary>
        /// Makes PlannedSystem a Msvm_ComputerSystem (the same GUID; whatever referred to the planned system refers to
        /// it): a job naming it, and ResultingSystem. A system that does not validate gives a failed job.
        /// </summary>
        [WmiMethod(Vsms, "RealizePlannedSystem")]
        static uint RealizePlannedSystem(MethodCall call)
        {
            ManagementObject planned = call.Object(call["PlannedSystem"]);
            List<ManagementBaseObject> problems = Problems(call, planned);
            if (problems.Count > 0)
                return Job(call, problems, true, planned);
            ManagementObject system = call.New("Msvm_ComputerSystem");
            foreach (PropertyData p in planned.Props)
                system.Props.Add(new PropertyData(p.Name, p.Type, p.IsArray, p.Value, p.IsKey));
            system["CreationClassName"] = "Msvm_ComputerSystem";
            system["Description"] = "Microsoft Virtual Machine";
            system.Put();
            foreach (ManagementObject link in planned.GetRelationships(null))
            {
                call.Delete(link);
                foreach (PropertyData p in link.Props.Where(p => p.Type == CimType.Reference && IsPath(p.Value, planned)))
                    p.Value = system.ToString();
                link.Put();
            }
            call.Delete(planned);
            ManagementObject settings = Related(system, Vssd, "Msvm_SettingsDefineState").First();
            settings["VirtualSystemType"] = "Microsoft:Hyper-V:System:Realized";
            settings.Put();
            call.Out["ResultingSystem"] = system.ToString();
            return call.Job(system);
        }

        /// <summary>
        /// Writes the settings that SystemSettings (CIM-XML of a VSSD) holds; a new ElementName of a system's own settings
        /// names the system too. 32773 when no such VSSD exists.
        /// </summary>
        [WmiMethod(Vsms, "ModifySystemSettings")]
        static uint ModifySystemSettings(MethodCall call)
        {
            ManagementObject settings = call.Parse((string)call["SystemSettings"]);
            if (!Exists(call, settings))
                return 32773;
            settings.Put();
            foreach (ManagementObject system in Value(settings, "ElementName") == null ? new List<ManagementObject>() : Related(settings, null, "Msvm_SettingsDefineState"))
            {
                system["ElementName"] = settings["ElementName"];
                system.Put();
            }
            return 0;
        }

        /// <summary>
        /// Writes each resource setting of ResourceSettings (CIM-XML texts); ResultingResourceSettings. 32773 for one that
        /// does not exist; a failed job when a virtual hard disk's file is missing (it cannot be opened).
        /// </summary>
        [WmiMethod(Vsms, "ModifyResourceSettings")]
        static uint ModifyResourceSettings(MethodCall call)
        {
            List<ManagementObject> settings = ((string[])call["ResourceSettings"] ?? new string[0]).Select(call.Parse).ToList();
            if (settings.Count == 0 || !settings.All(s => Exists(call, s)))
                return 32773;
            List<ManagementBaseObject> missing = settings.Where(s => Cim.Same((string)Value(s, "ResourceSubType"), VhdSubType)).SelectMany(s => ((string[])Value(s, "HostResource") ?? new string[0])
                .Where(f => !File.Exists(f)).Select(f => Error("32768", string.Format("Failed to open attachment '{0}'. The system cannot find the file specified.", f), s))).ToList();
            if (missing.Count > 0)
                return Job(call, missing, true);
            settings.ForEach(s => s.Put());
            call.Out["ResultingResourceSettings"] = settings.Select(s => s.ToString()).ToArray();
            return 0;
        }

        /// <summary>Removes AffectedSystem with its settings, resources, snapshots and reference points: a job.</summary>
        [WmiMethod(Vsms, "DestroySystem")]
        static uint DestroySystem(MethodCall call)
        {
            Remove(call, call.Object(call["AffectedSystem"]));
            return call.Job();
        }

        /// <summary>
        /// Writes the definition file of ComputerSystem, and those of its snapshots unless ExportSettingData's
        /// CopySnapshotConfiguration is 1, to ExportDirectory[\ElementName]\Virtual Machines\GUID.xml and ...\Snapshots\GUID.xml: a job.
        /// </summary>
        [WmiMethod(Vsms, "ExportSystemDefinition")]
        static uint ExportSystemDefinition(MethodCall call)
        {
            ManagementObject system = call.Object(call["ComputerSystem"]);
            string folder = call["ExportDirectory"] as string;
            if (string.IsNullOrEmpty(folder))
                return 32773;
            ManagementBaseObject options = call["ExportSettingData"] == null ? null : call.Parse((string)call["ExportSettingData"]);
            if (options == null || Convert.ToBoolean(Value(options, "CreateVmExportSubdirectory")))
                folder = folder.TrimEnd('\\') + @"\" + system["ElementName"];
            List<ManagementObject> snapshots = options != null && Convert.ToInt32(Value(options, "CopySnapshotConfiguration")) == 1 ? new List<ManagementObject>()
                : Related(system, Vssd, "Msvm_SnapshotOfVirtualSystem");
            Write(folder + @"\Virtual Machines\" + system["Name"] + ".xml", Definition(Related(system, Vssd, "Msvm_SettingsDefineState").First(), snapshots));
            foreach (ManagementObject snapshot in snapshots)
                Write(folder + @"\Snapshots\" + snapshot["ConfigurationID"] + ".xml", Definition(snapshot, null));
            return call.Job(system);
        }

        /// <summary>Removes AffectedSnapshot (a snapshot's VSSD) with its resources: a job.</summary>
        [WmiMethod("Msvm_VirtualSystemSnapshotService", "DestroySnapshot")]
        static uint DestroySnapshot(MethodCall call)
        {
            Remove(call, call.Object(call["AffectedSnapshot"]));
            return call.Job();
        }

        /// <summary>Errors: the CIM-XML texts of the job's Msvm_Error instances (one from ErrorCode/ErrorDescription for a failed job that recorded none).</summary>
        [WmiMethod("Msvm_ConcreteJob", "GetErrorEx")]
        static uint GetErrorEx(MethodCall call)
        {
            PropertyData recorded = call.Target.Find("Errors");
            IEnumerable<ManagementBaseObject> errors = recorded == null || recorded.Value == null ? new ManagementBaseObject[0] : (ManagementBaseObject[])recorded.Value;
            if (!errors.Any() && Convert.ToInt32(Value(call.Target, "ErrorCode")) != 0)
                errors = new[] { Error(Value(call.Target, "ErrorCode").ToString(), (string)Value(call.Target, "ErrorDescription"), call.Target) };
            call.Out["Errors"] = errors.Select(CimXml.Write).ToArray();
            return 0;
        }

        /// <summary>Ends the call as a job that records the errors; a failed one ends in JobState 10 with ErrorCode 32768.</summary>
        static uint Job(MethodCall call, List<ManagementBaseObject> errors, bool failed, params ManagementBaseObject[] affected)
        {
            uint result = call.Job(affected);
            ManagementObject job = call.Object(call.Out["Job"]);
            job["Errors"] = errors.ToArray();
            if (failed)
            {
                job["JobState"] = (ushort)10;
                job["ErrorCode"] = (ushort)32768;
                job["ErrorDescription"] = string.Join(" ", errors.Select(e => (string)e["Message"]));
            }
            job.Put();
            return result;
        }

        static ManagementBaseObject Error(string messageId, string message, ManagementBaseObject source)
        {
            ManagementBaseObject error = new ManagementBaseObject { ClassName = "Msvm_Error" };
            error["MessageID"] = messageId;
            error["Message"] = message;
            error["ErrorSource"] = source.ToString();
            return error;
        }

        /// <summary>What keeps the system from running: its missing disk files (40010) and unknown switches (33012).</summary>
        static List<ManagementBaseObject> Problems(MethodCall call, ManagementObject system)
        {
            List<ManagementBaseObject> errors = new List<ManagementBaseObject>();
            foreach (ManagementObject r in Related(Related(system, Vssd, "Msvm_SettingsDefineState").First(), null, Component))
            {
                string[] host = (string[])Value(r, "HostResource") ?? new string[0];
                if (Cim.Same(r.ClassName, Sasd) && Cim.Same((string)Value(r, "ResourceSubType"), VhdSubType))
                    foreach (string file in host.Where(f => !File.Exists(f)))
                        errors.Add(Error("40010", string.Format("'{0}' failed to find virtual hard disk '{1}'.", system["ElementName"], file), r));
                if (Cim.Same(r.ClassName, Epasd) && Convert.ToInt32(Value(r, "EnabledState")) == 2 && !(host.Length > 0 && Exists(call, host[0])))
                    errors.Add(Error("33012", string.Format("'{0}' could not find Ethernet switch '{1}'.", system["ElementName"], Value(r, "LastKnownSwitchName")), r));
            }
            return errors;
        }

        /// <summary>Destroys the object and what it owns through its associations (<see cref="Owned"/>), and so on down.</summary>
        static void Remove(MethodCall call, ManagementObject o)
        {
            foreach (ManagementObject link in o.GetRelationships(null))
                foreach (string[] own in Owned.Where(a => Cim.Same(a[0], link.ClassName) && IsPath(Value(link, a[1]), o)))
                    Remove(call, call.Object(link[own[2]]));
            Destroy(call, o);
        }

        /// <summary>Imports a snapshot's definition as a snapshot (VSSD) of the system.</summary>
        static ManagementObject ImportSnapshot(MethodCall call, ManagementObject system, XElement config, string id)
        {
            ManagementObject snapshot = Define(call, config, (string)system["Name"], id, null);
            Link(call, "Msvm_SnapshotOfVirtualSystem", "Antecedent", system, "Dependent", snapshot);
            return snapshot;
        }

        /// <summary>
        /// Writes the VSSD "Microsoft:configurationId" that a definition file describes (of its type, or the given one)
        /// with its controllers, drives, disks and network connections.
        /// </summary>
        static ManagementObject Define(MethodCall call, XElement config, string systemId, string configurationId, string type)
        {
            XElement properties = config.Element("properties");
            ManagementObject settings = call.New(Vssd, "InstanceID");
            settings["InstanceID"] = "Microsoft:" + configurationId;
            settings["ConfigurationID"] = configurationId;
            settings["VirtualSystemIdentifier"] = systemId;
            foreach (string[] p in FileProperties)
                settings[p[1]] = (string)properties.Element(p[0]) ?? "";
            settings["VirtualSystemType"] = type ?? settings["VirtualSystemType"];
            settings["CreationTime"] = DateTime.UtcNow.ToString("yyyyMMddHHmmss.ffffff") + "+000";
            settings.Put();
            foreach (IGrouping<bool, XElement> kind in config.Elements("controller").GroupBy(c => Cim.Same((string)c.Attribute("type"), "IDE")))
                foreach (XElement c in kind)
                {
                    int number = kind.ToList().IndexOf(c);
                    ManagementObject controller = Resource(call, settings, Rasd, (ushort)(kind.Key ? 5 : 6), kind.Key ? "Microsoft:Hyper-V:Emulated IDE Controller" : "Microsoft:Hyper-V:Synthetic SCSI Controller",
                        "ElementName", kind.Key ? "IDE Controller " + number : "SCSI Controller", "Address", number.ToString());
                    foreach (XElement d in c.Elements("drive"))
                    {
                        ManagementObject drive = Resource(call, settings, Rasd, 17, "Microsoft:Hyper-V:Synthetic Disk Drive", "ElementName", "Hard Drive",
                            "Parent", controller.ToString(), "AddressOnParent", (string)d.Attribute("location") ?? "0");
                        if (!string.IsNullOrEmpty((string)d.Attribute("path")))
                            Resource(call, settings, Sasd, 31, VhdSubType, "ElementName", "Hard Disk Image", "Parent", drive.ToString(), "HostResource", new[] { (string)d.Attribute("path") });
                    }
                }
            foreach (XElement a in config.Elements("adapter"))
            {
                string name = (string)a.Attribute("switch");
                ManagementBaseObject found = name == null ? null : call.Query("SELECT * FROM Msvm_VirtualEthernetSwitch").Cast<ManagementBaseObject>().FirstOrDefault(s => Cim.Same((string)s["ElementName"], name));
                Resource(call, settings, Epasd, 33, "Microsoft:Hyper-V:Ethernet Connection", "ElementName", (string)a.Attribute("name") ?? "Network Adapter",
                    "EnabledState", (ushort)(name == null ? 3 : 2), "LastKnownSwitchName", name ?? "", "HostResource", found == null ? new string[0] : new[] { found.ToString() });
            }
            return settings;
        }

        /// <summary>The definition file's content for a VSSD: its settings, resources and (for a system's own) the given snapshots.</summary>
        static XElement Definition(ManagementObject settings, List<ManagementObject> snapshots)
        {
            XElement properties = new XElement("properties", new XElement("global_id", settings["VirtualSystemIdentifier"]));
            if (snapshots == null)
                properties.Add(new XElement("snapshot_id", settings["ConfigurationID"]));
            properties.Add(FileProperties.Select(p => new XElement(p[0], Value(settings, p[1]))));
            XElement config = new XElement("configuration", properties);
            List<ManagementObject> parts = Related(settings, null, Component);
            Func<ManagementObject, int> type = r => Convert.ToInt32(Value(r, "ResourceType"));
            foreach (ManagementObject controller in parts.Where(r => type(r) == 5 || type(r) == 6))
                config.Add(new XElement("controller", new XAttribute("type", type(controller) == 5 ? "IDE" : "SCSI"),
                    parts.Where(d => Cim.Same(d.ClassName, Rasd) && IsPath(Value(d, "Parent"), controller)).Select(d => new XElement("drive", new XAttribute("location", Value(d, "AddressOnParent") ?? "0"),
                        new XAttribute("path", parts.Where(k => Cim.Same(k.ClassName, Sasd) && IsPath(Value(k, "Parent"), d)).Select(k => ((string[])Value(k, "HostResource") ?? new string[0]).FirstOrDefault()).FirstOrDefault() ?? "")))));
            foreach (ManagementObject port in parts.Where(r => Cim.Same(r.ClassName, Epasd)))
                config.Add(new XElement("adapter", new XAttribute("name", Value(port, "ElementName") ?? ""),
                    Convert.ToInt32(Value(port, "EnabledState")) == 2 ? new XAttribute("switch", Value(port, "LastKnownSwitchName") ?? "") : null));
            if (snapshots != null)
                config.Add(new XElement("snapshots", new XElement("list", new XElement("size", new XAttribute("type", "integer"), snapshots.Count),
                    snapshots.Select((s, i) => new XElement("item" + i, s["ConfigurationID"])))));
            return config;
        }

        static bool IsDefinition(string file)
        {
            return file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".vmcx", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The definition file's configuration element, or null for a file that is not one.</summary>
        static XElement Load(string file)
        {
            try
            {
                XElement config = XDocument.Load(file).Root;
                return config.Element("properties") == null ? null : config;
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }

        static void Write(string file, XElement config)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            new XDocument(config).Save(file);
        }

        /// <summary>A new resource setting of the VSSD (InstanceID under the VSSD's), linked to it as its component.</summary>
        static ManagementObject Resource(MethodCall call, ManagementObject settings, string className, ushort type, string subType, params object[] values)
        {
            ManagementObject r = Setting(call, className, settings["InstanceID"] + @"\" + NewId(), new object[] { "ResourceType", type, "ResourceSubType", subType }.Concat(values).ToArray());
            Link(call, Component, "GroupComponent", settings, "PartComponent", r);
            return r;
        }

        /// <summary>A new instance keyed by InstanceID with the given name/value pairs.</summary>
        static ManagementObject Setting(MethodCall call, string className, string instanceId, params object[] values)
        {
            ManagementObject o = call.New(className, "InstanceID");
            o["InstanceID"] = instanceId;
            for (int i = 0; i < values.Length; i += 2)
                o[(string)values[i]] = values[i + 1];
            o.Put();
            return o;
        }

        static bool Exists(MethodCall call, object path)
        {
            try
            {
                call.Object(path);
                return true;
            }
            catch (ManagementException)
            {
                return false;
            }
        }

        /// <summary>Whether the path (full or relative) names the object.</summary>
        internal static bool IsPath(object path, object o)
        {
            return path != null && Cim.Same(ObjectPath.Parse(path.ToString()).Rel(), ObjectPath.Parse(o.ToString()).Rel());
        }
    }
}
