using System;
using System.Management;
using System.Threading;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.WMI.Virtualization;

namespace RENRILIO.FENDABEX.HypervProxy.Common
{
    /// <summary>
    /// Checks the results of Hyper-V WMI methods and jobs.
    /// </summary>
    static partial class WmiUtilities
    {
        /// <summary>
        /// Checks the output of a WMI method: ReturnValue 0 is success, 4096 (job started) waits
        /// for the job named by the Job out-parameter and checks it, any other value is a failure.
        /// A failure is logged when printErrors is set, throws a ManagementException when
        /// throwIfFailed is set, and returns false otherwise.
        /// </summary>
        internal static bool ValidateOutput(ManagementScope scope, ManagementBaseObject outParams, bool throwIfFailed = false, bool printErrors = true)
        {
            UInt32 returnValue = (UInt32)outParams["ReturnValue"];
            if (returnValue == (UInt32)WmiReturnCode.started)
            {
                using (ManagementObject job = new ManagementObject(scope, new ManagementPath((string)outParams["Job"]), null))
                {
                    return ValidateJobOutput(scope, job, throwIfFailed, printErrors);
                }
            }
            return Result(returnValue == (UInt32)WmiReturnCode.completedWithNoError, String.Format("The WMI method failed with ReturnValue {0}.", returnValue), throwIfFailed, printErrors);
        }

        /// <summary>
        /// Waits for a Msvm_ConcreteJob to end. It succeeded when it is Completed (JobState 7)
        /// with ErrorCode 0; a failure is handled as in ValidateOutput.
        /// </summary>
        internal static bool ValidateJobOutput(ManagementScope scope, ManagementObject job, bool throwIfFailed, bool printErrors)
        {
            job.Get();
            while ((UInt16)job["JobState"] == (UInt16)JobState.Starting || (UInt16)job["JobState"] == (UInt16)JobState.Running)
            {
                Thread.Sleep(500);
                job.Get();
            }
            bool completed = (UInt16)job["JobState"] == (UInt16)JobState.Completed && Convert.ToUInt32(job["ErrorCode"]) == 0;
            return Result(completed, String.Format("The WMI job {0} ended in state {1} with error {2}: {3}",
                job["InstanceID"], job["JobState"], job["ErrorCode"], job["ErrorDescription"]), throwIfFailed, printErrors);
        }

        private static bool Result(bool success, string failure, bool throwIfFailed, bool printErrors)
        {
            if (!success && printErrors)
            {
                Logging.LogCreate().Error(failure);
            }
            if (!success && throwIfFailed)
            {
                throw new ManagementException(failure);
            }
            return success;
        }
    }
}
