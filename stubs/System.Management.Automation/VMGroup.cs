// Stand-in for Windows PowerShell's Hyper-V module: the VM group commands, on the VM collections
// (Msvm_VirtualSystemCollection, members by Msvm_CollectedVirtualSystems) of root\virtualization\v2.
using System.Collections.Generic;
using System.Linq;

namespace System.Management.Automation
{
    internal static partial class Engine
    {
        private static void AddVMGroupCommands()
        {
            Add("Get-VMGroup", "Id,ComputerName", c => FindGroups(c).Select(GroupObject));
            Add("New-VMGroup", "Name,GroupType,Id,ComputerName", c =>
            {
                // This stub accepts only VMCollectionType, while Hyper-V's New-VMGroup also
                // creates groups of ManagementCollectionType.
                if (!Same(c["GroupType"], "VMCollectionType"))
                {
                    throw new ArgumentException(string.Format("Cannot bind parameter 'GroupType': '{0}' is not a supported group type.", c["GroupType"]));
                }
                ManagementObject service = Query(Connect(c["ComputerName"], VirtualizationNamespace), "SELECT * FROM Msvm_CollectionManagementService").First();
                ManagementBaseObject outParams = Call(service, "DefineCollection", "Name", c["Name"], "Id", c["Id"], "Type", (ushort)0);
                return new[] { GroupObject(Produced(outParams, "DefinedCollection", "Msvm_VirtualSystemCollection")) };
            });
            Add("Add-VMGroupMember", "Name,VM,ComputerName", c => ChangeMembers(c, "AddMember"));
            Add("Remove-VMGroupMember", "Name,Id,VM,ComputerName", c => ChangeMembers(c, "RemoveMember"));
            // The Force switch is accepted but ignored, because this stub never asks for
            // confirmation.
            Add("Remove-VMGroup", "Name,Id,ComputerName,Force!", c =>
            {
                foreach (ManagementObject group in FindGroups(c))
                {
                    Call(Service(group, "Msvm_CollectionManagementService"), "DestroyCollection", "Collection", group.Path.Path);
                }
                return Nothing;
            });
        }

        /// <summary>The groups on -ComputerName named by -Name or -Id (all without either); a name or id that matches none is an error.</summary>
        private static List<ManagementObject> FindGroups(CommandCall c)
        {
            List<ManagementObject> groups = Query(Connect(c["ComputerName"], VirtualizationNamespace), "SELECT * FROM Msvm_VirtualSystemCollection")
                .Where(g => (c["Name"] == null || Same(g["ElementName"], c["Name"])) && (c["Id"] == null || new Guid((string)g["CollectionID"]) == new Guid(c["Id"])))
                .ToList();
            if (groups.Count == 0 && (c.Has("Name") || c.Has("Id")))
            {
                throw new ArgumentException(string.Format("Hyper-V was unable to find a virtual machine group with {0} '{1}'.", c.Has("Id") ? "ID" : "name", c["Id"] ?? c["Name"]));
            }
            return groups;
        }

        private static PSObject GroupObject(ManagementObject group)
        {
            // The group object shows only InstanceId here, unlike Hyper-V's VMGroup, which also
            // carries Name, GroupType and its member lists.
            return new PSObject(group, "InstanceId", new Guid((string)group["CollectionID"]));
        }

        /// <summary>Adds (AddMember) or removes (RemoveMember) each -VM in the named group.</summary>
        private static IEnumerable<PSObject> ChangeMembers(CommandCall c, string method)
        {
            foreach (ManagementObject group in FindGroups(c))
            {
                foreach (PSObject vm in c.Objects("VM"))
                {
                    Call(Service(group, "Msvm_CollectionManagementService"), method, "Member", ((ManagementObject)vm.BaseObject).Path.Path, "Collection", group.Path.Path);
                }
            }
            return Nothing;
        }
    }
}
