using System.Collections.Generic;
using System.Management;
using RENRILIO.FENDABEX.Common;

namespace RENRILIO.FENDABEX.HypervProxy.Common
{
    /// <summary>
    /// Imports saved VM and snapshot definitions as planned objects through
    /// Msvm_VirtualSystemManagementService, and removes planned VMs.
    /// </summary>
    internal static class ImportUtilities
    {
        /// <summary>
        /// Imports the VM definition file as a planned VM (ImportSystemDefinition) and returns it.
        /// Throws when the import fails.
        /// </summary>
        internal static ManagementObject ImportVm(ManagementScope scope, string definitionFile, string snapshotFolder, bool generateNewId)
        {
            Logging.LogCreate().Debug(string.Format("===> ImportVm {0}", definitionFile));
            using (ManagementObject vmms = WmiUtilities.GetVirtualMachineManagementService(scope))
            using (ManagementBaseObject inParams = vmms.GetMethodParameters("ImportSystemDefinition"))
            {
                inParams["SystemDefinitionFile"] = definitionFile;
                inParams["SnapshotFolder"] = snapshotFolder;
                inParams["GenerateNewSystemIdentifier"] = generateNewId;
                using (ManagementBaseObject outParams = vmms.InvokeMethod("ImportSystemDefinition", inParams, null))
                {
                    ManagementObject pvm = HypervAdvanceImportRestore.GetImportedPvm(scope, outParams);
                    if (pvm == null)
                    {
                        throw new ManagementException(string.Format("Failed to import the VM definition {0}", definitionFile));
                    }
                    Logging.LogCreate().Debug(string.Format("<=== ImportVm {0}", pvm.Path.Path));
                    return pvm;
                }
            }
        }

        /// <summary>
        /// Imports the snapshot definitions found in the folder into the planned VM
        /// (ImportSnapshotDefinitions) and returns the imported snapshots.
        /// </summary>
        internal static IList<ManagementObject> ImportSnasphotDefinitions(ManagementScope scope, ManagementObject pvm, string snapshotFolder)
        {
            List<ManagementObject> snapshots = new List<ManagementObject>();
            using (ManagementObject vmms = WmiUtilities.GetVirtualMachineManagementService(scope))
            using (ManagementBaseObject inParams = vmms.GetMethodParameters("ImportSnapshotDefinitions"))
            {
                inParams["PlannedSystem"] = pvm.Path.Path;
                inParams["SnapshotFolder"] = snapshotFolder;
                using (ManagementBaseObject outParams = vmms.InvokeMethod("ImportSnapshotDefinitions", inParams, null))
                {
                    if (!WmiUtilities.ValidateOutput(scope, outParams))
                    {
                        throw new ManagementException(string.Format("Failed to import the snapshots in {0}", snapshotFolder));
                    }
                    foreach (string snapshot in (string[])outParams["ImportedSnapshots"] ?? new string[0])
                    {
                        snapshots.Add(new ManagementObject(scope, new ManagementPath(snapshot), null));
                    }
                }
            }
            return snapshots;
        }

        /// <summary>
        /// Destroys the planned VM with this name; failures are only logged.
        /// </summary>
        internal static void RemovePvm(ManagementScope scope, string pvmName)
        {
            HypervAdvanceImportRestore.RemovePvm(scope, pvmName);
        }
    }
}
