// Stand-in for Windows PowerShell's FailoverClusters module: its commands read and change the failover
// cluster's WMI objects (root\MSCluster) and, for a VM role, the VM on the Hyper-V hosts.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management.Automation
{
    internal static partial class Engine
    {
        private static void AddClusterCommands()
        {
            Add("Get-Cluster", "Name", c =>
                Query(ClusterScope(c["Name"]), "SELECT * FROM MSCluster_Cluster").Select(m => new PSObject(m, "Name", m["Name"])));
            Add("Get-ClusterNode", "Cluster", c =>
                Query(ClusterScope(c["Cluster"]), "SELECT * FROM MSCluster_Node").Select(m => new PSObject(m, "Name", m["Name"])));
            // Only -VMId can name the VM here, and new Guid throws when it is missing or
            // malformed; the real Add-ClusterVirtualMachineRole also takes the VM by name through
            // -VirtualMachine.
            Add("Add-ClusterVirtualMachineRole", "VMId,Name", c => new[] { AddVMRole(ClusterScope(null), new Guid(c["VMId"]).ToString(), c["Name"]) });
            // The group is found only by -VMId, and -Force is accepted but never read, so nothing
            // is ever confirmed; the real Remove-ClusterGroup also takes -Name or -InputObject and
            // asks for confirmation unless -Force is given.
            Add("Remove-ClusterGroup", "VMId,RemoveResources!,Force!", c =>
            {
                ManagementScope cluster = ClusterScope(null);
                ManagementObject group = FindGroup(cluster, c);
                List<ManagementObject> resources = Methods.Related(group, "MSCluster_Resource", "MSCluster_ResourceGroupToResource");
                if (resources.Count > 0 && !c.Has("RemoveResources"))
                {
                    throw new InvalidOperationException(string.Format("The group '{0}' holds resources; use -RemoveResources to remove them with it.", group["Name"]));
                }
                foreach (ManagementObject resource in resources.Concat(new[] { group }))
                {
                    foreach (ManagementObject link in Query(cluster, "REFERENCES OF {" + resource.Path.Path + "}"))
                    {
                        link.Delete();
                    }
                    resource.Delete();
                }
                return Nothing;
            });
            // Only -VMId and -Node are taken, with no -MigrationType: instead of a Hyper-V live or
            // quick migration as in the real cmdlet, MoveVM recreates the VM on the new host from
            // an exported definition, without copying its disks, and destroys it on the old one.
            Add("Move-ClusterVirtualMachineRole", "VMId,Node", c =>
            {
                ManagementScope cluster = ClusterScope(null);
                ManagementObject group = FindGroup(cluster, c), node = FindNode(cluster, c["Node"]);
                if (!Same(group["OwnerNode"], c["Node"]))
                {
                    foreach (ManagementObject resource in Methods.Related(group, "MSCluster_Resource", "MSCluster_ResourceGroupToResource").Where(r => Same(r["Type"], "Virtual Machine")))
                    {
                        string vmId = (string)((ManagementBaseObject)resource["PrivateProperties"])["VmID"];
                        MoveVM(Query(Connect((string)group["OwnerNode"], VirtualizationNamespace), "SELECT * FROM Msvm_ComputerSystem").First(m => Same(m["Name"], vmId)), (string)node["Name"]);
                    }
                    foreach (ManagementObject owned in Methods.Related(group, "MSCluster_Resource", "MSCluster_ResourceGroupToResource").Concat(new[] { group }))
                    {
                        SetOwner(cluster, owned, node);
                    }
                }
                return new[] { new PSObject(group) };
            });
            // There is no branch for a missing -Node, which the real Move-ClusterSharedVolume
            // allows by picking a node itself; here the node name is always looked up through
            // FindNode.
            Add("Move-ClusterSharedVolume", "Name,Node", c =>
            {
                ManagementScope cluster = ClusterScope(null);
                ManagementObject node = FindNode(cluster, c["Node"]);
                List<ManagementObject> volumes = Query(cluster, "SELECT * FROM MSCluster_ClusterSharedVolume").Concat(Query(cluster, "SELECT * FROM MSCluster_Resource"))
                    .Where(v => Same(v["Name"], c["Name"])).ToList();
                if (volumes.Count == 0)
                {
                    throw new ArgumentException(string.Format("The cluster shared volume '{0}' was not found.", c["Name"]));
                }
                volumes.ForEach(v => SetOwner(cluster, v, node));
                return Nothing;
            });
        }

        private static ManagementObject FindNode(ManagementScope cluster, string name)
        {
            ManagementObject node = Query(cluster, "SELECT * FROM MSCluster_Node").FirstOrDefault(n => Same(n["Name"], name));
            if (node == null)
            {
                throw new ArgumentException(string.Format("The cluster node '{0}' was not found.", name));
            }
            return node;
        }

        /// <summary>
        /// Makes node the owner of a cluster object: its OwnerNode property, if it has one, and every
        /// association between it and a node (such as MSCluster_NodeToActiveGroup), which is made anew.
        /// </summary>
        private static void SetOwner(ManagementScope cluster, ManagementObject owned, ManagementObject node)
        {
            List<ManagementObject> nodes = Query(cluster, "SELECT * FROM MSCluster_Node");
            Func<object, bool> namesNode = path => nodes.Any(n => Methods.IsPath(path, n));
            if (Methods.Value(owned, "OwnerNode") != null)
            {
                owned["OwnerNode"] = node["Name"];
                owned.Put();
            }
            foreach (ManagementObject link in Query(cluster, "REFERENCES OF {" + owned.Path.Path + "}"))
            {
                List<PropertyData> properties = link.Properties.Cast<PropertyData>().ToList();
                if (properties.Any(p => p.Type == CimType.Reference && namesNode(p.Value) && !Methods.IsPath(p.Value, node)))
                {
                    Create(cluster, (string)link["__CLASS"], properties.SelectMany(p => new object[] { p.Name, p.Type != CimType.Reference ? p.Value
                        : new ManagementPath(namesNode(p.Value) ? node.Path.Path : (string)p.Value) }).ToArray());
                    link.Delete();
                }
            }
        }

        /// <summary>
        /// Moves a VM to another Hyper-V host: exports its definition (not its disks) to a temporary folder,
        /// imports it there with the same id, realizes it in the same state and deletes it from its old host.
        /// </summary>
        private static void MoveVM(ManagementObject vm, string host)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            ManagementObject source = Service(vm, "Msvm_VirtualSystemManagementService");
            ManagementObject exportSettings = Instance(Connect((string)vm["__SERVER"], VirtualizationNamespace), "Msvm_VirtualSystemExportSettingData",
                "CopySnapshotConfiguration", (byte)0, "CopyVmRuntimeInformation", true, "CopyVmStorage", false, "CreateVmExportSubdirectory", false);
            Call(source, "ExportSystemDefinition", "ComputerSystem", vm.Path.Path, "ExportDirectory", folder, "ExportSettingData", exportSettings.GetText(TextFormat.CimDtd20));
            string definition = Directory.GetFiles(folder, vm["Name"] + ".*", SearchOption.AllDirectories).First();
            ManagementObject target = Query(Connect(host, VirtualizationNamespace), "SELECT * FROM Msvm_VirtualSystemManagementService").First();
            ManagementObject planned = Produced(Call(target, "ImportSystemDefinition", "SystemDefinitionFile", definition, "SnapshotFolder", folder + @"\Snapshots"),
                "ImportedSystem", "Msvm_PlannedComputerSystem");
            Directory.Delete(folder, true);
            ManagementObject moved = Realize(planned);
            moved["EnabledState"] = vm["EnabledState"];
            moved.Put();
            Call(source, "DestroySystem", "AffectedSystem", vm.Path.Path);
        }

        /// <summary>The namespace root\MSCluster of the named cluster (its name or a node's), or of this computer's (no name, or ".").</summary>
        private static ManagementScope ClusterScope(string name)
        {
            return Connect(name == "." ? null : name, ClusterNamespace);
        }

        /// <summary>The VM resource (type 'Virtual Machine') whose private property VmID is the VM's id, or null.</summary>
        private static ManagementObject VMResource(ManagementScope cluster, string vmId)
        {
            return Query(cluster, "SELECT * FROM MSCluster_Resource").FirstOrDefault(r => Same(Methods.Value(r, "Type"), "Virtual Machine")
                && Methods.Value(r, "PrivateProperties") != null && Same(Methods.Value((ManagementBaseObject)r["PrivateProperties"], "VmID"), vmId));
        }

        /// <summary>The group holding the VM resource of -VMId; none is an error.</summary>
        private static ManagementObject FindGroup(ManagementScope cluster, CommandCall c)
        {
            ManagementObject resource = VMResource(cluster, c["VMId"]);
            ManagementObject group = resource == null ? null : Methods.Related(resource, "MSCluster_ResourceGroup", "MSCluster_ResourceGroupToResource").FirstOrDefault();
            if (group == null)
            {
                throw new ArgumentException(string.Format("The cluster group of the virtual machine '{0}' was not found.", c["VMId"]));
            }
            return group;
        }

        /// <summary>
        /// Add-ClusterVirtualMachineRole: finds the node that holds the VM and makes a 'VirtualMachine' group
        /// (GroupType 111) owned by it, with a 'Virtual Machine Configuration' resource and a 'Virtual Machine'
        /// resource that depends on it (PrivateProperties VmID; the configuration's also VmStoreRootPath and
        /// VmVersion), linked to the group and to the node as active.
        /// </summary>
        private static PSObject AddVMRole(ManagementScope cluster, string vmId, string name)
        {
            if (VMResource(cluster, vmId) != null)
            {
                throw new InvalidOperationException(string.Format("The virtual machine '{0}' is already a clustered role.", vmId));
            }
            foreach (ManagementObject node in Query(cluster, "SELECT * FROM MSCluster_Node"))
            {
                ManagementObject vm = Query(Connect((string)node["Name"], VirtualizationNamespace), "SELECT * FROM Msvm_ComputerSystem").FirstOrDefault(m => Same(m["Name"], vmId));
                if (vm == null) continue;
                ManagementObject settings = Settings(vm);
                name = name ?? (string)vm["ElementName"];
                bool running = Convert.ToInt32(vm["EnabledState"]) == 2;
                Version version;
                Version.TryParse(Convert.ToString(Methods.Value(settings, "Version")), out version);
                ManagementObject group = Create(cluster, "MSCluster_ResourceGroup", "Name", name, "GroupType", 111u, "State", running ? 0u : 1u, "OwnerNode", node["Name"]);
                ManagementObject configuration = Create(cluster, "MSCluster_Resource", "Name", "Virtual Machine Configuration " + name, "Type", "Virtual Machine Configuration",
                    "OwnerGroup", name, "OwnerNode", node["Name"], "State", 2u, "PrivateProperties", Instance(cluster, "MSCluster_Property", "VmID", vm["Name"],
                        "VmStoreRootPath", Methods.Value(settings, "ConfigurationDataRoot"), "VmVersion", version == null ? null : (object)(uint)(version.Major << 8 | version.Minor)));
                ManagementObject machine = Create(cluster, "MSCluster_Resource", "Name", "Virtual Machine " + name, "Type", "Virtual Machine",
                    "OwnerGroup", name, "OwnerNode", node["Name"], "State", running ? 2u : 3u, "PrivateProperties", Instance(cluster, "MSCluster_Property", "VmID", vm["Name"]));
                Create(cluster, "MSCluster_NodeToActiveGroup", "GroupComponent", node.Path, "PartComponent", group.Path);
                Create(cluster, "MSCluster_ResourceToDependentResource", "Antecedent", configuration.Path, "Dependent", machine.Path);
                foreach (ManagementObject resource in new[] { configuration, machine })
                {
                    Create(cluster, "MSCluster_ResourceGroupToResource", "GroupComponent", group.Path, "PartComponent", resource.Path);
                    Create(cluster, "MSCluster_NodeToActiveResource", "GroupComponent", node.Path, "PartComponent", resource.Path);
                }
                return new PSObject(group);
            }
            throw new ArgumentException(string.Format("No node of the cluster holds a virtual machine with ID '{0}'.", vmId));
        }

        /// <summary>A new instance of the class with the given properties, written to the repository.</summary>
        private static ManagementObject Create(ManagementScope scope, string className, params object[] nameValuePairs)
        {
            ManagementObject instance = Instance(scope, className, nameValuePairs);
            instance.Put();
            return instance;
        }

        /// <summary>A new instance of the class with the given properties, not written (e.g. an embedded object).</summary>
        private static ManagementObject Instance(ManagementScope scope, string className, params object[] nameValuePairs)
        {
            ManagementObject instance = new ManagementClass(scope, new ManagementPath(className), null).CreateInstance();
            for (int i = 0; i < nameValuePairs.Length; i += 2)
            {
                instance[(string)nameValuePairs[i]] = nameValuePairs[i + 1];
            }
            return instance;
        }
    }
}
