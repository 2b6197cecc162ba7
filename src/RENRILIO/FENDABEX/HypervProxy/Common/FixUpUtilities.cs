using System.Collections.Generic;
using System.Management;
using RENRILIO.FENDABEX.WMI.Virtualization;

namespace RENRILIO.FENDABEX.HypervProxy.Common
{
    /// <summary>
    /// Repairs a planned VM before it is realized: validation, restored VHD locations and data roots.
    /// </summary>
    internal static class FixUpUtilities
    {
        /// <summary>
        /// Runs ValidatePlannedSystem on the planned VM and returns its output (ReturnValue, Job).
        /// </summary>
        internal static ManagementBaseObject ValidatePlannedVirtualMachine(ManagementObject pvm, ManagementScope scope)
        {
            using (ManagementObject vmms = WmiUtilities.GetVirtualMachineManagementService(scope))
            using (ManagementBaseObject inParams = vmms.GetMethodParameters("ValidatePlannedSystem"))
            {
                inParams["PlannedSystem"] = pvm.Path.Path;
                return vmms.InvokeMethod("ValidatePlannedSystem", inParams, null);
            }
        }

        /// <summary>
        /// Points the planned VM's disks that were restored elsewhere to their restore destinations.
        /// </summary>
        internal static bool FixPvmVhdPaths(ManagementScope scope, ManagementObject pvm, HypervVm vm)
        {
            return HypervVmConfigModification.ModifyVmDisksPath(scope, pvm, vm, RestoredPaths(vm));
        }

        /// <summary>
        /// Points the disks of an imported snapshot that were restored elsewhere to their restore destinations.
        /// </summary>
        internal static bool FixVhdPaths(ManagementScope scope, ManagementObject snapshot, HypervVm vm)
        {
            return HypervVmConfigModification.UpdateSnapshotDiskPath(scope, ref snapshot, vm.VmName, RestoredPaths(vm), null);
        }

        /// <summary>
        /// Sets the planned VM's configuration root to vm.ExternalDataRoot and its snapshot and
        /// swap file roots to vm.SnapshotDataRoot.
        /// </summary>
        internal static bool FixVirtualSystemSettingData(ManagementScope scope, ManagementObject pvm, HypervVm vm)
        {
            return HypervVmConfigModification.ModifyVirtualSystemSettingData(scope, pvm, vm.VmName,
                vm.ExternalDataRoot + @"\Virtual Machines", vm.SnapshotDataRoot + @"\Snapshots");
        }

        // The VM's restore map as original path -> restored path.
        private static List<StringToStringMapEntry> RestoredPaths(HypervVm vm)
        {
            return vm.RestoreMapList.ConvertAll(map => new StringToStringMapEntry { Key = map.RestoreSource, Value = map.RestoreDestination });
        }
    }
}
