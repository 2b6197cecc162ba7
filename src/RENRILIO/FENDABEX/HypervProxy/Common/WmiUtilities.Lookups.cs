using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Xml;
using RENRILIO.FENDABEX.WMI.CIMv2;

namespace RENRILIO.FENDABEX.HypervProxy.Common
{
    /// <summary>
    /// Lookups of Hyper-V WMI v2 objects (services, VMs, planned VMs, groups, reference points)
    /// and readers of method and job results, used by the proxy and its backup and restore helpers.
    /// </summary>
    static partial class WmiUtilities
    {
        /// <summary>
        /// Every instance of the given class in the scope, e.g. Msvm_CollectionSnapshotService.
        /// </summary>
        internal static ManagementObjectCollection GetCollectionSnapshotService(string wmiClass, ManagementScope scope)
        {
            return Query(scope, "SELECT * FROM " + wmiClass);
        }

        /// <summary>
        /// Every instance of the given class in the scope, e.g. Msvm_CollectionReferencePointService.
        /// </summary>
        internal static ManagementObjectCollection GetCollectionReferencePointService(string wmiClass, ManagementScope scope)
        {
            return GetCollectionSnapshotService(wmiClass, scope);
        }

        /// <summary>
        /// The collection of the given class whose ElementName is the group name, or null.
        /// </summary>
        internal static ManagementObject GetVmObjectcollection(string groupName, string wmiClass, ManagementScope scope)
        {
            return FindFirst(scope, string.Format("SELECT * FROM {0} WHERE ElementName = '{1}'", wmiClass, Cimv2DataProvider.EscapeWqlString(groupName)));
        }

        /// <summary>
        /// The VM group (Msvm_VirtualSystemCollection) with this name, or null.
        /// </summary>
        internal static ManagementObject GetVirtualMachineGroup(string groupName, ManagementScope scope)
        {
            return GetVmObjectcollection(groupName, "Msvm_VirtualSystemCollection", scope);
        }

        /// <summary>
        /// The VM (Msvm_ComputerSystem) whose Name is the VM GUID, or null.
        /// </summary>
        internal static ManagementObject GetVirtualMachinebyId(string vmGuid, ManagementScope scope)
        {
            return FindFirst(scope, string.Format("SELECT * FROM Msvm_ComputerSystem WHERE Name = '{0}'", Cimv2DataProvider.EscapeWqlString(vmGuid)));
        }

        /// <summary>
        /// The VM (Msvm_ComputerSystem) whose ElementName is the VM name, or null.
        /// </summary>
        internal static ManagementObject GetVirtualMachine(string vmName, ManagementScope scope)
        {
            return FindFirst(scope, string.Format("SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '{0}'", Cimv2DataProvider.EscapeWqlString(vmName)));
        }

        /// <summary>
        /// The planned VM (Msvm_PlannedComputerSystem) with this name. Throws when there is none.
        /// </summary>
        internal static ManagementObject GetPlannedVirtualMachine(string vmName, ManagementScope scope)
        {
            return Single(scope, string.Format("SELECT * FROM Msvm_PlannedComputerSystem WHERE ElementName = '{0}'", Cimv2DataProvider.EscapeWqlString(vmName)));
        }

        /// <summary>
        /// The object of the given class whose InstanceID is the given one, or null.
        /// </summary>
        internal static ManagementObject GetVirtualSystemReferencePoint(string instanceId, string wmiClass, ManagementScope scope)
        {
            return FindFirst(scope, string.Format("SELECT * FROM {0} WHERE InstanceID = '{1}'", wmiClass, Cimv2DataProvider.EscapeWqlString(instanceId)));
        }

        /// <summary>
        /// The Msvm_VirtualSystemManagementService of the host.
        /// </summary>
        internal static ManagementObject GetVirtualMachineManagementService(ManagementScope scope)
        {
            return Single(scope, "SELECT * FROM Msvm_VirtualSystemManagementService");
        }

        /// <summary>
        /// The host's Hyper-V defaults (Msvm_VirtualSystemManagementServiceSettingData).
        /// </summary>
        internal static ManagementObject GetVirtualMachineManagementServiceSettings(ManagementScope scope)
        {
            return Single(scope, "SELECT * FROM Msvm_VirtualSystemManagementServiceSettingData");
        }

