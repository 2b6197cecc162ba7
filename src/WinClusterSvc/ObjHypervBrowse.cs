/*
 * Lists the Hyper-V virtual machines of a host or failover cluster for a COM client and returns
 * them as serialized XML. GetVMsForBrowse first asks the local computer for its name and asks the
 * host for its cluster name. It then takes one of two paths: the standalone path lists the
 * realized VMs on this node, leaving out those that are cluster resources; the cluster path lists
 * the cluster's VM configuration resources. Both paths append HypervVm entries to a shared list,
 * and that list is then enriched with path and VHD data before serialization. Every COM entry
 * point is framed by EnterComMethod and ExitComMethod, which open and close a per-call log.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Authentication;
using System.Security.Permissions;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.WMI.Virtualization;
using RENRILIO.FENDABEX.XML.Serialization;
using RENRILIO.FENDABEX.PowerShell.HypervProxy;

namespace WinClusterSvc
{
    /// <summary>
    /// ClassInterfaceType.None generates no class interface, so COM clients reach this object only
    /// through the interfaces it implements.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None), Guid(ClassId)]
    public class ObjHypervBrowse : IObjHypervBrowse
    {
        #region IDs

        /// <summary>
        /// This CLSID appears both in the Guid attribute above and in the riid check of
        /// ObjHypervBrowseClassFactory, so changing it changes both.
        /// </summary>
        internal const string ClassId = "F678F363-C5A9-3612-A934-367AC966CDDC";
        internal const string InterfaceId = "F678F363-C5A9-3612-A934-367AC966CDDD";
        internal const string EventsId = "F678F363-C5A9-3612-A934-367AC966CDDE";
        /// <summary>
        /// AppId and ServiceName are used by Register to register the class as served by the local
        /// service; Unregister needs only AppId.
        /// </summary>
        internal const string AppId = "F678F363-C5A9-3612-A934-367AC966CDDF";
        internal const string ServiceName = "WinClusterSvc";
        #endregion

        #region class members

        /// <summary>
        /// Called during COM registration of the assembly; the exception is logged and then
        /// rethrown so the registration tool sees the failure.
        /// </summary>
        [ComRegisterFunction, EditorBrowsable(EditorBrowsableState.Never)]
        public static void Register(Type t)
        {
            try
            {
                WinClusterCom.RegasmRegisterLocalService(t, new Guid(AppId), ServiceName);
            }
            catch (Exception exception)
            {
                Logging.LogCreate().Error(string.Format("Exception in Register {0}.", exception.Message));
                throw exception;
            }
        }

        /// <summary>
        /// Mirrors Register: it removes the local-service registration under the same AppId, and a
        /// failure is logged and rethrown.
        /// </summary>
        [ComUnregisterFunction, EditorBrowsable(EditorBrowsableState.Never)]
        public static void Unregister(Type t)
        {
            try
            {
                WinClusterCom.RegasmUnregisterLocalService(t, new Guid(AppId));
            }
            catch (Exception exception)
            {
                Logging.LogCreate().Error(string.Format("Exception in UnRegister {0}.", exception.Message));
                throw exception;
            }
        }
        #endregion

        #region IObjHypervBrowse Members

        /// <summary>
        /// Returns true with the XML in returnVms on success. It returns false with returnVms left
        /// empty when the caller is rejected or when any step throws, because the exception is
        /// logged here and not passed on to the COM client.
        /// </summary>
        public bool GetVMsForBrowse(string hostName, string logFileName, out string returnVms, bool debug)
        {
            bool retVal = true;
            returnVms = string.Empty;

            // On false, EnterComMethod has already closed the alternate log, so this returns
            // without calling ExitComMethod.
            if (false == EnterComMethod(logFileName, "GetVMsForBrowse", debug))
            {
                return false;
            }

            try
            {
                List<HypervVm> vmList = new List<HypervVm>();
                string clusterName = string.Empty;
               
                string currentNode = string.Empty;
                string output = string.Empty;
                
                HypervPSRestore psProxy = new HypervPSRestore();
                psProxy.HypervPSInterface();
                // Only the first result is used, and the error output is not checked here. If no
                // row comes back, currentNode stays empty, and only "localhost" or a cluster-name
                // match can then select a branch.
                var results = psProxy.ExecutePowerShellCommandString("(Get-WmiObject -Class Win32_ComputerSystem -Property Name).Name", out output);
                foreach (PSObject result in results)
                {
                    currentNode = result.ToString();
                    Logging.LogCreate().Debug(string.Format("currentNode: {0}", currentNode));
                    break;
                }

                // The comparisons lowercase both sides, so they ignore case. For example, hostName
                // "NODE1" with currentNode "node1" takes the standalone branch, and a hostName
                // equal to the cluster name takes the cluster branch. Any other name throws, which
                // makes the method return false.
                bool isClustered = psProxy.GetClusterName(hostName, out clusterName);
                if (currentNode.ToLower() == hostName.ToLower() || hostName.ToLower() == "localhost")
                {
                    Logging.LogCreate().Debug(string.Format("currentNode: {0}", currentNode));
                    Logging.LogCreate().Debug(string.Format("hostName: {0}", hostName));
                    GetNonClusteredVMs(hostName, ref vmList);
                }
                else if (isClustered && clusterName.ToLower() == hostName.ToLower())
                {
                    Logging.LogCreate().Debug(string.Format("clusterName {0}", clusterName));
                    Logging.LogCreate().Debug(string.Format("hostName {0}", hostName));
                    GetClusteredVMs(hostName, ref vmList);
                }
                else
                {
                    throw new Exception(string.Format("Failed to determine environment."));
                }
                
                // Each VM gets its Path and VHD file list here. VmVhdMapList is cleared after the
                // lookup, so the serialized list holds no map for any VM.
                HypervDataProvider dataProvider = new HypervDataProvider();
                foreach (HypervVm vMachine in vmList)
                {
                    vMachine.Path = dataProvider.QueryVmsBasicPathOnly(vMachine);
                    Logging.LogCreate().Debug(string.Format("GetVMsForBrowse getting vhd info for VMName:{0} Path:{1}", vMachine.VmName, vMachine.Path));
                    dataProvider.GetVhdFileListOnly(vMachine, false);
                    vMachine.VmVhdMapList = null;
                }
                returnVms = XMLSerialization.SerializeHypervVMList(vmList);
                Logging.LogCreate().Info(string.Format("GetVMsForBrowse with disk info : {0}", returnVms));
            }
            catch (Exception e)
            {
                retVal = false;

                Logging.LogCreate().Error(string.Format("Exception in GetVMsForBrowse {0}", e.Message));
            }

            // This runs after both success and a caught exception, so every successful
            // EnterComMethod is paired with exactly one exit.
            ExitComMethod("GetVMsForBrowse");

            return retVal;
        }

        /// <summary>
        /// Checks cluster membership again itself, so a direct call on a host that is not clustered
        /// throws. Results are appended to vmList, which is not cleared first.
        /// </summary>
        public void GetClusteredVMs(string strHostName, ref List<HypervVm> vmList)
        {
            string err = string.Empty;
            Logging.LogCreate().Debug(string.Format("===> GetClusteredVMs."));
            
            HypervPSRestore psScripts = new HypervPSRestore();
            psScripts.HypervPSInterface();
            string clusterName = string.Empty;
            bool isClustered = psScripts.GetClusterName(strHostName, out clusterName);
            if (!isClustered)
            {
                throw new Exception("Invalid call, this is not a clustered environment");
            }
            // Returns one object per cluster resource of the VM configuration type. The
            // OwnerGroup, OwnerNode, Name and PrivateProperties fields read later must be listed
            // in -Property.
            string query = string.Format("Get-WMIObject -namespace \"root\\mscluster\" -Class mscluster_resource -Property \"PrivateProperties, OwnerGroup, OwnerNode, State, Name\" -Filter \"Type='Virtual Machine Configuration'\"");
            var results = psScripts.ExecutePowerShellCommandString(query, out err );

            // Any error text fails the whole listing, even when some results came back.
            if (!string.IsNullOrEmpty(err))
            {
                Logging.LogCreate().Debug(string.Format("Error string: {0}", err));
                throw new Exception(string.Format("GetClusteredVMs failed with {0}.", err)); 
            }

            PopulateClusterVMProperties(results, ref vmList);
            Logging.LogCreate().Debug(string.Format("<=== GetClusteredVMs."));
        }

        /// <summary>
        /// Lists the realized VMs of this node that are not cluster resources, with this node as
        /// their owner. Results are appended to vmList.
        /// </summary>
        public void GetNonClusteredVMs(string strHostName, ref List<HypervVm> vmList)
        {
            string err = string.Empty;
            string currentNode = strHostName;
            
            Logging.LogCreate().Debug(string.Format("===> GetNonClusteredVMs."));
            HypervPSRestore psScripts = new HypervPSRestore(); 
            psScripts.HypervPSInterface();
            // If the query returns no rows, currentNode keeps strHostName as its fallback value.
            var results = psScripts.ExecutePowerShellCommandString("(Get-WmiObject -Class Win32_ComputerSystem -Property Name).Name", out err);
            
            if (!string.IsNullOrEmpty(err))
            {
                Logging.LogCreate().Debug(string.Format("Error string: {0}", err));
                throw new Exception(err);
            }
            foreach (PSObject result in results)
            {
                currentNode = result.ToString();
                Logging.LogCreate().Debug(string.Format("currentNode: {0}", currentNode));
                break;
            }

            string clusterName = string.Empty;
            HashSet<string> clusteredVmIds = null;
            // On a clustered host, the IDs of the VMs that are cluster resources are gathered
            // first, so the standalone listing can leave them out.
            bool isClustered = psScripts.GetClusterName(strHostName, out clusterName);
            if (isClustered)
            {
                clusteredVmIds = new HashSet<string>();
                string query = string.Format("Get-WMIObject -namespace \"root\\mscluster\" -Class mscluster_resource -Property \"PrivateProperties\" -Filter \"Type='Virtual Machine Configuration'\"");
                results = psScripts.ExecutePowerShellCommandString(query, out err);
                if (!string.IsNullOrEmpty(err))
                {
                    Logging.LogCreate().Debug(string.Format("Error string: {0}", err));
                    throw new Exception(err); 
                }
                PopulateClusterVMIds(results, ref clusteredVmIds);
            }

            // The Realized system type keeps only live VM settings objects, so snapshot settings
            // are not listed; rows with no VirtualSystemIdentifier are also filtered out.
            string queryAgain = string.Format("Get-WmiObject -namespace \"root\\virtualization\\v2\" -Class Msvm_VirtualSystemSettingData -Property \"VirtualSystemIdentifier, ConfigurationDataRoot, SnapshotDataRoot, ElementName, Version\" -Filter \"VirtualSystemIdentifier != NULL AND VirtualSystemType = 'Microsoft:Hyper-V:System:Realized'\"");
            results = psScripts.ExecutePowerShellCommandString(queryAgain, out err);

            if (!string.IsNullOrEmpty(err))
            {
                Logging.LogCreate().Debug(string.Format("Error string: {0}", err));
                throw new Exception(string.Format("GetNonClusteredVMs failed with {0}.", err));
            }
            PopulateNonClusterVMProperties(results, currentNode, clusteredVmIds, ref vmList);
            Logging.LogCreate().Debug(string.Format("<=== GetNonClusteredVMs."));
        }

        /// <summary>
        /// Stores each VmID in uppercase, and PopulateNonClusterVMProperties also uppercases before
        /// its lookup, so the match ignores case. A repeated ID is stored once.
        /// </summary>
        private void PopulateClusterVMIds(Collection<PSObject> results, ref HashSet<string> clusteredVmIds)
        {
            Logging.LogCreate().Debug(string.Format("===> PopulateClusterVMIds."));
            foreach (PSObject result in results)
            {
                ManagementBaseObject resource = (ManagementBaseObject)result.Properties["PrivateProperties"].Value;
                string vmGuidPropName = resource["VmID"].ToString().ToUpper();
                if (!clusteredVmIds.Contains(vmGuidPropName))
                {
                    clusteredVmIds.Add(vmGuidPropName);
                    Logging.LogCreate().Debug(string.Format("Added id {0} to clustered Vm Ids", vmGuidPropName));
                }
            }
            Logging.LogCreate().Debug(string.Format("<=== PopulateClusterVMIds."));
        }

        /// <summary>
        /// Builds one HypervVm per cluster resource. A missing PrivateProperties field or a missing
        /// VmStoreRootPath throws, which fails the whole call.
        /// </summary>
        private void PopulateClusterVMProperties(Collection<PSObject> results, ref List<HypervVm> vmList)
        {
            Logging.LogCreate().Debug(string.Format("===> PopulateClusterVMProperties."));
            foreach (PSObject result in results)
            {
                HypervVm hvVM = new HypervVm();
                ManagementBaseObject resource = (ManagementBaseObject)result.Properties["PrivateProperties"].Value;

                // The VM name is taken from the resource's owner group, not from the resource
                // name.
                hvVM.VmName = result.Properties["OwnerGroup"].Value.ToString();
                Logging.LogCreate().Debug(string.Format("VmName: {0}", hvVM.VmName));

                hvVM.VmGuidName = resource["VmID"].ToString().ToUpper();
                Logging.LogCreate().Debug(string.Format("VmGuidName: {0}", hvVM.VmGuidName));

                hvVM.OwnerNodeName = result.Properties["OwnerNode"].Value.ToString();
                Logging.LogCreate().Debug(string.Format("OwnerNodeName: {0}", hvVM.OwnerNodeName));

                string resourceName = result.Properties["Name"].Value.ToString();
                Logging.LogCreate().Debug(string.Format("resourceName: {0}", resourceName));
                // Every occurrence of "Configuration " is removed. For example, "Virtual Machine
                // Configuration VM1" becomes "Virtual Machine VM1".
                hvVM.CsvResourceName = resourceName.Replace("Configuration ", "");
                Logging.LogCreate().Debug(string.Format("CsvResourceName: {0}", hvVM.CsvResourceName));

                // A missing VmVersion leaves VMVersion unset and only logs an error. A value that
                // is not numeric makes UInt32.Parse throw instead.
                if(resource["VmVersion"] != null)
                { 
                Logging.LogCreate().Debug(string.Format("Parsing the VmVersion {0} for Vm {1}", resource["VmVersion"].ToString(), hvVM.VmName));
                UInt32 vmVersion = UInt32.Parse(resource["VmVersion"].ToString());
                // Example: a VmVersion of 2049 is at least 0x800 (2048) but below 0x802 (2050), so
                // it falls in the middle band.
                if (vmVersion >= 0x00000802)
                {
                    hvVM.VMVersion = ClusterConstants.VM_Version_8_2Plus;
                }
                else if (vmVersion >= 0x00000800)
                {
                    hvVM.VMVersion = ClusterConstants.VM_Version_8_And_8_1; 
                }
                else
                {
                    hvVM.VMVersion = ClusterConstants.VM_Version_8Minus;
                }

                Logging.LogCreate().Debug(string.Format("VMVersion: {0}", hvVM.VMVersion));
                }
                else
                {
                    Logging.LogCreate().Error(string.Format("Failed to get the Version for VM {0}",hvVM.VmName)); 
                }

                hvVM.ExternalDataRoot = resource["VmStoreRootPath"].ToString();
                Logging.LogCreate().Debug(string.Format("ExternalDataRoot: {0}", hvVM.ExternalDataRoot));

                // lower_path[0] on an empty root path throws IndexOutOfRangeException, which makes
                // GetVMsForBrowse return false.
                string lower_path = hvVM.ExternalDataRoot.ToLower();
                
                // A path that contains ClusterStorage and does not start with a backslash is CSV.
                // A path that starts with a backslash and does not contain ClusterStorage is SMB.
                // Anything else is Local, including a backslash path that contains ClusterStorage.
                if(lower_path.Contains(ClusterConstants.ClusterStorage) && lower_path[0] != '\\')
				{
					hvVM.VMStorage = "CSV";
				}	
				else if(! lower_path.Contains(ClusterConstants.ClusterStorage) && lower_path[0] == '\\')
				{
					hvVM.VMStorage = "SMB";
				}
				else
				{
					hvVM.VMStorage = "Local";
				}
				Logging.LogCreate().Debug(string.Format("VMStorage: {0}", hvVM.VMStorage));

                Logging.LogCreate().Info(string.Format("VM name: {0} \t VM GUID: {1}",hvVM.VmName,hvVM.VmGuidName));

                vmList.Add(hvVM);
            }
            Logging.LogCreate().Debug(string.Format("<=== PopulateClusterVMProperties."));
        }

        /// <summary>
        /// currentNode becomes the owner of every VM listed here.
        /// </summary>
        private void PopulateNonClusterVMProperties(Collection<PSObject> results, string currentNode, HashSet<string> clusteredVmIds, ref List<HypervVm> vmList)
        {
            Logging.LogCreate().Debug(string.Format("===> PopulateNonClusterVMProperties."));
            foreach (PSObject result in results)
            {
                // The ID is uppercased only for the lookup; VmGuidName keeps the case returned by
                // WMI.
                string vmGuidPropName = result.Properties["VirtualSystemIdentifier"].Value.ToString();

                // When clusteredVmIds is null (host not clustered) or empty, every realized VM is
                // included.
                if (clusteredVmIds == null || clusteredVmIds.Count == 0 || !clusteredVmIds.Contains(vmGuidPropName.ToUpper()))
                {
                    HypervVm hvVM = new HypervVm();
                    hvVM.VmName = result.Properties["ElementName"].Value.ToString();
                    Logging.LogCreate().Debug(string.Format("VmName: {0}", hvVM.VmName));

                    hvVM.VmGuidName = vmGuidPropName;
                    Logging.LogCreate().Debug(string.Format("VmGuidName: {0}", hvVM.VmGuidName));

                    hvVM.OwnerNodeName = currentNode;
                    Logging.LogCreate().Debug(string.Format("OwnerNodeName: {0}", hvVM.OwnerNodeName));

                    if (result.Properties["Version"].Value != null)
                    {
                        Logging.LogCreate().Debug(string.Format("Parsing the VM Version {0} for VM {1}", result.Properties["Version"].Value.ToString(), hvVM.VmName));
                        // Invariant culture makes a value such as "9.0" parse the same way
                        // whatever the service's locale is.
                        double vmVersion = double.Parse(result.Properties["Version"].Value.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                        if (vmVersion >= ClusterConstants.VM_Version_8_2)
                            hvVM.VMVersion = ClusterConstants.VM_Version_8_2Plus;
                        else if (vmVersion >= ClusterConstants.VM_Version_8)
                            hvVM.VMVersion = ClusterConstants.VM_Version_8_And_8_1;
                        else
                        {
                            hvVM.VMVersion = ClusterConstants.VM_Version_8Minus;
                        }

                        Logging.LogCreate().Debug(string.Format("VMVersion: {0}", hvVM.VMVersion));
                    }
                    else
                    {
                        Logging.LogCreate().Error(string.Format("Failed to get the Version for VM {0}", hvVM.VmName));
                    }

                    hvVM.ExternalDataRoot = result.Properties["ConfigurationDataRoot"].Value.ToString();
                    Logging.LogCreate().Debug(string.Format("ExternalDataRoot: {0}", hvVM.ExternalDataRoot));

                    // SnapshotDataRoot is filled only on this path; clustered entries leave it
                    // unset.
                    hvVM.SnapshotDataRoot = result.Properties["SnapshotDataRoot"].Value.ToString();
                    Logging.LogCreate().Debug(string.Format("SnapshotDataRoot: {0}", hvVM.SnapshotDataRoot));

                    // This uses the same CSV/SMB/Local rule as the cluster path, so an empty root
                    // path throws here too.
                    string lower_path = hvVM.ExternalDataRoot.ToLower();

                    if(lower_path.Contains(ClusterConstants.ClusterStorage) && lower_path[0] != '\\')
                    {
                    	hvVM.VMStorage = "CSV";
                    }
                    else if(! lower_path.Contains(ClusterConstants.ClusterStorage) && lower_path[0] == '\\')
                    {
                    	hvVM.VMStorage = "SMB";
                    }
                    else
                    {
                    	hvVM.VMStorage = "Local";
                    }
                    Logging.LogCreate().Debug(string.Format("VMStorage: {0}", hvVM.VMStorage));
                    Logging.LogCreate().Info(string.Format("VM name: {0} \t VM GUID: {1}",hvVM.VmName,hvVM.VmGuidName));
                    vmList.Add(hvVM);
                }
            }
            Logging.LogCreate().Debug(string.Format("<=== PopulateNonClusterVMProperties."));
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Returns false instead of throwing when logging setup fails or the caller check fails.
        /// Callers must then skip ExitComMethod.
        /// </summary>
        internal static bool EnterComMethod(string logFileName, string methodName, bool debug)
        {
            bool retVal = true;

            try
            {
                // Logging is redirected before the caller check, so a rejected call is still
                // recorded in the requested file.
                Logging.LogCreate().SetAlternateLogFile(logFileName);
                Logging.LogCreate().EnableDebugFromPlugin(debug);

                Logging.LogCreate().Info(string.Format("--------------------Start [{0}] log ------------------", ClusterConstants.winClusterSvcDisplayName));

                Logging.LogCreate().Debug(string.Format("==================> Com Enter {0}.", methodName));

                if (!Security.IsCallerValid())
                {
                    throw new UnauthorizedAccessException("The caller is not valid.");
                }
            }
            catch (Exception excp)
            {
                Logging.LogCreate().Debug(string.Format("Error in EnterComMethod {0}", excp.Message));

                // Closing the log here means a failed entry leaves no alternate log open.
                Logging.LogCreate().CloseAlternateLogFile();

                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Undoes the setup done by EnterComMethod: it restores the debug setting and closes the
        /// per-call log. It must run only after EnterComMethod returned true.
        /// </summary>
        internal static void ExitComMethod(string methodName)
        {
            Logging.LogCreate().ResetDebugFromPlugin();

            Logging.LogCreate().Debug(string.Format("<=================== Com Exit {0}", methodName));

            Logging.LogCreate().Info(string.Format("----------------------End [{0}] log -------------------", ClusterConstants.winClusterSvcDisplayName));
            
            Logging.LogCreate().CloseAlternateLogFile();
        }
        #endregion
    }
}
