/*
 * Declares the single-method IUnknown COM interface of ObjHypervBrowse, which returns a host's VMs
 * as XML in an out string.
 */
using System.Runtime.InteropServices;

namespace WinClusterSvc
{
    /// <summary>
    /// The COM interface of ObjHypervBrowse.
    /// </summary>
    [ComVisible(true), Guid(ObjHypervBrowse.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjHypervBrowse
    {
        bool GetVMsForBrowse(string hostName, string logFileName, out string returnVms, bool debug);
    }
}
