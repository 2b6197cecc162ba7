/*
 * Declares the COM contract for file-server browsing as an IUnknown-based interface with the
 * InterfaceId GUID of ObjFileServerBrowse. Every method takes a log file name and a debug flag,
 * puts its XML result in an out string and returns a bool for success.
 */
using System.Runtime.InteropServices;

namespace WinClusterSvc
{
    /// <summary>
    /// The COM interface of ObjFileServerBrowse: one method per FileServerBrowse function, each returning its result as XML.
    /// </summary>
    [ComVisible(true), Guid(ObjFileServerBrowse.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjFileServerBrowse
    {
        bool GetFilesOrFoldersByShare(string shareName, string logFileName, out string filesOrFolders, bool debug);
        bool GetOnlyFileServers(string clusterName, string logFileName, out string fileServers, bool debug);
        bool GetFileServersByCluster(string clusterName, string logFileName, out string fileServers, bool debug);
        bool GetFileServersByHost(string hostName, string logFileName, out string fileServers, bool debug);
        /// <summary>
        /// Unlike GetFileShares, this also takes hostName, the node that owns the file server.
        /// </summary>
        bool GetFileSharesByHost(string fileServerName, string hostName, string logFileName, out string fileShares, bool debug);
        bool GetFileShares(string fileServerName, string logFileName, out string fileShares, bool debug);
    }
}
