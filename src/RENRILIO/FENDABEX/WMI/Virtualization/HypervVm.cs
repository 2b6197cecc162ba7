using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RENRILIO.FENDABEX.WMI.Virtualization
{
    /// <summary>
    /// One Hyper-V VM as it travels between the COM client (as XML) and the providers.
    /// Strings start empty and lists start empty, so a VM read from XML that leaves an element
    /// out can still be used.
    /// </summary>
    public class HypervVm
    {
        public string VmName { get; set; } = String.Empty;
        public string VmGuidName { get; set; } = String.Empty;
        public string OwnerNodeName { get; set; } = String.Empty;
        /// <summary>WMI object path of the VM's Msvm_ComputerSystem.</summary>
        public string Path { get; set; } = String.Empty;
        public HypervVmState VmState { get; set; }
        public string ExternalDataRoot { get; set; } = String.Empty;
        public string SnapshotDataRoot { get; set; } = String.Empty;
        public string BaseVhdRoot { get; set; } = String.Empty;
        /// <summary>"CSV", "SMB" or "Local".</summary>
        public string VMStorage { get; set; } = String.Empty;
        public string FQDN { get; set; } = String.Empty;
        public string OS { get; set; } = String.Empty;
        /// <summary>One of the ClusterConstants.VM_Version_* buckets.</summary>
        public string VMVersion { get; set; } = String.Empty;
        public string ConfigXmlFile { get; set; } = String.Empty;
        public string CsvGroupName { get; set; } = String.Empty;
        public string CsvResourceName { get; set; } = String.Empty;
        public bool HasSharedDisks { get; set; }
        public bool HasPassthroughDisks { get; set; }
        public bool EnableIncremental { get; set; }
        public bool IsIncremental { get; set; }
        public bool IsRedirectedRestore { get; set; }
        /// <summary>"incremental" asks for RCT extents.</summary>
        public string BackupLevel { get; set; } = String.Empty;
        public HypervVmCheckpointStatus ChkPointStatus { get; set; }
        public HypervRCTExtentsStatus ExtentsStatus { get; set; }
        public string VmGroupName { get; set; } = String.Empty;
        public string VmGroupId { get; set; } = String.Empty;
        public string SnapshotCollectionPath { get; set; } = String.Empty;
        public string RecoverySnapshotId { get; set; } = String.Empty;
        public string RctCollectionPath { get; set; } = String.Empty;
        public List<FilePath> ConfigFilesList { get; set; } = new List<FilePath>();
        public List<VhdInfo> VhdList { get; set; } = new List<VhdInfo>();
        public List<VhdMap> VmVhdMapList { get; set; } = new List<VhdMap>();
        public List<StringToStringMapEntry> RctIdsMap { get; set; } = new List<StringToStringMapEntry>();
        public List<RestoreMap> RestoreMapList { get; set; } = new List<RestoreMap>();
        public List<RenamedFileNames> RenamedFileNamesList { get; set; } = new List<RenamedFileNames>();
        public VmIncrementalInfo VmIncrInfo { get; set; } = new VmIncrementalInfo();

        /// <summary>
        /// Names of the properties to write when this VM is serialized; null writes them all.
        /// </summary>
        [XmlIgnore]
        public List<string> SerialisedAttributes { get; set; }

        /// <summary>
        /// Copies this VM's cluster group, resource and owner node onto the entry of vmList with
        /// the same VM GUID; a VM that is not in the list is left out.
        /// </summary>
        public void AddVmPropToVmList(ref List<HypervVm> vmList)
        {
            HypervVm target = vmList.Find(vm => String.Equals(vm.VmGuidName, VmGuidName, StringComparison.InvariantCultureIgnoreCase));
            if (target != null)
            {
                target.CsvGroupName = CsvGroupName;
                target.CsvResourceName = CsvResourceName;
                target.OwnerNodeName = OwnerNodeName;
            }
        }
    }
}
