/*
 * Exposes Hyper-V backup operations to a COM caller, and most of its methods exchange VM lists as
 * XML strings and report success as a bool. Every public method first calls EnterComMethod with
 * the log file name and returns false at once if that fails. Otherwise it does its work in a try
 * block and calls ExitComMethod after the catch, so the exit call runs on success and on
 * exception, but only after a successful enter. Input XML becomes HypervVm lists through
 * XMLSerialization, the work goes to WMI, PowerShell or cluster providers, and results or failed
 * VMs are serialized into an out parameter. GetTargetVMsForRCT takes the longest path: it detects
 * a standalone or clustered host, filters and groups VMs by owner node, checks merge status, then
 * queries each node in parallel.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

using RENRILIO.FENDABEX.WMI;
using RENRILIO.FENDABEX.WMI.Virtualization;
using RENRILIO.FENDABEX.WMI.CIMv2;
using RENRILIO.FENDABEX.WMI.MSCluster;
using RENRILIO.FENDABEX.PowerShell.HypervProxy;
using RENRILIO.FENDABEX.PowerShell.FailOverClusters;
using RENRILIO.FENDABEX.XML.Serialization;

using RENRILIO.FENDABEX.Common;
using System.Threading.Tasks;
using WinClusterSvc;

namespace RENRILIO.FENDABEX.HypervProxy
{
    /// <summary>
    /// Com CallableWrapper Class which interops with Backup Application
    /// </summary>
    public partial class ObjHypervProxy : IObjHypervProxy
    {
        //Function to initiate VHD file merge.
        public bool MergeVHDs(string computerName, string xmlVMs, string logFileName, out string outputXmlVMs, bool debug)
        {
            // For each AVHD file of each VM, walks the parent chain up to its root disk, merges
            // the AVHD into that root, then updates the VM configuration. ret starts false and
            // each step overwrites it, so with no VMs or no AVHD entries nothing sets it and the
            // method returns false. Otherwise the final value is the result of the last
            // UpdateConfigXmlForVM call, unless a failure was recorded.
            outputXmlVMs = "";
            bool ret = false;

            if (false == EnterComMethod(logFileName, "MergeVHDs", debug))
            {
                return false;
            }

            // A VM is added once for each failing step of each AVHD, so the same VM can appear
            // several times in the returned XML.
            List<HypervVm> vmsFailed = new List<HypervVm>();

            try
            {
                List<HypervVm> vms = XMLSerialization.DeserializeHyperVVms(xmlVMs);
                foreach (HypervVm vm in vms)
                {
                    foreach (ChildVhdFile avhdFile in vm.VmIncrInfo.AvhdFileList)
                    {
                        // Walks from the child disk up the chain until ParentVHDForChildVHD
                        // reports no parent. Example: a.avhdx has parent b.avhdx, whose parent is
                        // base.vhdx. The walk gets b, then base, then an empty result, so
                        // grandParentVhdPath ends as base.vhdx, the root disk.
                        string parentVhdPath = avhdFile.File, grandParentVhdPath = string.Empty;

                        while (true)
                        {
                            ret = ParentVHDForChildVHD(computerName, parentVhdPath, out grandParentVhdPath);
                            // A failed lookup is logged and recorded but does not stop the walk;
                            // the loop still ends only when the returned path is empty.
                            if (false == ret)
                            {
                                Logging.LogCreate().Error(String.Format("ParentVHDForChildVHD failed for VM {0}, child VHD {1}.", vm.VmName, avhdFile.File));
                                vmsFailed.Add(vm);
                            }

                            if (grandParentVhdPath == string.Empty)
                            {
                                grandParentVhdPath = parentVhdPath;
                                break;	//break the loop when we've reached the parent
                            }
                            else
                            {
                                parentVhdPath = grandParentVhdPath;	//check if there is another grandparent
                            }
                        }
                                                  
                        // The child AVHD is merged directly into the root disk found above. The
                        // configuration is then updated with the same pair of paths, whether or
                        // not the merge succeeded.
                        ret = MergeVHDForVM(computerName, avhdFile.File, grandParentVhdPath);
                        if (false == ret)
                        {
                            Logging.LogCreate().Error(String.Format("MergeVHDs failed for VM {0}.", vm.VmName));
                            vmsFailed.Add(vm);
                        }

                        ret = UpdateConfigXmlForVM(computerName, vm, avhdFile.File, grandParentVhdPath);
                        if (false == ret)
                        {
                            Logging.LogCreate().Error(String.Format("UpdateConfigXmlForVM failed for VM {0}.", vm.VmName));
                            vmsFailed.Add(vm);
                        }
                    }
                }

                //returning the list of VMs that caused the failure in MergeVHDs method.
                // Any failure above fails the method, whatever the later steps returned.
                if (vmsFailed.Count > 0)
                {
                    ret = false;
                    outputXmlVMs = XMLSerialization.SerializeHypervVMList(vmsFailed);
                }
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(String.Format("Exception in MergeVHDs {0}.", e.Message));
            }

            ExitComMethod("MergeVHDs");
            
            return ret;
        }

        //Function to reset the incremental flag.
        public bool ResetIncrementalFlag(string xml_str, string logFileName, out string outputXmlVMs, bool debug)
        {
            // Passes the whole deserialized list to HypervDataProvider.ResetIncrementalFlag and
            // serializes the list it returns. Any exception, including malformed input XML, gives
            // false with empty output.
            outputXmlVMs = "";
            bool ret = false;

            if (false == EnterComMethod(logFileName, "ResetIncrementalFlag", debug))
            {
                return false;
            }

            try
            {
                Logging.LogCreate().Info(String.Format("Start ResetIncrementalFlag."));
                List<HypervVm> vms = XMLSerialization.DeserializeHyperVVms(xml_str);
                HypervDataProvider hypervProvider = new HypervDataProvider();
                List<HypervVm> resetVMs = hypervProvider.ResetIncrementalFlag(vms);
                ret = true;
                outputXmlVMs = XMLSerialization.SerializeHypervVMList(resetVMs);
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(String.Format("Exception in reseting the EnableIncrementalBackup flag {0}", e.Message));
            }

            ExitComMethod("ResetIncrementalFlag");
            
            return ret;
        }
        
        /// <summary>
        /// Sets or clears the incremental backup flag on each VM through WMI on the VM's owner node
        /// and returns the VMs that were changed. A per-VM failure only drops that VM from the
        /// output. An exception inside the loop stops processing but still returns true with the
        /// VMs handled so far. Only failures outside the loop, such as bad input XML, return false.
        /// </summary>
        public bool SetIncrementalFlagForCluster(string xmlInVmlist, out string xmlOutVmlist, bool enableIncremental, string logFileName, bool debug)
        {
            bool ret = false;
            xmlOutVmlist = string.Empty;
			
            if (false == EnterComMethod(logFileName, "SetIncrementalFlagForCluster", debug))
            {
                return ret;
            }

            try
            {
                Logging.LogCreate().Info(String.Format("Start SetIncrementalFlagForCluster"));

                List<HypervVm> vmlist = XMLSerialization.DeserializeHyperVVms(xmlInVmlist);
                List<HypervVm> outputList = new List<HypervVm>();
                HypervDataProvider hypervProvider = new HypervDataProvider();
                try
                {
                    foreach (HypervVm vm in vmlist)
                    {
                        // The scope is the virtualization v2 namespace on the owner node; for
                        // example, owner HV01 gives \\HV01\root\virtualization\v2.
                        string scopePath = @"\\" + vm.OwnerNodeName + @"\root\virtualization\v2";

                        if (false == hypervProvider.SetIncrementalFlag(scopePath, vm, enableIncremental, 1000))
                        {
                            Logging.LogCreate().Error(String.Format("Failed to set the IncrementalBackupEnabled flag for the VM {0}", vm.VmName));
                            continue;
                        }
                        else
                        {
                            Logging.LogCreate().Info(String.Format("Successful in setting the IncrementalBackupEnabled flag for VM {0}", vm.VmName));
                        }
                        outputList.Add(vm);
                    }
                }
                catch (Exception e)
                {
                    Logging.LogCreate().Error(String.Format("Exception in setting the IncrementalBackupEnabled flag: {0}", e.Message));
                }

                xmlOutVmlist = XMLSerialization.SerializeHypervVMList(outputList);
                ret = true;
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(String.Format("Exception in Setting the SetIncrementalFlagForCluster flag {0}", e.Message));
            }

            ExitComMethod("SetIncrementalFlagForCluster");

            return ret;
        }

        /// <summary>
        /// Reads the incremental backup flag for each VM from its owner node's WMI namespace, under
        /// the same result rules as SetIncrementalFlagForCluster. VMs whose read fails are omitted,
        /// and an exception inside the loop keeps the VMs already read. The output holds the same
        /// objects that were passed to GetIncrementalFlag.
        /// </summary>
        public bool GetIncrementalFlagForCluster(string xmlInVmlist, out string xmlOutVmlist, string logFileName, bool debug)
        {
            bool ret = false;
            xmlOutVmlist = string.Empty;

            if (false == EnterComMethod(logFileName, "GetIncrementalFlagForCluster", debug))
            {
                return false;
            }

            try
            {
                Logging.LogCreate().Info(String.Format("Start GetIncrementalFlagForCluster"));

                List<HypervVm> vmlist = XMLSerialization.DeserializeHyperVVms(xmlInVmlist);
                List<HypervVm> outputList = new List<HypervVm>();

                HypervDataProvider hypervProvider = new HypervDataProvider();
                try
                {
                    foreach (HypervVm vm in vmlist)
                    {
                        string scopePath = @"\\" + vm.OwnerNodeName + @"\root\virtualization\v2";

                        if (false == hypervProvider.GetIncrementalFlag(scopePath, vm))
                        {
                            Logging.LogCreate().Error(String.Format("Failed to Get the IncrementalBackupEnabled flag for the VM {0}", vm.VmName));
                            continue;
                        }
                        else
                        {
                            Logging.LogCreate().Info(String.Format("Successful in getting the IncrementalBackupEnabled flag for VM {0}",vm.VmName));
                        }
                        outputList.Add(vm);
                    }
                }
                catch (Exception e)
                {
                    Logging.LogCreate().Error(String.Format("Exception in getting the IncrementalBackupEnabled flag: {0}", e.Message));
                }

                xmlOutVmlist = XMLSerialization.SerializeHypervVMList(outputList);
                ret = true;
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(String.Format("Exception in Getting the GetIncrementalFlagForCluster flag {0}", e.Message));
            }

            ExitComMethod("GetIncrementalFlagForCluster");

            return ret;
        }

        //verify if pluggin is installed.
        public bool CheckifClientinstalled(string nodeName, string logFileName, bool debug)
        {
            // Returns true only when both the base client and the Hyper-V plugin are installed on
            // nodeName. The plugin is looked up only after the base client is found, under
            // pluginNamePrefix followed by hypervPluginName, and each missing product is logged on
            // its own.
            bool ret = true;

            if (false == EnterComMethod(logFileName, "CheckifClientinstalled", debug))
            {
                return false;
            }

            try
            {
                Cimv2DataProvider cimv2 = new Cimv2DataProvider();
                ret = cimv2.IsProductInstalled(nodeName, ClusterConstants.baseClientName);
                if (true == ret)
                {
                    ret = cimv2.IsProductInstalled(nodeName, (ClusterConstants.pluginNamePrefix + ClusterConstants.hypervPluginName));
                    if (false == ret)
                    {
                        Logging.LogCreate().Error(String.Format("Garladex Hyper-V Plugin not installed on {0}", nodeName));
                    }
                }
                else
                {
                    Logging.LogCreate().Error(String.Format("Garladex Base Client not installed on {0}", nodeName));
                }
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(String.Format("Windows Exception occured while checking garladex client installation {0}.", e.Message));
            }

            ExitComMethod("CheckifClientinstalled");
            
            return ret;
        }

        //Method to change ownership of CSVs.
        public bool ChangeCSVOwnership(string owner, string logFileName, string csv, bool debug)
        {
            // Returns the result of MoveCSVOwnership for the given owner and CSV. An exception
            // while creating the PowerShell interface or moving the volume gives false.
            bool ret = true;

            if (false == EnterComMethod(logFileName, "ChangeCSVOwnership", debug))
            {
                return false;
            }

            try
            {
                ClusterPSInterface psCluster = new ClusterPSInterface();
                ret = psCluster.MoveCSVOwnership(owner, csv);
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(String.Format("Exception in ChangeCSVOwnership {0}.", e.Message));
            }

            ExitComMethod("ChangeCSVOwnership");

            return ret;
        }

        /// <summary>
        /// Builds the list of VMs to back up on the cluster through
        /// HypervDataProvider.PrepareVmsForBackup and returns it as XML. An empty targetsXml is
        /// passed on as an empty filter list without being deserialized. A null targetsXml throws
        /// on Length and, like any other exception, returns false with empty output.
        /// </summary>
        public bool PrepareVmsForBackup(string clusterName, string targetsXml, bool enableIncremental, string logFileName, out string xmlVmList, bool debug, bool skipSavedStateData)
        {
            bool ret = false;
            xmlVmList = "";

            if (false == EnterComMethod(logFileName, "PrepareVmsForBackup", debug))
            {
                return false;
            }

            try
            {
                Logging.LogCreate().Debug(String.Format("Start PrepareVmsForBackup: clusterName {0}, TargetXml {1}, Incremental flag {2}", clusterName, targetsXml, enableIncremental));
                List<HypervVm> inputFilter = new List<HypervVm>();
              
                if (targetsXml.Length != 0)
                {
                    inputFilter = XMLSerialization.DeserializeHyperVVms(targetsXml);
                }
               
                HypervDataProvider hypervDataProvider = new HypervDataProvider();

                List<HypervVm> targetsList = hypervDataProvider.PrepareVmsForBackup(clusterName, inputFilter, enableIncremental, skipSavedStateData);

                xmlVmList = XMLSerialization.SerializeHypervVMList(targetsList);

                ret = true;
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(String.Format("Exception in PrepareVmsForBackup {0}.", e.Message));
            }

            ExitComMethod("PrepareVmsForBackup");

            return ret;
        }

        /// <summary>
        /// Fills a VM list for the cluster through HypervDataProvider.GetClusterVMs and returns it
        /// as XML. The filter is passed by ref, so the serialized list is whatever the provider
        /// leaves in that variable, not necessarily the list created here.
        /// </summary>
        public bool GetClusterVMs(string clusterName, string nodeName, bool getdetails, VmBrowseType filterType, string xmlInVmlist, out string xmlOutVmlist, string logFileName, bool debug, bool skipSavedStateData)
        {
            bool ret = false;
            xmlOutVmlist = string.Empty;
            if (false == EnterComMethod(logFileName, "GetClusterVMs", debug))
            {
                return ret;
            }
            try
            {
                Logging.LogCreate().Debug(String.Format("Start GetClusterVMs: clusterName {0}, TargetXml {1}, BrowseType flag {2}", clusterName, xmlInVmlist, filterType));
                List<HypervVm> inputfilter = new List<HypervVm>();
                if (xmlInVmlist.Length != 0)
                {
                    inputfilter = XMLSerialization.DeserializeHyperVVms(xmlInVmlist);
                }
                HypervDataProvider hypervDataProvider = new HypervDataProvider();
                hypervDataProvider.GetClusterVMs(clusterName, nodeName, getdetails, filterType, ref inputfilter, skipSavedStateData, false);
                xmlOutVmlist = XMLSerialization.SerializeHypervVMList(inputfilter);

                ret = true;
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(String.Format("Exception in GetClusterVMs {0}.", e.Message));
            }

            ExitComMethod("GetClusterVMs");

            return ret;
        }

        //this is the main method to get VMs for a particular host.
        public bool GetTargetVMsForRCT(string hostName, bool getdetails, VmBrowseType filterType, string xmlInVmlist, out string xmlOutVmlist, string logFileName, bool debug, bool skipSavedStateData, out string vmMergeInProgress)
        {
            // Returns the VMs on hostName, either all of them or only those named in xmlInVmlist,
            // with details queried per owner node when getdetails is set. ret starts true and only
            // the catch clears it. Any thrown condition, such as failed cluster validation, an
            // unknown environment or an empty result, therefore gives false with empty output.
            // vmMergeInProgress stays the string "false" unless ValidateVMMergeStatus sets it to
            // "true".
            bool ret = true, fClusterValidated = true;
            
            xmlOutVmlist = string.Empty;
            vmMergeInProgress = "false";
            
            if (false == EnterComMethod(logFileName, "GetTargetVMsForRCT", debug))
            {
                return false;
            }
            
            try
            {
                List<HypervVm> targetVmList = null; //the caller is interested only in these VMs
                HypervPSRestore persistentExec = HypervPSRestoreInterface;
 
                if (xmlInVmlist.Length > 0)
                {
                    targetVmList = XMLSerialization.DeserializeHyperVVms(xmlInVmlist);
                    Logging.LogCreate().Debug(String.Format("targetVmList.Count: {0}", targetVmList.Count));
                }
                
                List<HypervVm> allVmList = new List<HypervVm>(); //this is what we will fill
                
                string retVal = string.Empty;
                string currentNode = string.Empty;
                string currentCluster = string.Empty;
                
                ObjHypervBrowse browseProvider = new ObjHypervBrowse();

                //1. Check for the current node 
                Collection<PSObject> results = persistentExec.ExecutePowerShellCommandString("(Get-WmiObject -Class Win32_ComputerSystem -Property Name).Name", out retVal);
                // Only the first returned object is used. If the command returns nothing,
                // currentNode stays empty, and only the localhost or cluster-name branches below
                // can match.
                foreach (PSObject compName in results)
                {
                    currentNode = compName.ToString();
                    Logging.LogCreate().Debug(String.Format("currentNode: {0}", currentNode));
                    break;
                }

                //2. Check if the node is part of a cluster and what the cluster name is.
                bool isClustered = persistentExec.GetClusterName(hostName, out currentCluster);
                // A host in a named cluster must pass ValidateVmHostClusters before anything is
                // listed. A failed check is turned into an exception so it reaches the common
                // catch.
                if (true == isClustered && currentCluster.Length > 0)
                {
                    fClusterValidated = ValidateVmHostClusters(currentCluster);
                    if (fClusterValidated == false)
                    {
                        throw new Exception(String.Format("Failed to validate shared storage path"));
                    }
                }
                
                //3. do actual WMI query based on the conditions above.
                if (currentNode.ToLower() == hostName.ToLower() || hostName.ToLower() == "localhost")
                {
                    // Names are compared lower-cased, so HV01 matches hv01. A host that is this
                    // node or localhost counts as standalone even if it is also a cluster member,
                    // because this test runs before the cluster-name test.
                    Logging.LogCreate().Debug(String.Format("Getting the list of Non Clustered VMs"));
                    browseProvider.GetNonClusteredVMs(hostName, ref allVmList);
                }
                else if ((isClustered == true) && (currentCluster.ToLower() == hostName.ToLower()))
                {
                    Logging.LogCreate().Debug(String.Format("Getting the list of Clustered VMs"));
                    // This branch is taken only when hostName is the cluster name itself. A
                    // hostName naming another node of the cluster matches neither branch and ends
                    // in the exception below.
                    browseProvider.GetClusteredVMs(hostName, ref allVmList);

                    //NOTE: Only the node where the proxy services runs needs to have these flags set
                    this.isClustered = true;
                    // These fields and the static flag are set here and nothing in this method
                    // clears them, so they stay set for later calls.
                    this.strClusterName = currentCluster;
                    HypervAdvanceBackup.isClustered = true;
                }
                else
                {
                    throw new Exception(String.Format("Failed to determine environment."));
                }

                //At this point is processed allVmList if targetVMList is set only bring this VMs other empty?
                if (targetVmList != null && targetVmList.Count > 0 && allVmList.Count > 0)
                {
                    // Each requested VM is matched by GUID when it has one, otherwise by name. A
                    // match is replaced in place by the discovered object, so the result carries
                    // the host's data. Requests with neither key, or with no match, are removed.
                    Logging.LogCreate().Debug(String.Format("targetVmList.Count: {0}", targetVmList.Count));
                    Logging.LogCreate().Debug(String.Format("allVmList.Count: {0}", allVmList.Count));
                    // Walks backwards so RemoveAt(i) shifts only entries already visited. Example:
                    // with three requests where the middle one is unknown, i=2 is replaced, i=1 is
                    // removed, and i=0 still points at the first request.
                    for (int i = targetVmList.Count - 1; i >= 0; --i)
                    {
                        int res = -1;
                        if (!String.IsNullOrEmpty(targetVmList[i].VmGuidName))
                        {
                            res = allVmList.FindIndex(delegate(HypervVm vm) { return (vm.VmGuidName == targetVmList[i].VmGuidName); });
                        }
                        else if (!String.IsNullOrEmpty(targetVmList[i].VmName))
                        {
                            res = allVmList.FindIndex(delegate(HypervVm vm) { return (vm.VmName == targetVmList[i].VmName); });
                        }

                        if (res > -1)
                        {
                            Logging.LogCreate().Debug(String.Format("Adding VM {0}:{1} to targetVmList", targetVmList[i].VmName, targetVmList[i].VmGuidName));
                            targetVmList[i] = allVmList[res];
                        }
                        else
                        {
                            //remove item from the 
                            targetVmList.RemoveAt(i);
                        }
                    }

                    // The matched objects are still referenced from targetVmList, so clearing
                    // allVmList drops only the full list.
                    allVmList.Clear();
                }
                else 
                {
                    //Nothing was requested as a filter, we return everything; it can only happen during browse operation.
                    targetVmList = allVmList;
                    // Here targetVmList and allVmList are one list object, so the storage filter
                    // and the Clear below act on both. This branch is also taken when a filter was
                    // given but the host returned no VMs, which then ends in the Nothing to backup
                    // exception.
                    Logging.LogCreate().Debug(String.Format("Writer level: targetVmList.Count: {0}", targetVmList.Count));
                    Logging.LogCreate().Debug(String.Format("Writer level: allVmList.Count: {0}", allVmList.Count));
                }
                
                // ShowCSV and ShowSMB keep only VMs whose VMStorage is exactly CSV or SMB; any
                // other filter type keeps them all.
                if (filterType == VmBrowseType.ShowCSV)
				{
					targetVmList.RemoveAll(vm => vm.VMStorage != "CSV");  
				}
				else if (filterType == VmBrowseType.ShowSMB)
				{
					targetVmList.RemoveAll(vm => vm.VMStorage != "SMB");		
				}			
                
                // An empty list after filtering is raised as an exception, so the caller gets
                // false instead of an empty XML list.
                if (targetVmList.Count == 0)
                {
                    throw new Exception(String.Format("Nothing to backup"));
                }

                // Grouping drops VMs without an owner node. The list is then cleared so it can be
                // refilled from the groups below, which now hold the only references to the VMs.
                Dictionary<String, List<HypervVm>> ownerVmlist = GroupByOwnerNode(targetVmList);
                targetVmList.Clear();
                

                ValidateVMMergeStatus(ownerVmlist, ref vmMergeInProgress);
               
                Logging.LogCreate().Debug(String.Format("Querying the target VMs for properties..."));

                // Each owner node is queried on its own thread with its own provider and WMI
                // connection, up to the limit in ConfigData.ParallelOps. Without getdetails the
                // grouped entries pass through unchanged. The lock is needed because List<T> is
                // not safe for concurrent Add, and the final order depends on which node finishes
                // first. An exception on any node surfaces from Parallel.ForEach and makes the
                // method return false.
                Parallel.ForEach(ownerVmlist.Keys, ConfigData.ParallelOps, delegate(string strOwnerNode)
                {
                    List<HypervVm> targetEntries = ownerVmlist[strOwnerNode];
                    string scopePath = @"\\" + strOwnerNode + @"\root\virtualization\v2";
                    HypervDataProvider dataProvider = new HypervDataProvider();
                    dataProvider.scope = dataProvider.GetWmiConnection(scopePath);

                    if (getdetails) targetEntries = dataProvider.QueryVmsFullEx(scopePath, targetEntries, skipSavedStateData, false);
                    foreach (HypervVm v in targetEntries)
                    {
                        lock (targetVmList)
                        {
                            targetVmList.Add(v);
                        }
                    }
                });

                Logging.LogCreate().Debug(String.Format("Querying the target VMs for properties... Done"));
                xmlOutVmlist = XMLSerialization.SerializeHypervVMList(targetVmList);
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(String.Format("Exception in GetTargetVMsForRCT {0}", e.Message));
                ret = false;
            }

            ExitComMethod("GetTargetVMsForRCT");
            
            return ret;
        }

        /// <summary>
        /// Runs validateTargetMergeStatus for each owner node's VMs in parallel, with one WMI
        /// connection per node, and lets no exception reach the caller. The outcome depends only on
        /// elapsed wall-clock time. If the whole check took more than 5 minutes, even when it
        /// failed, vmMergeInProgress becomes "true"; otherwise it keeps the caller's value.
        /// </summary>
        private void ValidateVMMergeStatus(Dictionary<String, List<HypervVm>> targetVmList, ref string vmMergeInProgress)
        {
            Logging.LogCreate().Debug(String.Format("===> ValidateVMMergeStatus."));

            try
            {
                Logging.LogCreate().Info(string.Format("Checking if Disk Merge is in progress for target virtual machines"));

                DateTime start = DateTime.Now;
                try
                {
                    Parallel.ForEach(targetVmList.Keys, ConfigData.ParallelOps, delegate(string strOwnerNode)
                    {
                        List<HypervVm> targetEntries = targetVmList[strOwnerNode];
                        string scopePath = @"\\" + strOwnerNode + @"\root\virtualization\v2";

                        HypervDataProvider hypervProvider = new HypervDataProvider();
                        hypervProvider.scope = hypervProvider.GetWmiConnection(scopePath);

                        hypervProvider.validateTargetMergeStatus(targetEntries);
                        return;
                    });
                }
                catch (Exception e)
                {
                    // Exceptions from the parallel loop arrive here and are logged as warnings;
                    // the elapsed time is still measured below.
                    Logging.LogCreate().Warn(string.Format("Failed to check for VMs Merge status: {0}", e.Message));
                }

                DateTime endTime = DateTime.Now;
                TimeSpan timeSpan = endTime - start;

                if (timeSpan.TotalMinutes > 5)      //If operation took more than 5 minutes
                {
                    vmMergeInProgress = "true";
                }

                Logging.LogCreate().Info(string.Format("Checking for Disk Merge progress for target virtual machines is complete"));
            }
            catch (Exception e)
            {
                Logging.LogCreate().Warn(String.Format("Failed to validate VMs Merge status: {0}", e.Message));
            }

            Logging.LogCreate().Debug(String.Format("<=== ValidateVMMergeStatus."));
        }

        /// <summary>
        /// Groups VMs into lists keyed by owner node name, compared case-insensitively so HV01 and
        /// hv01 share one list. VMs with an empty OwnerNodeName are logged and left out, and each
        /// list keeps the input order.
        /// </summary>
        private Dictionary<String, List<HypervVm>> GroupByOwnerNode(List<HypervVm> targetVmList)
        {
            Logging.LogCreate().Debug(String.Format("===> GroupByOwnerNode."));
            Dictionary<String, List<HypervVm>> ownerVmlist = new Dictionary<String, List<HypervVm>>(StringComparer.InvariantCultureIgnoreCase);
         
            foreach (HypervVm vm in targetVmList)
            {
                if (vm.OwnerNodeName.Length == 0)
                {
                    Logging.LogCreate().Warn(String.Format("Ignoring VM {0} as it could not be found in the cluster", vm.VmName));
                    continue;
                }

                Logging.LogCreate().Debug(String.Format("vm.OwnerNodeName for vm.VmName {0} is {1}", vm.VmName, vm.OwnerNodeName));
                if (ownerVmlist.ContainsKey(vm.OwnerNodeName))
                {
                    ownerVmlist[vm.OwnerNodeName].Add(vm);
                }
                else
                {
                    List<HypervVm> newList = new List<HypervVm>();

                    newList.Add(vm);
                    Logging.LogCreate().Debug(String.Format("Adding vm.OwnerNodeName {0} for the list ownerVmlist", vm.OwnerNodeName));
                    ownerVmlist.Add(vm.OwnerNodeName, newList);
                }
            }

            Logging.LogCreate().Debug(String.Format("<=== GroupByOwnerNode."));
            return ownerVmlist;
        }


        /// <summary>
        /// Lists cluster VMs for browsing through ClusterDataProvider, passing ShowAll, ShowSMB or
        /// ShowCSV on as requested. For a filter type outside these three, vmlist is still null
        /// when it reaches SerializeHypervVMList.
        /// </summary>
        public bool GetProxyVmsForBrowse(string clusterName, VmBrowseType filterType, string logFileName, out string returnVMs, bool debug)
        {
            returnVMs = "";
            
            bool ret = false;
            if (false == EnterComMethod(logFileName, "GetProxyVmsForBorwse", debug))
            {
                return false;
            }

            try
            {
                ClusterDataProvider ClusterDataProvider = new ClusterDataProvider();

                List<HypervVm> vmlist = null;
                switch (filterType)
                {
                    case VmBrowseType.ShowAll:
                        Logging.LogCreate().Info("Browse all the clustered VMs.");
                        vmlist = ClusterDataProvider.GetClusterVMsForBrowse(clusterName, VmBrowseType.ShowAll);
                        break;

                    case VmBrowseType.ShowSMB:
                        Logging.LogCreate().Info("Browse only the SMB VMs.");
                        vmlist = ClusterDataProvider.GetClusterVMsForBrowse(clusterName, VmBrowseType.ShowSMB);
                        break;

                    case VmBrowseType.ShowCSV:
                        Logging.LogCreate().Info("Browse only the CSV VMs");
                        vmlist = ClusterDataProvider.GetClusterVMsForBrowse(clusterName, VmBrowseType.ShowCSV);
                        break;
                }
                
                returnVMs = XMLSerialization.SerializeHypervVMList(vmlist);
                ret = true;
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(String.Format("Exception in GetProxyVmsForBorwse {0}", e.Message));
                ret = false;
            }

            ExitComMethod("GetProxyVmsForBorwse");
            
            return ret;
        }

        /// <summary>
        /// Adds each VM to the cluster through AddToClusterForVM and returns the ones that failed.
        /// Per-VM failures leave the return value true; it is false only when an exception is
        /// thrown. Callers must therefore check outputXmlVMs, which stays empty when every VM
        /// succeeded and otherwise lists the failed ones.
        /// </summary>
        public bool AddToCluster(string computerName, string xmlVMs, string logFileName, out string outputXmlVMs, bool debug)
        {
            outputXmlVMs = "";
            bool ret = true;

            List<HypervVm> vmsFailed = new List<HypervVm>();

            if (false == EnterComMethod(logFileName, "AddToCluster", debug))
            {
                return false;
            }

            try
            {
                List<HypervVm> vms = XMLSerialization.DeserializeHyperVVms(xmlVMs);
                foreach (HypervVm vm in vms)
                {
                    bool retTemp = AddToClusterForVM(vm);
                    if (!retTemp)
                    {
                        Logging.LogCreate().Error(String.Format("AddToCluster failed for VM {0}.", vm.VmName));
                        vmsFailed.Add(vm);
                    }
                }

                if (vmsFailed.Count > 0)
                {
                    outputXmlVMs = XMLSerialization.SerializeHypervVMList(vmsFailed);
                }
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(String.Format("Exception in AddToCluster {0}.", e.Message));
            }

            ExitComMethod("AddToCluster");

            return ret;
        }

        /// <summary>
        /// Removes each VM from the cluster by its VmGuidName, under the same result rules as
        /// AddToCluster. It returns true even when some VMs fail, and those VMs are listed in
        /// outputXmlVMs.
        /// </summary>
        public bool RemoveFromCluster(string computerName, string xmlVMs, string logFileName, out string outputXmlVMs, bool debug)
        {
            outputXmlVMs = "";
            bool ret = true;

            List<HypervVm> vmsFailed = new List<HypervVm>();

            if (false == EnterComMethod(logFileName, "RemoveFromCluster", debug))
            {
                return false;
            }

            try
            {
                List<HypervVm> vms = XMLSerialization.DeserializeHyperVVms(xmlVMs);
                foreach (HypervVm vm in vms)
                {
                    bool retTemp = RemoveFromClusterForVM(vm.VmGuidName);
                    if (!retTemp)
                    {
                        Logging.LogCreate().Error(String.Format("RemoveFromCluster failed for VM {0}.", vm.VmName));
                        vmsFailed.Add(vm);
                    }
                }

                if (vmsFailed.Count > 0)
                {
                    outputXmlVMs = XMLSerialization.SerializeHypervVMList(vmsFailed);
                }
            }
            catch (Exception e)
            {
                ret = false;
                Logging.LogCreate().Error(String.Format("Exception in RemoveFromCluster {0}.", e.Message));
            }

            ExitComMethod("RemoveFromCluster");

            return ret;
        }
    }
}
