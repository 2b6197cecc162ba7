/*
 * Declares the COM contract that ObjHypervProxy implements, exposed as an IUnknown-based interface
 * whose identifier is taken from ObjHypervProxy.InterfaceId. Because no dispatch interface is
 * offered, clients call members by vtable position rather than by name, so the order of the
 * declarations fixes each slot. No member uses PreserveSig, so each call returns an HRESULT and
 * the declared return value travels as an out-retval. An exception thrown in the implementation
 * therefore reaches the caller as a failing HRESULT, not as a false result.
 */
using System.Runtime.InteropServices;
using RENRILIO.FENDABEX.WMI.Virtualization;

namespace RENRILIO.FENDABEX.HypervProxy
{
    /// <summary>
    /// The COM interface of ObjHypervProxy: its public methods whose parameters COM can carry.
    /// </summary>
    [ComVisible(true), Guid(ObjHypervProxy.InterfaceId), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjHypervProxy
    {
        /// <summary>
        /// This member takes the first slot after IUnknown's three methods; inserting or reordering
        /// members above any method shifts the slots that compiled clients call.
        /// </summary>
        bool GetDefaultRestorePath(string xmlVms, out string outputxmlVms);
        bool UpdateConfigXMLSnapshot(string ComputerName, string ConfigXmlFile);
        string GetObjInfo();
        /// <summary>
        /// Strings cross as BSTR values and bool as VARIANT_BOOL under default COM marshaling; each
        /// out string is allocated by the callee and freed by the caller.
        /// </summary>
        bool PreRestore(bool overWrite, string xmlVMs, string logFileName, out string outputSvcInterop, out string statusMessage, bool debug);
        bool PostRestore(string xmlVMs, string xmlSvcInterop, string logFileName, out string outputXmlVMs, bool debug);
        bool MergeVHDs(string computerName, string xmlVMs, string logFileName, out string outputXmlVMs, bool debug);
        bool ResetIncrementalFlag(string xml_str, string logFileName, out string outputXmlVMs, bool debug);
        bool SetIncrementalFlagForCluster(string xmlInVmlist, out string xmlOutVmlist, bool enableIncremental, string logFileName, bool debug);
        bool GetIncrementalFlagForCluster(string xmlInVmlist, out string xmlOutVmlist, string logFileName, bool debug);
        bool CheckifClientinstalled(string nodeName, string logFileName, bool debug);
        bool ChangeCSVOwnership(string owner, string logFileName, string csv, bool debug);
        bool PrepareVmsForBackup(string clusterName, string targetsXml, bool enableIncremental, string logFileName, out string xmlVmList, bool debug, bool skipSavedStateData);
        /// <summary>
        /// VmBrowseType crosses as its underlying integer, so renumbering that enum changes what
        /// existing callers' values mean.
        /// </summary>
        bool GetClusterVMs(string clusterName, string nodeName, bool getdetails, VmBrowseType filterType, string xmlInVmlist, out string xmlOutVmlist, string logFileName, bool debug, bool skipSavedStateData);
        /// <summary>
        /// In and out parameters may be mixed in any position, but the exact sequence is part of
        /// the binary signature, so existing callers must pass them in this order.
        /// </summary>
        bool GetTargetVMsForRCT(string hostName, bool getdetails, VmBrowseType filterType, string xmlInVmlist, out string xmlOutVmlist, string logFileName, bool debug, bool skipSavedStateData, out string vmMergeInProgress);
        bool GetProxyVmsForBrowse(string clusterName, VmBrowseType filterType, string logFileName, out string returnVMs, bool debug);
        bool AddToCluster(string computerName, string xmlVMs, string logFileName, out string outputXmlVMs, bool debug);
        bool RemoveFromCluster(string computerName, string xmlVMs, string logFileName, out string outputXmlVMs, bool debug);
        bool PurgeVMFromCluster(string xmlVMs, string logFileName, out string outputSvcInterop, out string statusMessage, bool debug);
        /// <summary>
        /// This is a separate member from PurgeVMFromCluster because a COM client binds to each
        /// slot's exact parameter list, so extending that method in place would break compiled
        /// callers.
        /// </summary>
        bool PurgeVMFromClusterEx(string xmlVMs, string logFileName, out string outputSvcInterop, out string statusMessage, bool debug, out string outputRenamedVhds, bool renameDisks);
        bool AddVMToCluster(string xmlVMs, string logFileName, out string outputXmlVMs, bool debug);
        bool MoveVMstoClusterNode(string nodeName, string xmlVMs, string logFileName, out string outputXmlVMs, bool debug);
        bool RemoveVMfromHyperV(string xmlVMs, string logFileName, bool debug);
        bool RemoveVHDfromHypervVM(string strOwnerNodeName, string strGUID, string strVMName, string strControllerType, string strControllerNumber, string strControllerLocation, string strLogFileName, bool bDebug);
        bool RemoveVMFromCluster(string xmlVMs, string logFileName, out string outputXmlVMs, bool debug);
        bool ModifyConfigFile(string logFileName, string ownerName, string inputConfigFile, string configPath, string snapshotPath, string exportPath, string xmlVhdPaths, string snapshotIdList, string xmlInVmlist, bool newGuid, bool debug, string alternateVhdPath, string defaultDataRoot);
        bool ImportVmForRCTRestore(string logFileName, string ownerName, string inputConfigFile, string configPath, string snapshotPath, string xmlVhdPaths, string xmlInVmlist, string vmGroupName, string vmGroupId, bool useNewGuid, string diskmap, string snapid, bool debug);
        /// <summary>
        /// The string result is returned to COM as the out-retval BSTR behind the HRESULT, like the
        /// bool results of the other members.
        /// </summary>
        string GetWMINameSpace(string groupOwner);
        /// <summary>
        /// Each int crosses as a 32-bit signed value.
        /// </summary>
        bool RCTAdvanceCreateCheckpoint(string hostName, string inputxmlVMs, string logFileName, int guestBackupLevel, int consistentyLevel, int backup_batch_size, out string resultOutVmXml, bool debug, bool savePartialBackup, string backupLevel, string callerVarDir, bool bPromoteToFullOnExtentsError, bool bDbgRCTExtents);
        bool RCTAdvanceCreateRefPoint(string inputxmlVMs, string logFileName, out string resultOutVmXml, bool debug, bool savePartialBackup);
        bool RCTAdvanceBackupCleanup(string logFileName, string inputxmlVMs, bool debug);
        bool RCTDestroyRefPoint(string inputXmlVms, string logFileName, bool debug, out string outputXmlVms);
        bool RctVMGroupCleanup(string logFileName, bool debug, string inputXmlVms);
        bool RctDestroySnapshotForVMCollection(string inputXmlVms, string logFileName, bool debug, out string outList);
        bool RCTCleanupStaleSnapshotEntries(string hostName, bool isCluster, string logFileName, bool debug);
        /// <summary>
        /// New members belong after this one, so that the slots of all earlier members stay where
        /// existing clients expect them.
        /// </summary>
        bool RCTDestroyRctIds(string inputXmlVms, string logFileName, bool debug, out string outList);
    }
}