        /// <summary>
        /// The Msvm_VirtualSystemSnapshotService of the host.
        /// </summary>
        internal static ManagementObject GetVirtualMachineSnapshotService(ManagementScope scope)
        {
            return Single(scope, "SELECT * FROM Msvm_VirtualSystemSnapshotService");
        }

        /// <summary>
        /// The Msvm_ImageManagementService of the host.
        /// </summary>
        internal static ManagementObject GetVirtualMachineImageManagementService(ManagementScope scope)
        {
            return Single(scope, "SELECT * FROM Msvm_ImageManagementService");
        }

        /// <summary>
        /// The current settings (Msvm_VirtualSystemSettingData through Msvm_SettingsDefineState) of a VM or planned VM.
        /// </summary>
        internal static ManagementObject GetVirtualMachineSettings(ManagementObject vm)
        {
            using (ManagementObjectCollection settings = vm.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState",
                null, null, "SettingData", "ManagedElement", false, null))
            {
                return GetFirstObjectFromCollection(settings);
            }
        }

        /// <summary>
        /// The first object of the collection. Throws when the collection is empty.
        /// </summary>
        internal static ManagementObject GetFirstObjectFromCollection(ManagementObjectCollection collection)
        {
            foreach (ManagementObject first in collection)
            {
                return first;
            }
            throw new ManagementException("The WMI query returned no object.");
        }

        /// <summary>
        /// Throws when the collection holds no object of the expected class, unless allowEmpty.
        /// </summary>
        internal static void CheckManagementCollection(ManagementObjectCollection collection, string wmiClass, bool allowEmpty)
        {
            if (!allowEmpty && collection.Count == 0)
            {
                throw new ManagementException(string.Format("No {0} object was returned.", wmiClass));
            }
        }

        /// <summary>
        /// Reads why a method failed: message is the job's error description (or the return value
        /// when no job was started), failedIds the GUIDs of the VMs the failed job affected (null if none).
        /// </summary>
        internal static void GetFailedVMs(ManagementBaseObject outParams, ManagementScope scope, out string message, out HashSet<string> failedIds)
        {
            failedIds = null;
            message = string.Format("The method returned {0}.", outParams["ReturnValue"]);
            if (outParams["Job"] == null)
            {
                return;
            }
            using (ManagementObject job = new ManagementObject(scope, new ManagementPath((string)outParams["Job"]), null))
            using (ManagementObjectCollection affected = job.GetRelated("Msvm_ComputerSystem", "Msvm_AffectedJobElement", null, null, null, null, false, null))
            {
                message = string.Format("Job failed: {0}", job["ErrorDescription"]);
                foreach (ManagementObject vm in affected)
                {
                    if (failedIds == null)
                    {
                        failedIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    }
                    failedIds.Add(vm["Name"].ToString());
                }
            }
        }

        /// <summary>
        /// Adds the MessageID of each error the job reports (GetErrorEx) to errorCodes and
        /// returns true when there is at least one.
        /// </summary>
        internal static bool GetMsvmErrors(ManagementObject job, ArrayList errorCodes)
        {
            using (ManagementBaseObject outParams = job.InvokeMethod("GetErrorEx", null, null))
            {
                string[] errors = (string[])outParams["Errors"];
                foreach (string error in errors ?? new string[0])
                {
                    XmlDocument instance = new XmlDocument();
                    instance.LoadXml(error);
                    XmlNode id = instance.SelectSingleNode("//PROPERTY[@NAME='MessageID']/VALUE");
                    if (id != null)
                    {
                        errorCodes.Add(id.InnerText);
                    }
                }
            }
            return errorCodes.Count > 0;
        }

        private static ManagementObjectCollection Query(ManagementScope scope, string wql)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql)))
            {
                return searcher.Get();
            }
        }

        private static ManagementObject FindFirst(ManagementScope scope, string wql)
        {
            using (ManagementObjectCollection found = Query(scope, wql))
            {
                return found.Count == 0 ? null : GetFirstObjectFromCollection(found);
            }
        }

        private static ManagementObject Single(ManagementScope scope, string wql)
        {
            using (ManagementObjectCollection found = Query(scope, wql))
            {
                return GetFirstObjectFromCollection(found);
            }
        }
    }
}
