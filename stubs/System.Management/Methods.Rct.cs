// Stand-in for the Hyper-V WMI provider (root\virtualization\v2, root\HyperVCluster\v2): the methods behind resilient
// change tracking (RCT) backups. VM collections (Msvm_CollectionManagementService), collection checkpoints and
// reference points (Msvm_CollectionSnapshotService, Msvm_CollectionReferencePointService,
// Msvm_VirtualSystemReferencePointService) and changed disk extents (Msvm_ImageManagementService GetVirtualDiskChanges;
// GetVirtualHardDiskSettingData is in Methods.Virtualization.cs). They make and remove:
//   Msvm_VirtualSystemCollection (InstanceID "Microsoft:<CollectionID>", CollectionID, ElementName, Type)
//     Msvm_CollectedVirtualSystems (Collection, Member: a Msvm_ComputerSystem)
//     Msvm_SnapshotOfVirtualSystemCollection (Antecedent: the VM collection, Dependent: a Msvm_SnapshotCollection)
//   Msvm_SnapshotCollection (InstanceID, CollectionID, ElementName: the VM collection's)
//     Msvm_CollectedSnapshots (Collection, Member: one snapshot Msvm_VirtualSystemSettingData per VM)
//   snapshot Msvm_VirtualSystemSettingData (InstanceID "Microsoft:<ConfigurationID>", ElementName: the collection's,
//     VirtualSystemIdentifier: the VM's Name, VirtualSystemType Microsoft:Hyper-V:Snapshot:Recovery)
//     Msvm_SnapshotOfVirtualSystem (Antecedent: the VM, Dependent: the snapshot)
//   Msvm_ReferencePointCollection (InstanceID, CollectionID, ElementName: the snapshot collection's)
//   Msvm_VirtualSystemReferencePoint (InstanceID and ElementName: the snapshot's, VirtualSystemIdentifier,
//     VirtualDiskIdentifiers: the InstanceID of the drive of each virtual hard disk of the VM (its Parent),
//     ResilientChangeTrackingIdentifiers: per disk rctX:<VirtualDiskId>:<n>, n one more than in the VM's
//     reference points so far)
//     Msvm_ReferencePointOfVirtualSystem (Antecedent: the VM, Dependent: the reference point)
// A VM's disks: Msvm_SettingsDefineState -> Msvm_VirtualSystemSettingData -> Msvm_VirtualSystemSettingDataComponent ->
// Msvm_StorageAllocationSettingData of ResourceSubType Microsoft:Hyper-V:Virtual Hard Disk (HostResource, Parent).
// The repository holds per disk file a Msvm_VirtualHardDiskSettingData (Path, VirtualDiskId, ParentPath, Format,
// Type, MaxInternalSize ...) and, per RCT id, the changes made since then, as the stand-in's own record
//   StandIn_VirtualDiskChanges (Path, LimitId: the RCT id, ChangedByteOffsets uint64[], ChangedByteLengths uint64[])
// (no record for an RCT id of the disk's reference points: nothing changed).
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    internal static partial class Methods
    {
        [WmiMethod("Msvm_CollectionManagementService", "DefineCollection")]
        static uint DefineCollection(MethodCall call)
        {
            ManagementObject collection = NewCollection(call, "Msvm_VirtualSystemCollection", (string)call["Name"], (string)call["Id"]);
            collection["Type"] = Convert.ToUInt16(call["Type"] ?? 0);
            collection.Put();
            call.Out["DefinedCollection"] = collection.ToString();
            return call.Job(collection);
        }

        [WmiMethod("Msvm_CollectionManagementService", "AddMember")]
        static uint AddMember(MethodCall call)
        {
            ManagementObject collection = call.Object(call["Collection"]);
            Link(call, "Msvm_CollectedVirtualSystems", "Collection", collection, "Member", call.Object(call["Member"]));
            return call.Job(collection);
        }

        /// <summary>32773 (invalid parameter) when the VM is not a member.</summary>
        [WmiMethod("Msvm_CollectionManagementService", "RemoveMember")]
        static uint RemoveMember(MethodCall call)
        {
            ManagementObject collection = call.Object(call["Collection"]), member = call.Object(call["Member"]);
            ManagementObject link = collection.GetRelationships("Msvm_CollectedVirtualSystems").Cast<ManagementObject>()
                .FirstOrDefault(l => Cim.Same(ObjectPath.Parse((string)l["Member"]).Rel(), ObjectPath.Parse(member.ToString()).Rel()));
            if (link == null)
                return 32773;
            call.Delete(link);
            return call.Job(collection);
        }

        [WmiMethod("Msvm_CollectionManagementService", "DestroyCollection")]
        static uint DestroyCollection(MethodCall call)
        {
            Destroy(call, call.Object(call["Collection"]));
            return call.Job();
        }

        /// <summary>A recovery checkpoint of every member VM; 32775 (invalid state) for a collection without members.</summary>
        [WmiMethod("Msvm_CollectionSnapshotService", "CreateSnapshot")]
        static uint CreateSnapshot(MethodCall call)
        {
            ManagementObject group = call.Object(call["Collection"]);
            List<ManagementObject> vms = Related(group, "Msvm_ComputerSystem", "Msvm_CollectedVirtualSystems");
            if (vms.Count == 0)
                return 32775;
            ManagementObject snapshots = NewCollection(call, "Msvm_SnapshotCollection", (string)group["ElementName"]);
            snapshots.Put();
            Link(call, "Msvm_SnapshotOfVirtualSystemCollection", "Antecedent", group, "Dependent", snapshots);
            List<ManagementBaseObject> made = new List<ManagementBaseObject> { snapshots };
            foreach (ManagementObject vm in vms)
            {
                string id = NewId();
                ManagementObject snapshot = call.New("Msvm_VirtualSystemSettingData", "InstanceID");
                snapshot["InstanceID"] = "Microsoft:" + id;
                snapshot["ConfigurationID"] = id;
                snapshot["ElementName"] = group["ElementName"];
                snapshot["VirtualSystemIdentifier"] = vm["Name"];
                snapshot["VirtualSystemType"] = "Microsoft:Hyper-V:Snapshot:Recovery";
                snapshot.Put();
                Link(call, "Msvm_SnapshotOfVirtualSystem", "Antecedent", vm, "Dependent", snapshot);
                Link(call, "Msvm_CollectedSnapshots", "Collection", snapshots, "Member", snapshot);
                made.Add(snapshot);
            }
            call.Out["ResultingSnapshotCollection"] = snapshots.ToString();
            return call.Job(made.ToArray());
        }

        /// <summary>Turns each checkpoint of the collection into a reference point of its VM; the checkpoints go.</summary>
        [WmiMethod("Msvm_CollectionSnapshotService", "ConvertToReferencePoint")]
        static uint ConvertToReferencePoint(MethodCall call)
        {
            ManagementObject snapshots = call.Object(call["AffectedSnapshotCollection"]);
            ManagementObject points = NewCollection(call, "Msvm_ReferencePointCollection", (string)snapshots["ElementName"]);
            points.Put();
            List<ManagementBaseObject> made = new List<ManagementBaseObject> { points };
            foreach (ManagementObject snapshot in Related(snapshots, "Msvm_VirtualSystemSettingData", "Msvm_CollectedSnapshots"))
            {
                ManagementObject vm = Related(snapshot, "Msvm_ComputerSystem", "Msvm_SnapshotOfVirtualSystem").First();
                string[] earlier = Related(vm, "Msvm_VirtualSystemReferencePoint", "Msvm_ReferencePointOfVirtualSystem")
                    .SelectMany(r => (string[])r["ResilientChangeTrackingIdentifiers"] ?? new string[0]).ToArray();
                List<string> rctIds = new List<string>(), diskIds = new List<string>();
                foreach (ManagementObject disk in Disks(vm))
                {
                    string file = ((string[])disk["HostResource"])[0];
                    ManagementBaseObject vhd = Vhd(call, file);
                    string prefix = "rctX:" + (vhd == null ? file : ((string)vhd["VirtualDiskId"]).Trim('{', '}')) + ":";
                    int n = earlier.Where(r => r.StartsWith(prefix)).Select(r => int.Parse(r.Substring(prefix.Length))).DefaultIfEmpty(0).Max() + 1;
                    rctIds.Add(prefix + n.ToString("D8"));
                    diskIds.Add(ObjectPath.Parse((string)disk["Parent"]).Keys[0].Value);
                }
                ManagementObject point = call.New("Msvm_VirtualSystemReferencePoint", "InstanceID");
                foreach (string p in new[] { "InstanceID", "ElementName", "VirtualSystemIdentifier" })
                    point[p] = snapshot[p];
                point["ResilientChangeTrackingIdentifiers"] = rctIds.ToArray();
                point["VirtualDiskIdentifiers"] = diskIds.ToArray();
                point.Put();
                Link(call, "Msvm_ReferencePointOfVirtualSystem", "Antecedent", vm, "Dependent", point);
                made.Add(point);
                Destroy(call, snapshot);
            }
            Destroy(call, snapshots);
            call.Out["ResultingReferencePointCollection"] = points.ToString();
            return call.Job(made.ToArray());
        }

        [WmiMethod("Msvm_CollectionSnapshotService", "DestroySnapshot")]
        static uint DestroyCollectionSnapshot(MethodCall call)
        {
            ManagementObject snapshots = call.Object(call["AffectedSnapshotCollection"]);
            foreach (ManagementObject snapshot in Related(snapshots, "Msvm_VirtualSystemSettingData", "Msvm_CollectedSnapshots"))
                Destroy(call, snapshot);
            Destroy(call, snapshots);
            return call.Job();
        }

        /// <summary>Removes the collection; the VMs' reference points stay.</summary>
        [WmiMethod("Msvm_CollectionReferencePointService", "DestroyReferencePoint")]
        static uint DestroyCollectionReferencePoint(MethodCall call)
        {
            Destroy(call, call.Object(call["AffectedReferencePointCollection"]));
            return call.Job();
        }

        [WmiMethod("Msvm_VirtualSystemReferencePointService", "DestroyReferencePoint")]
        static uint DestroyReferencePoint(MethodCall call)
        {
            Destroy(call, call.Object(call["AffectedReferencePoint"]));
            return call.Job();
        }

        /// <summary>
        /// The extents changed since LimitId, within ByteOffset and ByteLength; 32779 for an unknown file, 32773 for an RCT
        /// id that the disk never had (neither a record nor a reference point's id of the disk).
        /// </summary>
        [WmiMethod("Msvm_ImageManagementService", "GetVirtualDiskChanges")]
        static uint GetVirtualDiskChanges(MethodCall call)
        {
            string file = (string)call["Path"], limit = (string)call["LimitId"] ?? "";
            ManagementBaseObject vhd = Vhd(call, file);
            if (vhd == null)
                return 32779;
            ulong start = Convert.ToUInt64(call["ByteOffset"] ?? 0), end = start + Convert.ToUInt64(call["ByteLength"] ?? 0);
            ManagementBaseObject changes = call.Query("SELECT * FROM StandIn_VirtualDiskChanges").Cast<ManagementBaseObject>()
                .FirstOrDefault(c => Cim.Same((string)c["Path"], file) && (string)c["LimitId"] == limit);
            if (changes == null && !(limit.StartsWith("rctX:" + ((string)vhd["VirtualDiskId"]).Trim('{', '}') + ":", StringComparison.OrdinalIgnoreCase)
                && call.Query("SELECT * FROM Msvm_VirtualSystemReferencePoint").Cast<ManagementBaseObject>()
                    .Any(r => ((string[])Value(r, "ResilientChangeTrackingIdentifiers") ?? new string[0]).Contains(limit))))
                return 32773;
            ulong[] offsets = changes == null ? new ulong[0] : (ulong[])changes["ChangedByteOffsets"], lengths = changes == null ? new ulong[0] : (ulong[])changes["ChangedByteLengths"];
            List<ulong> outOffsets = new List<ulong>(), outLengths = new List<ulong>();
            for (int i = 0; i < offsets.Length; i++)
            {
                ulong from = Math.Max(offsets[i], start), to = Math.Min(offsets[i] + lengths[i], end);
                if (from < to)
                {
                    outOffsets.Add(from);
                    outLengths.Add(to - from);
                }
            }
            call.Out["ChangedByteOffsets"] = outOffsets.ToArray();
            call.Out["ChangedByteLengths"] = outLengths.ToArray();
            return 0;
        }

        /// <summary>A new collection of the class with a new id and the name; Put() writes it.</summary>
        static ManagementObject NewCollection(MethodCall call, string className, string name, string id = null)
        {
            id = (id ?? NewId()).ToUpperInvariant();
            ManagementObject collection = call.New(className, "InstanceID");
            collection["InstanceID"] = "Microsoft:" + id;
            collection["CollectionID"] = id;
            collection["ElementName"] = name;
            return collection;
        }

        static void Link(MethodCall call, string className, string role, ManagementBaseObject end, string otherRole, ManagementBaseObject otherEnd)
        {
            ManagementObject link = call.New(className);
            link.Props.Add(new PropertyData(role, CimType.Reference, false, end.ToString(), true));
            link.Props.Add(new PropertyData(otherRole, CimType.Reference, false, otherEnd.ToString(), true));
            link.Put();
        }

        /// <summary>Removes the instance and every association that names it.</summary>
        static void Destroy(MethodCall call, ManagementObject o)
        {
            foreach (ManagementObject link in o.GetRelationships(null))
                call.Delete(link);
            call.Delete(o);
        }

        internal static List<ManagementObject> Related(ManagementObject o, string className, string assocClass)
        {
            return o.GetRelated(className, assocClass, null, null, null, null, false, null).Cast<ManagementObject>().ToList();
        }

        static IEnumerable<ManagementObject> Disks(ManagementObject vm)
        {
            return Related(vm, "Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState").Take(1)
                .SelectMany(s => Related(s, "Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent"))
                .Where(d => (string)d["ResourceSubType"] == "Microsoft:Hyper-V:Virtual Hard Disk");
        }

        /// <summary>The Msvm_VirtualHardDiskSettingData of the file, or null.</summary>
        static ManagementBaseObject Vhd(MethodCall call, string file)
        {
            return call.Query("SELECT * FROM Msvm_VirtualHardDiskSettingData").Cast<ManagementBaseObject>().FirstOrDefault(v => Cim.Same((string)v["Path"], file));
        }
    }
}
