// Stand-in for Windows PowerShell's Hyper-V module: its commands read and change the Hyper-V WMI objects
// (root\virtualization\v2) as laid out by the Hyper-V provider, and the VHD files they name.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management.Automation
{
    internal static partial class Engine
    {
        private const string ImportParameters = "Path,VhdDestinationPath,VirtualMachinePath,SmartPagingFilePath,SnapshotFilePath,Copy!,ComputerName";

        private static void AddHyperVCommands()
        {
            Add("Get-VM", "Name,Id,ComputerName", c => FindVMs(c, "Msvm_ComputerSystem").Select(VMObject));
            // TurnOff and Force are accepted but ignored, and every VM that is not already off is
            // switched straight to Off (EnabledState 3). Hyper-V's Stop-VM differs: by default it
            // asks the guest operating system to shut down, and only -TurnOff cuts the power.
            Add("Stop-VM", "TurnOff!,Force!", c =>
            {
                foreach (ManagementObject vm in TargetVMs(c).Where(v => Convert.ToInt32(v["EnabledState"]) != 3))
                {
                    vm["EnabledState"] = (ushort)3;
                    vm.Put();
                }
                return Nothing;
            });
            // Force is accepted but ignored, and nothing asks for confirmation. Hyper-V's
            // Remove-VM differs: it asks for confirmation unless -Force is given.
            Add("Remove-VM", "Force!", c =>
            {
                foreach (ManagementObject vm in TargetVMs(c))
                {
                    Call(Service(vm, "Msvm_VirtualSystemManagementService"), "DestroySystem", "AffectedSystem", vm.Path.Path);
                }
                return Nothing;
            });
            Add("Get-VMSnapshot", "SnapshotType", c => c.Objects("VM").SelectMany(o => Snapshots((ManagementObject)o.BaseObject))
                .Where(s => c["SnapshotType"] == null || Same(s["SnapshotType"], c["SnapshotType"])));
            Add("Remove-VMSnapshot", "", c =>
            {
                foreach (PSObject snapshot in c.Objects("VMSnapshot"))
                {
                    ManagementObject settings = (ManagementObject)snapshot.BaseObject;
                    Call(Service(settings, "Msvm_VirtualSystemSnapshotService"), "DestroySnapshot", "AffectedSnapshot", settings.Path.Path);
                }
                return Nothing;
            });
            Add("Get-VMHardDiskDrive", "", c => SelectDrives(c).Select(d => d.Shown));
            Add("Set-VMHardDiskDrive", "VMName,ComputerName,ControllerNumber,ControllerLocation,Path", c =>
            {
                foreach (Drive drive in OneDrive(c))
                {
                    drive.Disk["HostResource"] = new string[] { c["Path"] };
                    drive.Disk.Put();
                }
                return Nothing;
            });
            Add("Remove-VMHardDiskDrive", "VMName,ComputerName,ControllerType,ControllerNumber,ControllerLocation", c =>
            {
                foreach (Drive drive in OneDrive(c))
                {
                    Remove(drive.Disk, "Msvm_VirtualSystemSettingDataComponent");
                    Remove(drive.Resource, "Msvm_VirtualSystemSettingDataComponent");
                }
                return Nothing;
            });
            Add("Get-VHD", "Path,VMId,ComputerName", c =>
            {
                ManagementScope scope = Connect(c["ComputerName"], VirtualizationNamespace);
                IEnumerable<string> paths = c.Has("Path") ? new[] { c["Path"] }
                    : FindVMs(c, "Msvm_ComputerSystem").SelectMany(vm => Drives(vm)).Where(d => d.Disk != null).Select(d => (string)d.Shown["Path"]);
                return paths.Select(p => VhdObject(scope, p)).ToList();
            });
            // The merge differs from Hyper-V's Merge-VHD, which merges the disk's blocks into its
            // parent in the VHD format. Here, starting with the disk nearest the destination, each
            // child file's raw bytes are appended to the destination file. The child's file and
            // its setting data are then deleted.
            Add("Merge-VHD", "Path,DestinationPath,ComputerName", c =>
            {
                ManagementScope scope = Connect(c["ComputerName"], VirtualizationNamespace);
                List<ManagementObject> disks = Query(scope, "SELECT * FROM Msvm_VirtualHardDiskSettingData");
                List<ManagementObject> chain = new List<ManagementObject>();
                string path = c["Path"];
                do
                {
                    ManagementObject disk = disks.FirstOrDefault(d => Same(d["Path"], path));
                    if (disk == null)
                    {
                        throw new ArgumentException(chain.Count == 0 ? string.Format("The virtual hard disk '{0}' was not found.", c["Path"])
                            : string.Format("'{0}' is not a parent of the virtual hard disk '{1}'.", c["DestinationPath"], c["Path"]));
                    }
                    chain.Add(disk);
                    path = (string)disk["ParentPath"];
                }
                while (!Same(path, c["DestinationPath"]));
                chain.Reverse();
                foreach (ManagementObject child in chain)
                {
                    using (FileStream parent = new FileStream(c["DestinationPath"], FileMode.Append))
                    {
                        byte[] content = File.ReadAllBytes((string)child["Path"]);
                        parent.Write(content, 0, content.Length);
                    }
                    File.Delete((string)child["Path"]);
                    child.Delete();
                }
                return Nothing;
            });
            Add("Import-VM", ImportParameters, c => new[] { VMObject(Realize(ImportPlanned(c))) });
            Add("Compare-VM", ImportParameters, c => new[] { new PSObject(ImportPlanned(c)) });
            Add("Disconnect-VMNetworkAdapter", "VMName,ComputerName", c =>
            {
                foreach (ManagementObject vm in FindVMs(c, "Msvm_ComputerSystem", "Msvm_PlannedComputerSystem"))
                {
                    foreach (ManagementObject port in Components(Settings(vm), "Msvm_EthernetPortAllocationSettingData"))
                    {
                        port["EnabledState"] = (ushort)3;
                        port["HostResource"] = new string[0];
                        port.Put();
                    }
                }
                return Nothing;
            });
            AddVMGroupCommands();
        }

        private static readonly PSObject[] Nothing = new PSObject[0];

        /// <summary>A hard disk drive: its resource, the disk in it (or null), and what Get-VMHardDiskDrive shows.</summary>
        private sealed class Drive
        {
            internal ManagementObject Resource, Disk;
            internal PSObject Shown;
        }

        /// <summary>
        /// The systems of the given classes on -ComputerName picked by -Id, or by -Name/-VMName (wildcards
        /// allowed); a name or id without wildcards that matches none is an error.
        /// </summary>
        private static List<ManagementObject> FindVMs(CommandCall c, params string[] classes)
        {
            ManagementScope scope = Connect(c["ComputerName"], VirtualizationNamespace);
            string id = c["Id"] ?? c["VMId"], name = c["Name"] ?? c["VMName"];
            List<ManagementObject> found = classes.SelectMany(cls => Query(scope, "SELECT * FROM " + cls))
                .Where(m => { Guid g; return Guid.TryParse((string)m["Name"], out g) && (id == null || g == new Guid(id)); })
                .Where(m => name == null || Regex.IsMatch((string)m["ElementName"], "^" + Regex.Escape(name).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase))
                .ToList();
            if (found.Count == 0 && (id != null || name != null && name.IndexOfAny(new[] { '*', '?' }) < 0))
            {
                throw new ArgumentException(string.Format("Hyper-V was unable to find a virtual machine with {0} '{1}'.", id != null ? "ID" : "name", id ?? name));
            }
            return found;
        }

        /// <summary>The VMs given by -VM or the pipeline, else those found by -Name/-VMName/-Id.</summary>
        private static List<ManagementObject> TargetVMs(CommandCall c)
        {
            return c.Has("VM") || c.Input != null ? c.Objects("VM").Select(o => (ManagementObject)o.BaseObject).ToList() : FindVMs(c, "Msvm_ComputerSystem");
        }

        private static PSObject VMObject(ManagementObject vm)
        {
            return new PSObject(vm, "Name", vm["ElementName"], "VMName", vm["ElementName"], "Id", new Guid((string)vm["Name"]), "State", State(vm["EnabledState"]));
        }

        /// <summary>The VM state that Get-VM shows for an EnabledState: Off, Saved, or Other.</summary>
        private static string State(object enabledState)
        {
            // Only Off and Saved are told apart, and every other EnabledState shows as Other.
            // Hyper-V's Get-VM differs: it reports states such as Running and Paused by name.
            switch (Convert.ToInt32(enabledState))
            {
                case 3: return "Off";
                case 6: case 32769: return "Saved";
                default: return "Other";
            }
        }

        /// <summary>The system's own settings (Msvm_SettingsDefineState).</summary>
        private static ManagementObject Settings(ManagementObject system)
        {
            return Methods.Related(system, "Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState").First();
        }

        private static List<ManagementObject> Components(ManagementObject settings, string resultClass)
        {
            return Methods.Related(settings, resultClass, "Msvm_VirtualSystemSettingDataComponent");
        }

        /// <summary>The VM's checkpoints (Msvm_SnapshotOfVirtualSystem); the type is the last part of VirtualSystemType.</summary>
        private static IEnumerable<PSObject> Snapshots(ManagementObject vm)
        {
            return Methods.Related(vm, "Msvm_VirtualSystemSettingData", "Msvm_SnapshotOfVirtualSystem").Select(s =>
                new PSObject(s, "VMId", new Guid((string)vm["Name"]), "SnapshotType", ((string)s["VirtualSystemType"]).Split(':').Last()));
        }

        /// <summary>
        /// The VM's hard disk drives (synthetic disk drives among its resources). Controllers are numbered
        /// per type (IDE, SCSI) in the order the VM's settings list them; the location is the drive's
        /// AddressOnParent; the path is the HostResource of the disk whose Parent is the drive.
        /// </summary>
        private static IEnumerable<Drive> Drives(ManagementObject vm)
        {
            ManagementObject settings = Settings(vm);
            List<ManagementObject> resources = Components(settings, "Msvm_ResourceAllocationSettingData");
            List<ManagementObject> disks = Components(settings, "Msvm_StorageAllocationSettingData");
            foreach (ManagementObject resource in resources.Where(r => Same(r["ResourceSubType"], "Microsoft:Hyper-V:Synthetic Disk Drive")))
            {
                ManagementObject controller = resources.First(r => Methods.IsPath(resource["Parent"], r));
                int number = resources.Where(r => Same(Methods.Value(r, "ResourceType"), controller["ResourceType"].ToString())).ToList().IndexOf(controller);
                ManagementObject disk = disks.FirstOrDefault(d => Methods.IsPath(d["Parent"], resource));
                string type = Convert.ToInt32(controller["ResourceType"]) == 5 ? "IDE" : "SCSI";
                int location = int.Parse((string)resource["AddressOnParent"]);
                yield return new Drive
                {
                    Resource = resource, Disk = disk,
                    Shown = new PSObject(resource, "Path", disk == null ? null : ((string[])disk["HostResource"]).FirstOrDefault(), "ControllerType", type,
                        "ControllerNumber", number, "ControllerLocation", location)
                };
            }
        }

        /// <summary>The drives of the VMs (by -VM, the pipeline or -VMName) that match -ControllerType/-Number/-Location.</summary>
        private static IEnumerable<Drive> SelectDrives(CommandCall c)
        {
            return TargetVMs(c).SelectMany(vm => Drives(vm)).Where(d =>
                new[] { "ControllerType", "ControllerNumber", "ControllerLocation" }.All(p => c[p] == null || Same(d.Shown[p], c[p])));
        }

        /// <summary>The one drive with a disk that -VMName and the controller arguments name; none is an error.</summary>
        private static IEnumerable<Drive> OneDrive(CommandCall c)
        {
            Drive drive = SelectDrives(c).FirstOrDefault(d => d.Disk != null);
            if (drive == null)
            {
                throw new ArgumentException(string.Format("No hard disk drive of virtual machine '{0}' is at controller number {1}, location {2}.", c["VMName"], c["ControllerNumber"], c["ControllerLocation"]));
            }
            return new[] { drive };
        }

        /// <summary>Get-VHD: the settings that Msvm_ImageManagementService reads from the file.</summary>
        private static PSObject VhdObject(ManagementScope scope, string path)
        {
            ManagementBaseObject outParams = Call(Query(scope, "SELECT * FROM Msvm_ImageManagementService").First(), "GetVirtualHardDiskSettingData", "Path", path);
            XmlDocument settingData = new XmlDocument();
            settingData.LoadXml((string)outParams["SettingData"]);
            Func<string, string> value = name =>
            {
                XmlNode node = settingData.SelectSingleNode(string.Format("//PROPERTY[@NAME = '{0}']/VALUE", name));
                return node == null ? null : node.InnerText;
            };
            // Only Path, ParentPath and Size are given. Hyper-V's Get-VHD also reports properties
            // such as VhdFormat, VhdType and FileSize.
            return new PSObject(path, "Path", value("Path") ?? path, "ParentPath", value("ParentPath") ?? string.Empty,
                "Size", Convert.ToUInt64(value("MaxInternalSize") ?? "0"));
        }

        /// <summary>
        /// Import-VM and Compare-VM: imports the definition as a planned VM (snapshots from the Snapshots
        /// folder beside the definition's folder). With -Copy the disks that exist are copied to
        /// -VhdDestinationPath (a missing one stays as it is, which validation reports) and the data roots
        /// set to the given paths; when that fails, the planned VM is removed and the error stands.
        /// </summary>
        private static ManagementObject ImportPlanned(CommandCall c)
        {
            ManagementScope scope = Connect(c["ComputerName"], VirtualizationNamespace);
            ManagementObject service = Query(scope, "SELECT * FROM Msvm_VirtualSystemManagementService").First();
            string definition = c["Path"];
            ManagementBaseObject outParams = Call(service, "ImportSystemDefinition", "SystemDefinitionFile", definition,
                "SnapshotFolder", Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(definition)), "Snapshots"));
            ManagementObject planned = Produced(outParams, "ImportedSystem", "Msvm_PlannedComputerSystem");
            if (c.Has("Copy"))
            {
                Discarding(planned, () =>
                {
                    ManagementObject settings = Settings(planned);
                    string folder = c["VhdDestinationPath"];
                    foreach (ManagementObject disk in folder == null ? new List<ManagementObject>() : Components(settings, "Msvm_StorageAllocationSettingData"))
                    {
                        Directory.CreateDirectory(folder);
                        disk["HostResource"] = ((string[])disk["HostResource"]).Select(file =>
                        {
                            string copy = folder.TrimEnd('\\') + @"\" + file.Substring(file.LastIndexOf('\\') + 1);
                            if (!File.Exists(file))
                            {
                                return file;
                            }
                            File.Copy(file, copy, true);
                            return copy;
                        }).ToArray();
                        disk.Put();
                    }
                    foreach (string[] root in new[] { new[] { "ConfigurationDataRoot", "VirtualMachinePath" }, new[] { "SnapshotDataRoot", "SnapshotFilePath" }, new[] { "SwapFileDataRoot", "SmartPagingFilePath" } })
                    {
                        settings[root[0]] = c[root[1]] ?? Methods.Value(settings, root[0]);
                    }
                    settings.Put();
                    return planned;
                });
            }
            return planned;
        }

        /// <summary>Realizes the planned VM; when that fails, the planned VM is removed and the error stands.</summary>
        private static ManagementObject Realize(ManagementObject planned)
        {
            return Discarding(planned, () => Produced(Call(Service(planned, "Msvm_VirtualSystemManagementService"), "RealizePlannedSystem", "PlannedSystem", planned.Path.Path),
                "ResultingSystem", "Msvm_ComputerSystem"));
        }

        /// <summary>Runs the step on the planned VM; when it fails, the planned VM is removed and the error stands.</summary>
        private static ManagementObject Discarding(ManagementObject planned, Func<ManagementObject> step)
        {
            try
            {
                return step();
            }
            catch (Exception)
            {
                Call(Service(planned, "Msvm_VirtualSystemManagementService"), "DestroySystem", "AffectedSystem", planned.Path.Path);
                throw;
            }
        }
    }
}
