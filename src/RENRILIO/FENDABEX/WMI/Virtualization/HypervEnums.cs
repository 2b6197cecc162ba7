namespace RENRILIO.FENDABEX.WMI.Virtualization
{
    /// <summary>
    /// Which cluster VMs a browse returns. ShowAll and ShowBoth are the same value: no storage
    /// filter.
    /// </summary>
    public enum VmBrowseType
    {
        ShowAll = 0,
        ShowBoth = ShowAll,
        ShowCSV = 1,
        ShowSMB = 2
    }

    /// <summary>
    /// The state of a VM as the client sees it.
    /// </summary>
    public enum HypervVmState
    {
        Unknown,
        Online,
        Offline,
        Paused,
        Suspended,
        Pending
    }

    /// <summary>
    /// Msvm_ComputerSystem.EnabledState values.
    /// </summary>
    public enum HypervWmiVmState
    {
        Enabled = 2,
        Disabled = 3,
        Paused = 32768,
        Suspended = 32769,
        Starting = 32770,
        Snapshotting = 32771,
        Saving = 32773,
        Stopping = 32774,
        Pausing = 32776,
        Resuming = 32777
    }

    /// <summary>
    /// Whether the backup checkpoint of a VM was taken; a VM starts as passed.
    /// </summary>
    public enum HypervVmCheckpointStatus
    {
        Passed_chkpoint,
        Failed_chkpoint
    }

    /// <summary>
    /// Whether the changed extents of a VM's disks were read.
    /// </summary>
    public enum HypervRCTExtentsStatus
    {
        Extents_success,
        Extents_failed
    }

    /// <summary>
    /// CIM_ConcreteJob.JobState values.
    /// </summary>
    public enum JobState
    {
        Starting = 3,
        Running = 4,
        Completed = 7
    }

    /// <summary>
    /// ReturnValue of a WMI method.
    /// </summary>
    public enum WmiReturnCode : uint
    {
        completedWithNoError = 0,
        started = 4096
    }
}
