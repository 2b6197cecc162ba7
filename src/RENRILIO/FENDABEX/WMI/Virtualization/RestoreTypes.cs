using System.Collections.Generic;

namespace RENRILIO.FENDABEX.WMI.Virtualization
{
    /// <summary>
    /// Where a restored file came from and where it goes.
    /// </summary>
    public class RestoreMap
    {
        public string RestoreSource { get; set; }
        public string RestoreDestination { get; set; }
    }

    /// <summary>
    /// A file that was restored under another name than its original one.
    /// </summary>
    public class RenamedFileNames
    {
        public string RenamedFileName { get; set; }
        public string OriginalFileName { get; set; }
    }

    /// <summary>
    /// The incremental restore data of a VM: the differencing disks to merge.
    /// </summary>
    public class VmIncrementalInfo
    {
        public List<ChildVhdFile> AvhdFileList { get; set; } = new List<ChildVhdFile>();
    }

    /// <summary>
    /// A differencing disk (avhd/avhdx) file.
    /// </summary>
    public class ChildVhdFile
    {
        public string File { get; set; }
    }
}
