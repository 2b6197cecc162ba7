using System;
using System.Collections.Generic;
using System.IO;

namespace RENRILIO.FENDABEX.Common
{
    /// <summary>
    /// Result of a COM call for the client: StatusCode 0 is success.
    /// </summary>
    public class StatusInfo
    {
        public int StatusCode { get; set; }
        public string StatusMessage { get; set; } = String.Empty;
    }

    /// <summary>
    /// What PreRestore hands on to PostRestore through the client: the disks it renamed, per VM.
    /// </summary>
    public class HypervSvcInterop
    {
        public List<PreReleaseVhdInfo> RenamedVhdList { get; set; }

        /// <summary>
        /// The renamed disks of the VM with the given GUID, or null when there are none.
        /// </summary>
        public PreReleaseVhdInfo GetVhdList(string vmGuid)
        {
            return RenamedVhdList == null ? null
                : RenamedVhdList.Find(v => String.Equals(v.VmGuid, vmGuid, StringComparison.InvariantCultureIgnoreCase));
        }
    }

    /// <summary>
    /// The disks of an existing VM that PreRestore renamed out of the way of the restore.
    /// </summary>
    public class PreReleaseVhdInfo
    {
        public string VmName { get; set; }
        public string VmGuid { get; set; }
        public List<VhdPrerestoreMapping> PrerestoreMapping { get; set; } = new List<VhdPrerestoreMapping>();

        /// <summary>
        /// After a good restore: deletes the renamed disks.
        /// </summary>
        public void RemoveTempVhdFiles()
        {
            foreach (VhdPrerestoreMapping map in PrerestoreMapping)
            {
                if (File.Exists(map.RenamedVhdFilePath))
                {
                    File.Delete(map.RenamedVhdFilePath);
                    Logging.LogCreate().Info(String.Format("Pre-restore VHD file {0} has been deleted.", map.RenamedVhdFilePath));
                }
            }
        }

        /// <summary>
        /// After a failed restore: gives the renamed disks their original names back.
        /// </summary>
        public void RenameTempVhdFiles()
        {
            foreach (VhdPrerestoreMapping map in PrerestoreMapping)
            {
                if (File.Exists(map.RenamedVhdFilePath))
                {
                    File.Move(map.RenamedVhdFilePath, map.OriginalVhdFilePath);
                    Logging.LogCreate().Info(String.Format("Pre-restore VHD file {0} has been renamed back to {1}.", map.RenamedVhdFilePath, map.OriginalVhdFilePath));
                }
            }
        }
    }

    /// <summary>
    /// A disk's original path and the path PreRestore renamed it to.
    /// </summary>
    public class VhdPrerestoreMapping
    {
        public string OriginalVhdFilePath { get; set; }
        public string RenamedVhdFilePath { get; set; }
    }

    /// <summary>
    /// VM state names as Hyper-V's PowerShell (Get-VM) reports them.
    /// </summary>
    public static class HypervConstants
    {
        public const string Off = "Off";
        public const string Saved = "Saved";
    }
}
