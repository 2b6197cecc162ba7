using System.Collections.Generic;
using System.Management;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.FileServer;
using RENRILIO.FENDABEX.WMI.Virtualization;
using System.Text.RegularExpressions;
using System.Reflection;
using System;
using System.Configuration;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.AccessControl;

namespace RENRILIO.FENDABEX.WMI.MSCluster
{
    class ClusterDataProvider : WmiBase
    {

        private const string unknownStringConst = "unknown??";
        private const string wmiClusterNameSpaceLocalNode = @"root\mscluster";

        /// <summary>
        /// Shared WMI connection that QueryPropertyCollection and IsWMIConnectionValid read. The
        /// constructors set it, but the VM and resource lookups, the file-server lookups,
        /// QueryClusterGroupServices, QueryClusterFileServices and both GetAssociatorsOf overloads
        /// overwrite it. Its target can therefore change between calls, for example to a remote
        /// host after GetFileServers.
        /// </summary>
        private ManagementScope scope;
        /// <summary>
        /// Starts as Unknown, which makes QueryClusterCSV return an empty list. Callers must set
        /// StorageType to CSV before the first read of WmiClusterCSVList, because that empty list
        /// is then cached until ClearPluginsData runs.
        /// </summary>
        private ClusterStorageType storageType = ClusterStorageType.Unknown;
        /// <summary>
        /// Holds the pin file and flag names that QueryClusterGroupAgent uses to recognise the
        /// agent resource and parse its startup parameters; it must be assigned before that query
        /// runs, or the pin file comparison throws.
        /// </summary>
        private GarladexAgentFlags avAgentInfo;

        /// <summary>
        /// Empty until QueryClusterList copies the __SERVER value of the first cluster object or a
        /// caller uses the setter. QueryClusterGroupServices and GetFromClusterResource build their
        /// \\node\root\mscluster paths from it.
        /// </summary>
        string localNodeName = string.Empty;

        /// <summary>
        /// Lazily built caches. A null list means not yet queried; each Query method assigns a new
        /// list before filling it, and ClearPluginsData sets all of them except clusterList back to
        /// null.
        /// </summary>
        List<MSCluster> clusterList;
        List<MSClusterNode> clusterNodeList;
        List<MSClusterNetwork> clusterNetworkList;
        List<MSClusterNetworkInterface> clusterNetworkInterfaceList;
        List<MSClusterCSV> clusterCsvList;
        List<MSSqlGroup> sqlGroupList;
        List<MSSharepointGroup> sharepointGroupList;
        List<MSAvailabilityGroup> availabilityGroupList;
        List<MSClusterGroupAgent> clusterGroupAgentList;
        List<MSClusterGroupService> clusterGroupServiceList;
        #region Accessors / Taken from ReadClusterConfig()

        public ClusterStorageType StorageType
        {
            get { return storageType; }
            set { storageType = value;}
        }

        public GarladexAgentFlags AvAgentInfo
        {
            get { return avAgentInfo; }
            set { avAgentInfo= value; }
        }

        /// <summary>
        /// Runs QueryClusterList only while the cache is null. A query that found no clusters still
        /// leaves an empty list behind, so later reads return it without querying again.
        /// </summary>
        public List<MSCluster> WmiClusterList
        {
            get
            {
                if (clusterList == null)
                {
                    QueryClusterList();
                }
                return clusterList;
            }
        }

        public List<MSClusterNode> WmiClusterNodeList
        {
            get
            {
                if (clusterNodeList == null)
                {
                    QueryClusterNodeList();
                }
                return clusterNodeList;
            }
        }

        public List<MSClusterNetworkInterface> WmiClusterNetworkInterfaceList
        {
            get
            {
                if (clusterNetworkInterfaceList == null)
                {
                    QueryClusterNetworkInterface();
                }
                return clusterNetworkInterfaceList;
            }
        }

        public List<MSClusterNetwork> WmiClusterNetworkList
        {
            get
            {
                if (clusterNetworkList == null)
                {
                    QueryClusterNetwork();
                }
                return clusterNetworkList;
            }
        }

        public List<MSClusterCSV> WmiClusterCSVList
        {
            get
            {
                if (clusterCsvList == null)
                {
                    QueryClusterCSV();
                }
                return clusterCsvList;
            }
        }

        /// <summary>
        /// Unlike the node and network lists, an empty cached list also triggers a new query, so on
        /// a cluster with no qualifying SQL groups every read goes to WMI again.
        /// </summary>
        public List<MSSqlGroup> WmiSqlGroupList
        {
            get
            {
                if (sqlGroupList == null || sqlGroupList.Count == 0)
                {
                    QuerySqlGroup();
                }
                return sqlGroupList;
            }
        }

        /// <summary>
        /// Same rule as WmiSqlGroupList: a null or empty cache triggers QueryAvailabilityGroup on
        /// each read.
        /// </summary>
        public List<MSAvailabilityGroup> WmiAvailabilityGroupList {
            get
            {
                if (availabilityGroupList == null || availabilityGroupList.Count == 0)
                {
                    QueryAvailabilityGroup();
                }
                return availabilityGroupList;
            }
        }

        /// <summary>
        /// Same rule as WmiSqlGroupList: a null or empty cache triggers QuerySharepointGroup on
        /// each read.
        /// </summary>
        public List<MSSharepointGroup> WmiSharepointGroupList
        {
            get
            {
                if (sharepointGroupList == null || sharepointGroupList.Count == 0)
                {
                    QuerySharepointGroup();
                }
                return sharepointGroupList;
            }
        }

        /// <summary>
        /// Returns the last agent in clusterGroupAgentList, or a new empty MSClusterGroupAgent when
        /// the list is empty. It reads the field directly, so WmiClusterGroupAgents or
        /// QueryClusterGroupAgent must have run first.
        /// </summary>
        public MSClusterGroupAgent MSClusterGroupAgent
        {
            get 
            {
                MSClusterGroupAgent tmp = new MSClusterGroupAgent();
                if ( clusterGroupAgentList.Count > 0)
                {
                    // The loop keeps overwriting tmp, so with agents A and B in the list the
                    // result is B.
                    foreach (MSClusterGroupAgent agent in clusterGroupAgentList)
                    {
                        tmp = agent;
                    }
                }
                return tmp;
            }	
        }
        /// <summary>
        /// Caches even an empty result. When QueryClusterGroupAgent fails it clears the list and
        /// throws, and the list then stays non-null and empty, so later reads return it without a
        /// new query.
        /// </summary>
        public List<MSClusterGroupAgent> WmiClusterGroupAgents
        {
            get 
            {
                if (clusterGroupAgentList == null)
                {
                    QueryClusterGroupAgent();
                }
                return clusterGroupAgentList;
            }
        }

        /// <summary>
        /// Queries with the default empty filter; the resulting list also holds the file-server
        /// groups that QueryClusterGroupServices appends through QueryClusterFileServices.
        /// </summary>
        public List<MSClusterGroupService> WmiClusterGroupServices
        {
            get 
            {
                if (clusterGroupServiceList == null)
                {
                    QueryClusterGroupServices("");
                }
                return clusterGroupServiceList;
            }
        }
        public string LocalNodeName
        {
            get { return localNodeName; }
            set { localNodeName = value; }
        }
        #endregion Accessors / Taken from ReadClusterConfig()




        #region WMI Connections / Queries

        /// <summary>
        /// Connects to the local root\mscluster namespace. A ManagementException is logged and
        /// rethrown with scope left null; other exception types propagate without logging.
        /// </summary>
        public ClusterDataProvider()
        {
            try
            {
                // The namespace path has no server part, so this connects to the cluster provider
                // on the local machine.
                scope = new ManagementScope(wmiClusterNameSpaceLocalNode);
                scope.Connect();
            }
            catch (ManagementException e)
            {
                Logging.LogCreate().Error("Unable to make WMI MSCluster connection due to the following error : " + e.Message);
                scope = null;
                throw(e);
            }
        }

        /// <summary>
        /// Same as the default constructor, except that the scope comes from
        /// WmiBase.GetWmiConnection for the given node.
        /// </summary>
        public ClusterDataProvider(string node)
        {
            try
            {
                scope = GetWmiConnection(node, wmiClusterNameSpaceLocalNode);
                scope.Connect();
            }
            catch (ManagementException e)
            {
                Logging.LogCreate().Error("Unable to make WMI MSCluster connection due to the following error : " + e.Message);
                scope = null;
                throw (e);
            }
        }
        /// <summary>
        /// QueryPropertyCollection checks this before every query, so a null or unconnected scope
        /// makes the cached queries log an error and see a null collection.
        /// </summary>
        public bool IsWMIConnectionValid()
        {
            bool ret = false;
            if ((scope != null) && (scope.IsConnected))
            { 
                ret = true;
            }
            return ret;
        }

        //
        // GetClusterVMsForBrowse()
        //
        // This function will query the WMI mscluster namespace and return a List<HypervVm> whose
        // items are VMs to be browsed
        //
        // 1) Create a list to store the HyperV VMs
        // 2) Connect to WMI
        // 3) Query WMI to get the VMs and VM configurations (mscluster_resource)
        // 4) Check if the resource is VM Config or VM.
        // 	 a) If the resource is VM, its owner group, resource name, owner node and VM ID are stored
        // 	    in a HypervVm object. For both CSV and SMB it is added to the list, otherwise it is
        // 	    stored in a dictionary with the VM ID as key.
        //	 b) If the resource is VM Configuration, its VM ID is remembered when its store path is on
        //	    the requested kind of storage (CSV or SMB).
        // 5) Return the HyperV VM list.
        //

        public List<HypervVm> GetClusterVMsForBrowse(string clusterName, VmBrowseType browseType)
        {
            Logging.LogCreate().Debug(string.Format("===> GetClusterVMsForBrowse"));
            ManagementObjectSearcher mmgtObjSrcSearcher = null;
            ManagementObjectCollection mmgtCollection = null;
            Logging.LogCreate().Info(string.Format("Start getting the VMs browse: browse type- {0}", browseType.ToString()));

            // For ShowBoth this list is filled directly in the loop; for the other browse types it
            // is cleared after the loop and rebuilt from the dictionary.
            List<HypervVm> hyperVmList = new List<HypervVm>();

            //Use dictionary to make sure there are no Guid conflicts
            Dictionary<string, HypervVm> hypervVmDict = new Dictionary<string, HypervVm>(StringComparer.InvariantCultureIgnoreCase);

            //This list is used to store the VM Guids for with config property stored in smb/cluster volume
            List<string> vmGuidList = new List<string>();
            // The outer try wraps connection and query failures into a new Exception carrying the
            // method name. Failures for a single resource are caught by the inner try and only
            // logged, so one bad resource does not stop the scan.
            try
            {
                Logging.LogCreate().Debug("Start connecting with root\\mscluster namespace");
                
                //Connect to WMI
                scope = GetWmiConnection(wmiClusterNameSpaceLocalNode);
                // A null scope from GetWmiConnection is turned into an exception here so it
                // reaches the outer catch instead of failing later inside the searcher.
                if (scope == null)
                    throw new Exception(@"Failed to connect with the namespace root\mscluster");
                
                Logging.LogCreate().Debug("Successfully connected with the namespace.");

                // One query fetches both resource kinds, and the Type column tells them apart
                // below. PrivateProperties is an embedded object whose VmID links each
                // configuration resource to its VM resource.
                ObjectQuery mmgtObjSrcQuery = new ObjectQuery("Select OwnerGroup,Name,OwnerNode,PrivateProperties,Type From mscluster_resource where Type='Virtual Machine' Or Type='Virtual Machine Configuration'");
                Logging.LogCreate().Debug(string.Format("Start executing the query {0}", mmgtObjSrcQuery));

                //Get the result as query collection
                mmgtObjSrcSearcher = new ManagementObjectSearcher(scope, mmgtObjSrcQuery);
                mmgtCollection = mmgtObjSrcSearcher.Get();
                Logging.LogCreate().Debug(string.Format("Finished executing the query."));
                foreach (ManagementObject mgmtObj in mmgtCollection)
                {
                    try
                    {
                        HypervVm hypervVm = new HypervVm();
                        // Missing columns fall back to ClusterConstants.NotAvailableStringConst
                        // rather than null, so later string operations on these fields need no
                        // null checks.
                        string resourceType = (mgmtObj["Type"] == null) ? ClusterConstants.NotAvailableStringConst : mgmtObj["Type"].ToString();
                        hypervVm.CsvGroupName = (mgmtObj["OwnerGroup"] == null) ? ClusterConstants.NotAvailableStringConst : mgmtObj["OwnerGroup"].ToString();
                        hypervVm.CsvResourceName = (mgmtObj["Name"] == null) ? ClusterConstants.NotAvailableStringConst : mgmtObj["Name"].ToString();
                        hypervVm.OwnerNodeName = (mgmtObj["OwnerNode"] == null) ? ClusterConstants.NotAvailableStringConst : mgmtObj["OwnerNode"].ToString();

                        // Both resource kinds must carry a non-blank VmID; anything without one is
                        // skipped via continue before its type is looked at.
                        if (mgmtObj["PrivateProperties"] != null)
                        {
                            ManagementBaseObject vmconfProp = (ManagementBaseObject)mgmtObj["PrivateProperties"];

                            //Get the VM ID
                            string vmGuid = (string)vmconfProp["VmID"];
                            if (!string.IsNullOrWhiteSpace(vmGuid))
                                hypervVm.VmGuidName = vmGuid;
                            else
                            {
                                Logging.LogCreate().Warn(string.Format("The VM ID for this the VM '{0}' is empty. The VM will be excluded from backup or restore", hypervVm.CsvGroupName));
                                continue;
                            }

                        }
                        else
                        {
                            Logging.LogCreate().Warn(string.Format("Cannot retrieve the properties of the VM '{0}'. The VM will be exluded from the backup and restore.", hypervVm.CsvGroupName));
                            continue;
                        }

                        // Configuration resources never enter the result themselves; they only
                        // record which VM IDs live on the requested storage. With ShowBoth they
                        // are ignored entirely.
                        if (resourceType == "Virtual Machine Configuration")
                        {
                            if (browseType != VmBrowseType.ShowBoth)
                            {
                                string vmStoreRootPath = ClusterConstants.NotAvailableStringConst;
                                if (mgmtObj["PrivateProperties"] != null)
                                {
                                    ManagementBaseObject mblObj = (ManagementBaseObject)mgmtObj["PrivateProperties"];
                                    if (mblObj != null)
                                    {
                                        vmStoreRootPath = (mblObj["VmStoreRootPath"] == null) ? ClusterConstants.NotAvailableStringConst : (string)mblObj["VmStoreRootPath"];
                                    }
                                }

                                Logging.LogCreate().Debug(string.Format("VmStoreRootPath for the VM {0} is {1}", hypervVm.CsvGroupName, vmStoreRootPath));
                                // Length is at least 1 inside this block, which makes the
                                // vmStoreRootPath[0] tests safe. When the property is absent, the
                                // not-available constant is what gets tested.
                                if(vmStoreRootPath.Length > 0)
                                {

                                    // Lower-casing lets the ClusterStorage test ignore case, while
                                    // the leading-character test uses the original path.
                                    string vmStoreRootPathLower = vmStoreRootPath.ToLower();

                                    if (browseType == VmBrowseType.ShowCSV)
                                    {
                                        // CSV test: the lowered path contains
                                        // ClusterConstants.ClusterStorage and does not start with
                                        // a backslash. The SMB test below is the reverse: no
                                        // ClusterStorage and a leading backslash, as in a
                                        // \\server\share path. A path that matches neither, such
                                        // as a local path outside ClusterStorage, is listed for
                                        // neither browse type.
                                        if (vmStoreRootPathLower.Contains(ClusterConstants.ClusterStorage) && vmStoreRootPath[0] != '\\')
                                        {
                                            Logging.LogCreate().Debug(string.Format("Adding CSV VM {0} guid to the configuration list", hypervVm.VmGuidName));
                                            vmGuidList.Add(hypervVm.VmGuidName);
                                        }
                                    }
                                    else
                                    {
                                        if (!vmStoreRootPathLower.Contains(ClusterConstants.ClusterStorage) && vmStoreRootPath[0] == '\\')
                                        {
                                            Logging.LogCreate().Debug(string.Format("Adding SMB VM guid {0} to the configuration list", hypervVm.VmGuidName));
                                            vmGuidList.Add(hypervVm.VmGuidName);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // ShowBoth adds every VM resource as it comes, duplicates of a VmID
                            // included, since the dictionary is bypassed.
                            if (browseType == VmBrowseType.ShowBoth)
                            {
                                Logging.LogCreate().Info(string.Format("Found the VM: {0}", hypervVm.CsvGroupName));
                                hyperVmList.Add(hypervVm);
                            }
                            else
                            {
                                Logging.LogCreate().Debug(string.Format("Adding VM {0} to the VM Browse list", hypervVm.VmName));
                                // For CSV and SMB browsing the first VM resource with a given VmID
                                // wins. The dictionary ignores case, so IDs that differ only in
                                // letter case count as the same VM.
                                if (!string.IsNullOrWhiteSpace(hypervVm.VmGuidName) && !hypervVmDict.ContainsKey(hypervVm.VmGuidName))
                                {
                                    hypervVmDict.Add(hypervVm.VmGuidName, hypervVm);
                                }
                                else if (string.IsNullOrWhiteSpace(hypervVm.VmGuidName))
                                {
                                    Logging.LogCreate().Info(string.Format("The VM ID for the VM: {0} is empty, hence ignoring the VM", hypervVm.CsvGroupName));

                                }
                                else
                                {
                                    Logging.LogCreate().Info(string.Format("Another VM with the same VM ID: {0} is already present, hence ignoring the VM", hypervVm.VmGuidName));
                                }


                            }

                        }



                    }
                    catch (Exception x)
                    {
                        // Errors for one resource are logged with the method name and the loop
                        // moves on to the next resource.
                        string s = MethodBase.GetCurrentMethod().Name + " : " + x.Message;
                        Logging.LogCreate().Error(s);
                    }
                }
            }
            catch (Exception e)
            {
                string s = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(s);
                throw new Exception(s);
            }
            finally
            {
                // The finally runs even when the outer catch rethrows, so the searcher and
                // collection are released on every path.
                if (mmgtObjSrcSearcher != null)
                    mmgtObjSrcSearcher.Dispose();
                if (mmgtCollection != null)
                    mmgtCollection.Dispose();
            }

            // Keeps only VMs whose ID a matching configuration resource recorded. Example: VM
            // resources with IDs A and B plus one configuration for A under a ClusterStorage path
            // give [A] for ShowCSV, and an empty list for any other non-ShowBoth type.
            if (browseType != VmBrowseType.ShowBoth)
            {
                hyperVmList.Clear();
                foreach (string guid in hypervVmDict.Keys)
                {
                    // vmGuidList.Contains compares exactly, so the configuration's VmID must match
                    // the VM's in letter case as well.
                    if (vmGuidList.Contains(guid))
                    {
                        Logging.LogCreate().Debug(string.Format("Found the VM: {0}",hypervVmDict[guid].CsvGroupName));
                        hyperVmList.Add(hypervVmDict[guid]);
                    }
                    else
                        Logging.LogCreate().Debug(string.Format("VM '{0}' is filtered for browse type '{1}'", hypervVmDict[guid].CsvGroupName, browseType.ToString()));
                }
            }

            Logging.LogCreate().Debug(string.Format("<=== GetClusterVMsForBrowse"));
            return hyperVmList;
        }

        //
        // doesVMexistsOnCluster()
        //
        // This function will query the WMI mscluster namespace for the VM resources and log a warning
        // when a VM with that particular VM GUID is already present on the cluster.
        // It returns false only when the query fails.
        //

        public bool doesVMexistsOnCluster(string VMguid)
        {
            Logging.LogCreate().Debug(string.Format("===> doesVMexistsOnCluster"));
            bool ret = true;

            try
            {
                // Replaces the shared scope with a fresh local connection before the scan, as the
                // other VM and resource lookups do.
                scope = GetWmiConnection(wmiClusterNameSpaceLocalNode);
                ObjectQuery mmgtObjSrcQuery = new ObjectQuery("Select * From mscluster_resource where Type='Virtual Machine'");
                using (ManagementObjectSearcher mmgtObjSrcSearcher = new ManagementObjectSearcher(scope, mmgtObjSrcQuery))
                {
                    using (ManagementObjectCollection mmgtCollection = mmgtObjSrcSearcher.Get())
                    {

                        // Resources without PrivateProperties or with a blank VmID are passed
                        // over.
                        foreach (ManagementObject vmInfo in mmgtCollection)
                        {
                            //Check whether the vmguid matches
                            if (vmInfo["PrivateProperties"] != null)
                            {

                                ManagementBaseObject mb = (ManagementBaseObject)vmInfo["PrivateProperties"];

                                string guidName = (string)mb["VmID"];
                                if (!string.IsNullOrWhiteSpace(guidName))
                                {
                                    // The ID comparison ignores case, and the first match ends the
                                    // scan.
                                    if (guidName.Equals(VMguid, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        Logging.LogCreate().Warn(string.Format("VM '{0}' already exists on the cluster", VMguid));
                                        break;
                                    }
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                string s = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(s);
                ret = false;
            }
            Logging.LogCreate().Debug(string.Format("<=== doesVMexistsOnCluster"));
            return ret;

        }

        /// <summary>
        /// Looks a resource up by name through WQL, escaping the name first, then confirms the
        /// match case-insensitively in code. Any failure is logged and rethrown wrapped, so a false
        /// result comes from a query that completed without a match.
        /// </summary>
        public bool IsClusterResourceExists(string resourceName)
        {
            bool isResourceExists = false;

            try
            {
                scope = GetWmiConnection(wmiClusterNameSpaceLocalNode);
                // Example: a name of O'Brien is sent as O\'Brien inside the quotes, so the
                // apostrophe cannot end the WQL string early.
                ObjectQuery mmgtObjSrcQuery = new ObjectQuery("Select Name From mscluster_resource where Name='" + EscapeWqlString(resourceName) + "'");
                using (ManagementObjectSearcher mmgtObjSrcSearcher = new ManagementObjectSearcher(scope, mmgtObjSrcQuery))
                {
                    using (ManagementObjectCollection mmgtCollection = mmgtObjSrcSearcher.Get())
                    {

                        foreach (ManagementObject vmInfo in mmgtCollection)
                        {
                            string name = (string)vmInfo["Name"];
                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                if (name.Equals(resourceName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    isResourceExists = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                string condition = isResourceExists ? "does" : "does not";

                Logging.LogCreate().Debug(string.Format("IsClusterResourceExists() found that the cluster resource '{0}' {1} exists in this cluster", resourceName, condition));
            }
            catch (Exception e)
            {
                string s = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(s);
                throw new Exception(s);
            }

            return isResourceExists;
        }
        //
        // GetClusterVMs()
        //
        // This function will query the WMI mscluster namespace and return a List<HypervVm> whose
        // items are VMs to be restored
        //
        // 1) If the provided List is not empty, add additional info to the existing list for specific browse
        // 2) If empty, we need to give the complete list.
        // 3) Connect to WMI
        // 4) Query WMI to get the VMs (guid,path)(mscluster_resources)
        // 5) Return the HyperV VM list. 
        //

        public void GetClusterVMs(string clusterName, ref List<HypervVm> targetVmList) 
        {
            // CSV_SMB_BOTH becomes 1 only for an empty targetVmList, and showCSVandSMB is that
            // flag as a bool: an empty list means collect every VM, a non-empty one means each VM
            // is handed to AddVmPropToVmList.
            Logging.LogCreate().Debug(string.Format("===> GetClusterVMs"));
            uint CSV_SMB_BOTH = 0;
            if (targetVmList.Count > 0)
            {
                CSV_SMB_BOTH = 0;
            }
            else
            {
               CSV_SMB_BOTH = 1; 
            }

            bool showCSVandSMB = (CSV_SMB_BOTH != 0) ? true : false;

            try
            {
                scope = GetWmiConnection(wmiClusterNameSpaceLocalNode);
                ObjectQuery mmgtObjSrcQuery = new ObjectQuery("Select * From mscluster_resource where Type='Virtual Machine'");
                using (ManagementObjectSearcher mmgtObjSrcSearcher = new ManagementObjectSearcher(scope, mmgtObjSrcQuery))
                {
                    using (ManagementObjectCollection mmgtCollection = mmgtObjSrcSearcher.Get())
                    {

                        foreach (ManagementObject mgmtObj in mmgtCollection)
                        {
                            try
                            {

                                HypervVm hypervVm = new HypervVm();

                                // A resource whose PrivateProperties is missing is still added,
                                // with VmGuidName left at HypervVm's initial value; only a
                                // property set that exists but lacks VmID is skipped.
                                if (mgmtObj["PrivateProperties"] != null)
                                {
                                    ManagementBaseObject fsrObj = (ManagementBaseObject)mgmtObj["PrivateProperties"];
                                    if (fsrObj["VmID"] == null)
                                    {
                                        Logging.LogCreate().Debug(string.Format("CSV Group '{0}' VmID is NULL", hypervVm.CsvGroupName));
                                        continue;
                                    }
                                    hypervVm.VmGuidName = (string)fsrObj["VmID"];

                                }
                                hypervVm.CsvGroupName = (mgmtObj["OwnerGroup"] == null) ? ClusterConstants.NotAvailableStringConst : mgmtObj["OwnerGroup"].ToString();
                                hypervVm.CsvResourceName = (mgmtObj["Name"] == null) ? ClusterConstants.NotAvailableStringConst : mgmtObj["Name"].ToString();
                                hypervVm.OwnerNodeName = (mgmtObj["OwnerNode"] == null) ? ClusterConstants.NotAvailableStringConst : mgmtObj["OwnerNode"].ToString();
                                
                                //Decide whether this has to be VM or VM configuration
                                if (showCSVandSMB)
                                    targetVmList.Add(hypervVm);
                                else
                                    hypervVm.AddVmPropToVmList(ref targetVmList);
                                
                            }
                            catch (Exception e)
                            {

                                string s = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                                Logging.LogCreate().Error(s);
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Errors for single resources are logged and skipped; only failures around
                // connecting or querying end here and are rethrown wrapped, leaving any entries
                // already added in targetVmList.
                string s = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(s);
                throw new Exception(s);


            }

            Logging.LogCreate().Debug(string.Format("<=== GetClusterVMs return {0} VMs", targetVmList.Count));

        }

        /// <summary>
        /// Finds the first file-server or DFS resource group (group types 100 and 114) whose name
        /// contains fileServerName, on the local cluster namespace. With no match, the returned
        /// ClusterFileServer keeps its initial values.
        /// </summary>
        public ClusterFileServer GetFileServerInfo(string fileServerName)
        {
            ManagementObjectSearcher mmgtObjSrcSearcher = null;
            ManagementObjectCollection mmgtCollection = null;

            ClusterFileServer cluster_file_server = new ClusterFileServer();
            string mmgtScope = wmiClusterNameSpaceLocalNode;

            try
            {
                
                Logging.LogCreate().Info(string.Format("Get the file server info for the file server {0}", fileServerName));

                //Connect to WMI
                ConnectionOptions connOpt = new ConnectionOptions();
                // Packet privacy asks WMI to sign and encrypt the traffic; the connection built
                // here also replaces the shared scope.
                connOpt.Authentication = AuthenticationLevel.PacketPrivacy;
                scope = new ManagementScope(mmgtScope, connOpt);
                scope.Connect();

                // 100 FileServer, 114 DistributedFileSystem
                string queryStr = string.Format("Select Name, OwnerNode, GroupType from mscluster_resourcegroup where (grouptype=100 Or grouptype=114) and name like '%{0}%'", EscapeWqlString(fileServerName));
                Logging.LogCreate().Info(string.Format("Connected with the management scope. Start executing the query {0}.", queryStr));
                ObjectQuery mmgtObjSrcQuery = new ObjectQuery(queryStr);

                //Get the result as query collection
                mmgtObjSrcSearcher = new ManagementObjectSearcher(scope, mmgtObjSrcQuery);
                mmgtCollection = mmgtObjSrcSearcher.Get();
                Logging.LogCreate().Info(string.Format("Finished executing the query."));
                foreach (ManagementObject mgmtObj in mmgtCollection)
                {
                    cluster_file_server.Name = (mgmtObj["Name"] == null) ? ClusterConstants.NotAvailableStringConst : mgmtObj["Name"].ToString();
                    // The type is read from 6.1 on and the owner node from 6.2 on; later versions
                    // such as 10.0 pass both tests.
                    if (OS.Version >= new Version(6, 1)) // WS2008R2
                    {
                        // On older systems Type and OwnerNode keep ClusterFileServer's initial
                        // values, which the log line below then prints.
                        cluster_file_server.Type = (mgmtObj["GroupType"] == null) ? ClusterConstants.NotAvailableStringConst : mgmtObj["GroupType"].ToString();
                        if ( OS.Version >= new Version(6, 2)) // 2012 for now since that`s all that that the new Garladex Fileshare plugin works with
                        {
                            cluster_file_server.OwnerNode = (mgmtObj["OwnerNode"] == null) ? ClusterConstants.NotAvailableStringConst : mgmtObj["OwnerNode"].ToString();
                        }
                    }
                    Logging.LogCreate().Info(string.Format("Got the File Server- Name {0} Owner Node {1}", cluster_file_server.Name, cluster_file_server.OwnerNode));
                    
                    break;
                }
                
            }
            catch (Exception e)
            {
                string s = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(string.Format("Failed to get the file servers : {0}", s));
                throw new Exception(s);
            }
            finally
            {
                if (mmgtObjSrcSearcher != null)
                    mmgtObjSrcSearcher.Dispose();
                if (mmgtCollection != null)
                    mmgtCollection.Dispose();
            }

            Logging.LogCreate().Info(string.Format("Finished geting the file server info."));
            return cluster_file_server;
        }

        //
        // GetFileServerByCluster()
        //
        // This function will query the WMI mscluster namespace and return a List of garladex file servers present in this cluster (current node or other nodes).
        //

        public List<ClusterFileServer> GetFileServerByCluster(string clusterName)
        {

            //This file server list has to be all the file servers in this cluster.
            try
            {
                // Example: clusterName CL1 whose MSCluster_Cluster object reports __SERVER NODE2
                // leads to a query against \\NODE2\root\mscluster. A null or empty clusterName, or
                // no matching cluster, leads to \\.\root\mscluster, the local machine.
                string clusterOwner = string.Empty;

                if (clusterName != null && clusterName.Length > 0 )
                    clusterOwner = GetClusterOwner(clusterName);

                if (clusterOwner == null || clusterOwner.Length == 0) //local node
                    clusterOwner = ".";

                // isByCluster true keeps every file-server group the query returns, without
                // filtering by owner node.
                return GetFileServersMain(clusterOwner, true);
            }
            catch (Exception e)
            {
                string s = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(string.Format("Failed to get the file servers : {0}", s));
                throw new Exception(s);
            }
        }

        /// <summary>
        /// Queries hostName's cluster namespace and keeps only groups whose OwnerNode equals
        /// hostName, ignoring case.
        /// </summary>
        public List<ClusterFileServer> GetFileServers(string hostName)
        {
            return GetFileServersMain(hostName, false);
        }


        internal void QueryClusterList()
        {
            // The list is replaced before the query, so even a failed or empty query leaves a
            // non-null list and WmiClusterList will not retry.
            clusterList = new List<MSCluster>();
            
            ManagementObjectCollection mgmtObjectCollection = QueryPropertyCollection("Select * from MSCluster_Cluster");
            // QueryPropertyCollection returns null when the scope is not connected or the query
            // throws; both that and an empty result are logged as errors without throwing.
            if ((mgmtObjectCollection != null) && (mgmtObjectCollection.Count != 0))
            { 
                MSCluster cluster;
                try
                {
                    foreach (ManagementObject cluster_tmp in mgmtObjectCollection)
                    {
                        cluster = new MSCluster();

                        cluster.Name = (cluster_tmp["Name"] == null) ? ClusterConstants.NotAvailableStringConst : (string)cluster_tmp["Name"];
                        cluster.Status = (cluster_tmp["Status"] == null) ? ClusterConstants.NotAvailableStringConst : (string)cluster_tmp["Status"];
                        // Reading a property the MSCluster_Cluster class lacks throws, so the
                        // catch marks access points as unsupported; a property that exists but is
                        // null would instead convert to 0.
                        try
                        {
                            cluster.AdminAccessPoint = Convert.ToUInt32(cluster_tmp["AdminAccessPoint"]); //WMI Parameter added in 2012R2 (MSCluster_Cluster)
                        }
                        catch
                        {
                            Logging.LogCreate().Warn("AdminAcessPoint Property is not supported in MSCluster_Cluster for OS below 2012r2");
                            cluster.AccessPointSupported = false;
                        }
                        clusterList.Add(cluster);
                        Logging.LogCreate().Info(string.Format("Found and added the following cluster: name = '{0}', status = '{1}'", cluster.Name, cluster.Status));
                        // Any status other than the OK constant, except the not-available
                        // fallback, only produces a warning; the cluster is still kept in the
                        // list.
                        if ((cluster.Status != ClusterConstants.Cluster_Status_OK) && (cluster.Status != ClusterConstants.NotAvailableStringConst))
                        {
                            Logging.LogCreate().Warn(string.Format("Cluster '{0}' was found to be in the {1} state. Check the Event Log for possible causes.", cluster.Name, cluster.Status));
                        }
                        // Only the first cluster sets LocalNodeName, and only when nobody set it
                        // earlier; __SERVER is the name of the machine that answered the WMI
                        // query.
                        if (LocalNodeName.Length <= 0)
                        { 
                            LocalNodeName = (string)cluster_tmp["__SERVER"];
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure part way through leaves the clusters read so far in clusterList
                    // before the wrapped exception is thrown.
                    string s = "Unable to retrieve the list of clusters due to the following reason : " + e.Message;
                    Logging.LogCreate().Error(s);
                    throw new Exception(s);
                }
            }
            else
            {
                Logging.LogCreate().Error("Unable to retrieve the list of clusters because the WMI query returned an invalid collection.");
            }
        }

        /// <summary>
        /// Reads clusterList directly, so WmiClusterList or QueryClusterList must have run first.
        /// The loop returns during its first pass, so only the first cluster in the list decides
        /// the result, and an empty list gives false.
        /// </summary>
        public bool IsIPLessDag()
        {
            foreach (MSCluster wmiCluster in clusterList)
            {
                if (wmiCluster.AccessPointSupported && wmiCluster.AdminAccessPoint == 0) // 0 = "IP like DAG" type
                {
                    return true; //If we have one cluster in Ip less mode and one IP-based, then we return Ip less, but should be handled by saying cluster in ip less and ip based exists
                }
                else
                    return false;
            }

            return false;
        }

        internal void QueryClusterNodeList()
        {
            clusterNodeList = new List<MSClusterNode>();

            // Same null-or-empty handling as QueryClusterList: an error is logged and the list
            // stays empty without throwing.
            ManagementObjectCollection mgmtObjectCollection = QueryPropertyCollection("Select * from MSCluster_Node");
            if ((mgmtObjectCollection != null) && (mgmtObjectCollection.Count != 0))
            {
                MSClusterNode clusterNode;
                try
                {
                    foreach (ManagementObject node_tmp in mgmtObjectCollection)
                    {
                        clusterNode = new MSClusterNode();
                        // Missing values default to major 6, minor 0, and a State of
                        // UInt32.MaxValue cast into ClusterNodeState, so nodes with incomplete
                        // data are still listed rather than left out.
                        clusterNode.MajorVersion = (node_tmp["MajorVersion"] == null) ? 6 : Convert.ToUInt32(node_tmp["MajorVersion"]);
                        clusterNode.MinorVersion = (node_tmp["MinorVersion"] == null) ? 0 : Convert.ToUInt32(node_tmp["MinorVersion"]);
                        clusterNode.Name = (node_tmp["Name"] == null) ? ClusterConstants.NotAvailableStringConst : (string)node_tmp["Name"];
                        clusterNode.State = (ClusterNodeState)((node_tmp["State"] == null) ? UInt32.MaxValue : Convert.ToUInt32(node_tmp["State"]));

                        clusterNodeList.Add(clusterNode);
                    }
                }
                catch (Exception e)
                {
                    string s = "Unable to retrieve the list of cluster nodes due to the following reason : " + e.Message;
                    Logging.LogCreate().Error(s);
                    throw new Exception(s);
                }
            }
            else
            {
                Logging.LogCreate().Error("Unable to retrieve the list of cluster nodes because the WMI query returned an invalid collection.");
            }
        }


        /// <summary>
        /// Scans every MSCluster_Resource for the first whose Name equals resourceName through
        /// CompareTo, which is culture-aware and case-sensitive, and returns one of its private
        /// properties as a string. No match, or an empty or failed query, returns an empty string;
        /// a missing or null property ends in a wrapped exception.
        /// </summary>
        public string GetPropertyValue(string resourceName, string propertyname)
        {
            ManagementObjectCollection collection = QueryPropertyCollection("Select * from  MSCluster_Resource");
            if ((collection != null) && (collection.Count != 0))
            {
                try
                {
                    foreach (ManagementObject tempcluster in collection)
                    {
                        string strvalue = tempcluster.Properties["Name"].Value.ToString();
                        if (strvalue.CompareTo(resourceName) == 0)
                        {
                            ManagementBaseObject baseObject = (ManagementBaseObject)tempcluster.Properties["PrivateProperties"].Value;
                            return baseObject[propertyname].ToString();
                        }
                    }
                }
                catch (Exception e)
                {
                    string s = "Unable to retrieve the cluster resource property of '" + resourceName + " - " + propertyname + "' for the following reason: " + e.Message;
                    Logging.LogCreate().Error(s);
                    throw new Exception(s);
                }
            }
            else
            {
                Logging.LogCreate().Error("Unable to retrieve the cluster resource because the WMI query returned an invalid collection.");
            }
            return "";
        }

        /// <summary>
        /// Applies the given private properties to the resource whose Name matches and writes the
        /// whole PrivateProperties object back. Entries typed "string" are assigned as is and "int"
        /// entries go through int.Parse, so a non-numeric value aborts the update with a wrapped
        /// exception before anything is written.
        /// </summary>
        public void SetPropertyValue(string resourceName, List<MSClusterParameters> parameterlist)
        {
            ManagementObjectCollection collection = QueryPropertyCollection("Select * from  MSCluster_Resource");
            if ((collection != null) && (collection.Count!=0))
            {
                try
                {
                    foreach (ManagementObject tempcluster in collection)
                    {
                        string strvalue = tempcluster.Properties["Name"].Value.ToString();
                        if (strvalue.CompareTo(resourceName) == 0)
                        {
                            ManagementBaseObject baseObject = (ManagementBaseObject)tempcluster.Properties["PrivateProperties"].Value;
                            foreach (MSClusterParameters wmiClusterParams in parameterlist)
                            {
                                // The Type text is matched exactly, so entries typed "String",
                                // "Int" or anything else are left out without a message.
                                if (wmiClusterParams.Type.Equals("string"))
                                {
                                    baseObject.Properties[wmiClusterParams.Name].Value = wmiClusterParams.Value;
                                }
                                else if (wmiClusterParams.Type.Equals("int"))
                                {
                                    baseObject.Properties[wmiClusterParams.Name].Value = int.Parse(wmiClusterParams.Value);
                                }
                            }
                            // Clears the caller's parameter list in place once applied; a later
                            // resource with the same name then finds nothing to apply.
                            parameterlist.Clear();
                            // Changing the embedded object alone changes nothing in WMI; it has to
                            // be set back on the resource, and Put then commits the resource.
                            tempcluster.SetPropertyValue("PrivateProperties", baseObject);
                            tempcluster.Put();
                        }
                    }
                }
                catch (Exception e)
                {
                    string s = "Unable to set the cluster resource property of '" + resourceName + "' for the following reason: " + e.Message;
                    Logging.LogCreate().Error(s);
                    throw new Exception(s);
                }
            }
            else
            {
                Logging.LogCreate().Error("Unable to set the cluster resource property because the WMI query returned an invalid collection.");
            }
        }

        internal void QueryClusterNetworkInterface()
        {
            clusterNetworkInterfaceList = new List<MSClusterNetworkInterface>();

            ManagementObjectCollection mgmtObjectCollection = QueryPropertyCollection("select * from MSCluster_NetworkInterface");
            if ((mgmtObjectCollection != null) && (mgmtObjectCollection.Count != 0))
            {
                MSClusterNetworkInterface wmiClusterNetworkInterface;
                try
                {
                    foreach (ManagementObject net_interface_tmp in mgmtObjectCollection)
                    {
                        wmiClusterNetworkInterface = new MSClusterNetworkInterface();
                        wmiClusterNetworkInterface.Adapter = (net_interface_tmp["Adapter"] == null) ? ClusterConstants.NotAvailableStringConst : (string)net_interface_tmp["Adapter"];
                        wmiClusterNetworkInterface.Address = (net_interface_tmp["Address"] == null) ? ClusterConstants.NotAvailableStringConst : (string)net_interface_tmp["Address"];
                        wmiClusterNetworkInterface.DeviceId = (net_interface_tmp["DeviceID"] == null) ? ClusterConstants.NotAvailableStringConst : (string)net_interface_tmp["DeviceID"];
                        wmiClusterNetworkInterface.Name = (net_interface_tmp["Name"] == null) ? ClusterConstants.NotAvailableStringConst : (string)net_interface_tmp["Name"];
                        wmiClusterNetworkInterface.Network = (net_interface_tmp["Network"] == null) ? ClusterConstants.NotAvailableStringConst : (string)net_interface_tmp["Network"];

                        // Version.Minor is never negative, so this condition is the same as Major
                        // >= 6.
                        if (OS.Version.Major >= 6 && OS.Version.Minor >= 0) // i.e. Windows 2008, 2008R2, 2012, 2012R2, and 2016
                        {
                            wmiClusterNetworkInterface.AdapterId = (net_interface_tmp["AdapterId"] == null) ? ClusterConstants.NotAvailableStringConst : (string)net_interface_tmp["AdapterId"];
                            wmiClusterNetworkInterface.Node = (net_interface_tmp["Node"] == null) ? ClusterConstants.NotAvailableStringConst : (string)net_interface_tmp["Node"];
                            // Missing arrays become one-element arrays holding the not-available
                            // constant, not empty arrays, so callers always find at least one
                            // entry.
                            wmiClusterNetworkInterface.IPv4AddressArray = (net_interface_tmp["IPv4Addresses"] == null) ? new string[] { ClusterConstants.NotAvailableStringConst } : (string[])net_interface_tmp["IPv4Addresses"];
                            wmiClusterNetworkInterface.IPv6AddressArray = (net_interface_tmp["IPv6Addresses"] == null) ? new string[] { ClusterConstants.NotAvailableStringConst } : (string[])net_interface_tmp["IPv6Addresses"];
                        } else
                        {
                            // Older systems lack the per-address arrays, so the single Address
                            // becomes the only IPv4 entry and IPv6 gets the not-available
                            // placeholder.
                            wmiClusterNetworkInterface.IPv4AddressArray = new string[] { wmiClusterNetworkInterface.Address };
                            wmiClusterNetworkInterface.IPv6AddressArray = new string[] { ClusterConstants.NotAvailableStringConst };
                            Logging.LogCreate().Debug("ClusterDataProvider.QueryClusterNetworkInterface() - Initializing new MSClusterNetworkInterface's IPv4AddressArray to its single Address property and the IPv6AddressArray to '<not available>'.");
                            
                        }

                        clusterNetworkInterfaceList.Add(wmiClusterNetworkInterface);
                        Logging.LogCreate().Debug(string.Format("ClusterDataProvider.QueryClusterNetworkInterface() - Added MSClusterNetworkInterface '{0}' to our list", wmiClusterNetworkInterface.Name));
                    }
                }
                catch (Exception e)
                {
                    string s = "Unable to retrieve the cluster network interface for the following reason: " + e.Message;
                    Logging.LogCreate().Error(s);
                    throw new Exception(s);
                }
            }
            else
            {
                Logging.LogCreate().Error("Unable to retrieve the cluster network interface because the WMI query returned an invalid collection.");
            }
        }

        internal void QueryClusterNetwork()
        {
            clusterNetworkList = new List<MSClusterNetwork>();

            ManagementObjectCollection mgmtObjectCollection = QueryPropertyCollection("select * from MSCluster_Network");
            if ((mgmtObjectCollection != null) && (mgmtObjectCollection.Count != 0))
            {
                MSClusterNetwork clusterNetwork;
                try
                {
                    foreach (ManagementObject net_tmp in mgmtObjectCollection)
                    {
                        clusterNetwork = new MSClusterNetwork();
                        clusterNetwork.Name = (net_tmp["Name"] == null) ? ClusterConstants.NotAvailableStringConst : (string)net_tmp["Name"];
                        clusterNetwork.Address = (net_tmp["Address"] == null) ? ClusterConstants.NotAvailableStringConst : (string)net_tmp["Address"];
                        clusterNetwork.AddressMask = (net_tmp["AddressMask"] == null) ? ClusterConstants.NotAvailableStringConst : (string)net_tmp["AddressMask"];
                        clusterNetwork.State = (ClusterNetworkState)((net_tmp["State"] == null) ? UInt32.MaxValue : Convert.ToUInt32(net_tmp["State"]));
                        clusterNetwork.Role = (net_tmp["Role"] == null) ? ClusterNetworkRole.None : (ClusterNetworkRole)Convert.ToInt32(net_tmp["Role"]);

                        if (OS.Version.Major >= 6 && OS.Version.Minor >= 0) // i.e. Windows 2008, 2008R2, 2012, 2012R2, and 2016
                        {
                            // Prefix lengths are appended to the lists the MSClusterNetwork object
                            // already holds, while the address lists are replaced; missing address
                            // arrays give empty lists here, unlike the placeholder entries of the
                            // interface query.
                            string[] tempString_array = (net_tmp["Ipv4PrefixLengths"] == null) ? null : (string[])net_tmp["Ipv4PrefixLengths"];
                            if (tempString_array != null)
                                clusterNetwork.Ipv4PrefixLengths.AddRange(tempString_array);

                            clusterNetwork.Ipv4Addresses = new List<string>((net_tmp["IPv4Addresses"] == null) ? new string[0] : (string[])net_tmp["IPv4Addresses"]);

                            tempString_array = (net_tmp["Ipv6PrefixLengths"] == null) ? null : (string[])net_tmp["Ipv6PrefixLengths"];
                            if (tempString_array != null)
                                clusterNetwork.Ipv6PrefixLengths.AddRange(tempString_array);

                            clusterNetwork.Ipv6Addresses = new List<string>((net_tmp["IPv6Addresses"] == null) ? new string[0] : (string[])net_tmp["IPv6Addresses"]);
                        }
                        else
                        {
                            Logging.LogCreate().Debug("ClusterDataProvider.QueryClusterNetwork() - The OS is Windows 2003 so the following MSCluster_Network are not available to us: Ipv4PrefixLengths & Ipv6PrefixLengths.");
                        }

                        clusterNetworkList.Add(clusterNetwork);
                        Logging.LogCreate().Debug(string.Format("ClusterDataProvider.QueryClusterNetwork() - Added MSClusterNetwork '{0}' to our list", clusterNetwork.Name));
                        
                    }
                }
                catch (Exception e)
                {
                    string s = "Unable to retrieve the cluster network for the following reason: " + e.Message;
                    Logging.LogCreate().Error(s);
                    throw new Exception(s);
                }
            }
            else
            {
                Logging.LogCreate().Error("Unable to retrieve the cluster network because the WMI query returned an invalid collection.");
            }
        }

        internal void QueryClusterCSV()
        {
            clusterCsvList = new List<MSClusterCSV>();

            // For any other storage type the list stays empty and, being non-null, is not queried
            // again by WmiClusterCSVList until ClearPluginsData runs.
            if (StorageType == ClusterStorageType.CSV)
            {
                ManagementObjectCollection mgmtObjectCollection = QueryPropertyCollection("select * from MSCluster_ClusterSharedVolume");
                if ((mgmtObjectCollection != null) && (mgmtObjectCollection.Count != 0))
                {
                    MSClusterCSV clusterCsv;
                    try
                    {
                        foreach (ManagementObject csv_tmp in mgmtObjectCollection)
                        {
                            clusterCsv = new MSClusterCSV();
                            // Name and VolumeName are cast without a fallback and may be null; a
                            // null BackupState converts to 0.
                            clusterCsv.Name = (string)csv_tmp["Name"];
                            clusterCsv.VolumeName = (string)csv_tmp["VolumeName"];
                            clusterCsv.BackupState = (int)Convert.ToUInt32(csv_tmp["BackupState"]);

                            GetSeparator(clusterCsv.Name);

                            // The CSV's associated MSCluster_Node objects are fetched through its
                            // WMI path; the first node returned becomes OwnerNode, and a CSV with
                            // no associated node is left out of the list.
                            string query = "ASSOCIATORS OF {" + csv_tmp.ToString() + "} where ResultClass=MSCluster_Node";
                            ManagementObjectCollection node_collection = QueryPropertyCollection(query);
                            if (node_collection != null && node_collection.Count != 0)
                            {
                                foreach (ManagementObject node_tmp in node_collection)
                                {
                                    clusterCsv.OwnerNode = (string)node_tmp["Name"];
                                    break; //Get the first node;
                                }

                                clusterCsvList.Add(clusterCsv);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        string s = "Unable to retrieve cluster shared volume information for the following reason: " + e.Message;
                        Logging.LogCreate().Error(s);
                        throw new Exception(s);
                    }
                }
                else
                {
                    Logging.LogCreate().Error("Unable to retrieve the cluster shared volume information because the WMI query returned an invalid collection.");
                }
            }
        }
        /// <summary>
        /// Builds one MSSqlGroup per online group that holds a SQL Server resource. The path is:
        /// SQL Server resource, then its owning resource group, then every object associated with
        /// that group, from which listeners, node names, DNS names, IP addresses, shared disks and
        /// the presence of the agent service resource are collected. Any exception ends the scan
        /// and is logged at Info level, keeping the groups added so far.
        /// </summary>
        internal void QuerySqlGroup()
        {

            ManagementObjectCollection mgmtObjectCollection = null;

            // Built before the try, so even a failed query leaves an empty list, which
            // WmiSqlGroupList treats as a reason to query again on the next read.
            sqlGroupList = new List<MSSqlGroup>();

            try
            {
                //To get the group info
                string queryStr = "SELECT * from MSCluster_Resource where type = \"SQL Server\"";

                mgmtObjectCollection = QueryPropertyCollection(queryStr);
                Logging.LogCreate().Debug(string.Format("WMI query: {0}", queryStr));

                // Null means no connection or a failed query; either way nothing is added and the
                // method returns early.
                if (mgmtObjectCollection == null || mgmtObjectCollection.Count == 0)
                {
                    Logging.LogCreate().Error("No MSCluster resource group found.");
                    return;
                }
                MSSqlGroup sqlGroupTemp;
                foreach (ManagementBaseObject mgmtObj_tmp in mgmtObjectCollection)
                {
                    sqlGroupTemp = new MSSqlGroup();
          
                    if (!PropertyContains(mgmtObj_tmp.Properties,"Name"))
                    {
                        Logging.LogCreate().Debug("Resource group without name property was skipped.");
                        continue;
                    }
                    sqlGroupTemp.Name = (string)mgmtObj_tmp["Name"]; 
                    Logging.LogCreate().Debug(string.Format("Found resource group: {0}", sqlGroupTemp.Name));


                    Logging.LogCreate().Debug("New query system....");
                    // ASSOCIATORS OF with ResultClass restricts the result to resource groups; the
                    // braces hold the resource's WMI path, which ToString supplies.
                    queryStr = "ASSOCIATORS OF {"+ mgmtObj_tmp.ToString() + "} where ResultClass=MSCluster_ResourceGroup"; 

                    ManagementObjectCollection groupObjCollection = QueryPropertyCollection(queryStr);
                    Logging.LogCreate().Debug(string.Format("Query for Group collection: {0}", queryStr));
                    ManagementObject groupObject = null;

                    if (groupObjCollection == null || groupObjCollection.Count == 0)
                    {
                        Logging.LogCreate().Debug(string.Format("Resource Group {0} without associators was skipped", sqlGroupTemp.Name));
                        continue;
                    }

                    bool isOnline = false;

                    List<string> propertyList = new List<string>();
                    // Only the first group returned is examined, since both branches break. A
                    // group whose State is not 0 is treated as not online; a group without a State
                    // property counts as online.
                    foreach (ManagementObject clusterGroupObject_tmp in groupObjCollection)
                    {
                        groupObject = clusterGroupObject_tmp;

                        if (PropertyContains(clusterGroupObject_tmp.Properties, "State", ref propertyList))
                        {

                            if (Convert.ToUInt32(clusterGroupObject_tmp["State"]) != 0)
                            {
                                Logging.LogCreate().Debug(string.Format("Skipping Cluster resouce '{0}', because it state is '{1}'", (string)clusterGroupObject_tmp["Name"], ((MSClusterGroupService.ResourceGroupCurrentState)Convert.ToUInt64(clusterGroupObject_tmp["State"])).ToString()));
                                break;
                            }

                        }

                        isOnline = true;
                        break;

                    }

                    if (isOnline)
                    {

                        // The group's name replaces the resource name taken earlier, so the
                        // MSSqlGroup is named after the cluster group.
                        if (groupObject == null || string.IsNullOrEmpty((string)groupObject["Name"]))
                        {
                            Logging.LogCreate().Debug("Resource group without name property was skipped.");
                            continue;
                        }
                        sqlGroupTemp.Name = (string)groupObject["Name"];
                        Logging.LogCreate().Debug(string.Format("Found resource group: {0}", sqlGroupTemp.Name));

                        Logging.LogCreate().Debug(string.Format("Group {0} was detected.", (groupObject != null)?groupObject.ToString():string.Empty));
                        // No ResultClass here: the associators include resources, resource types,
                        // nodes and possibly groups, which are told apart by the class name in
                        // each object's path.
                        queryStr = "ASSOCIATORS OF {" + groupObject.ToString() + "}";

                        ManagementObjectCollection resourceObjCollection = QueryPropertyCollection(queryStr);
                        Logging.LogCreate().Debug(string.Format("Query for collection: {0}", queryStr));

                        if (resourceObjCollection == null || resourceObjCollection.Count == 0)
                        {
                            Logging.LogCreate().Debug(string.Format("Resource Group {0} without associators was skipped", sqlGroupTemp.Name));
                            continue;
                        }

                        bool isDiskUesed = false;
                        bool isServiceRescourcePresent = false;
                        foreach (ManagementObject clusterObject_tmp in resourceObjCollection)
                        {

                            // A fresh list per object, because PropertyContains only appends names
                            // and never clears them.
                            propertyList = new List<string>();

                            string classInfo = (clusterObject_tmp == null) ? string.Empty : clusterObject_tmp.ToString();
                            // Objects without a Name are ignored before their class is checked.
                            string name = PropertyContains(clusterObject_tmp.Properties, "Name", ref propertyList) ? clusterObject_tmp["Name"].ToString() : string.Empty;
                            if (string.IsNullOrEmpty(name))
                            {
                                continue;
                            }
                            // The trailing dot keeps MSCluster_ResourceType and
                            // MSCluster_ResourceGroup paths out of this branch, since both class
                            // names begin with MSCluster_Resource.
                            if (classInfo.Contains("MSCluster_Resource."))
                            {
                                string type = propertyList.Contains("Type") ? clusterObject_tmp.GetPropertyValue("Type").ToString() : string.Empty;

                                Logging.LogCreate().Debug(string.Format("Detected MSCluster_Resource: {0} type: {1}", name, type));
                                // The flags are ORed so a later resource cannot unset them;
                                // isDiskUesed is reset after its disk is handled below, while
                                // isServiceRescourcePresent lasts for the whole group.
                                isDiskUesed = isDiskUesed || type.Equals("Physical Disk");
                                // Agent detection is by name: any resource whose name contains the
                                // current or the old service resource prefix marks the group as in
                                // use.
                                isServiceRescourcePresent = isServiceRescourcePresent || (name.Contains(ClusterConstants.clusterServiceResourcePrefix) || name.Contains(ClusterConstants.oldClusterServiceResourcePrefix));
                                
                                if (type.Equals("Network Name"))
                                {
                                    sqlGroupTemp.Listeners.Add(name);


                                    string currentOwner = string.Empty;
                                    // Each Network Name resource replaces Nodes and CurrentOwner,
                                    // so with several listeners the last one processed wins.
                                    sqlGroupTemp.Nodes = GetNodesFromNetworkResource(clusterObject_tmp, ref currentOwner);
                                    sqlGroupTemp.CurrentOwner = currentOwner;

                                    // The DnsName is added to the group's service record even when
                                    // it is null, since only PrivateProperties itself is checked.
                                    ManagementBaseObject backupParams = (ManagementBaseObject)clusterObject_tmp["PrivateProperties"];
                                    if (backupParams != null)
                                    {
                                        string dns_name = (string)backupParams["DnsName"];
                                        sqlGroupTemp.ClusterGroupService.DnsNames.Add(dns_name);
                                        Logging.LogCreate().Debug(string.Format("{0} is Network Name and private props was detected {1}", clusterObject_tmp.ToString(), dns_name));

                                    }
                                }


                                // IPv4 and IPv6 address resources are both collected, compared
                                // ignoring case, into the same IpAddresses list.
                                if ((type.Equals("IP Address", StringComparison.InvariantCultureIgnoreCase)) || (type.Equals("IPv6 Address", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    ManagementBaseObject backupParams = (ManagementBaseObject)clusterObject_tmp["PrivateProperties"];
                                    if (backupParams != null)
                                    {
                                        string ip_address = (string)backupParams["Address"];
                                        sqlGroupTemp.ClusterGroupService.IpAddresses.Add(ip_address);
                                        Logging.LogCreate().Debug(string.Format("{0} is IP Address and private props was detected {1}", clusterObject_tmp.ToString(), ip_address));

                                    }
                                }
                            }
                            else if (classInfo.Contains("MSCluster_ResourceType"))
                            {
                                Logging.LogCreate().Debug(string.Format("Detected MSCluster_ResourceType: {0}", name));

                            }
                            else if (classInfo.Contains("MSCluster_ResourceGroup"))
                            {
                                sqlGroupTemp.Name = name;
                                Logging.LogCreate().Debug(string.Format("Detected MSCluster_ResourceGroup: {0}", name));

                            }
                            else if (classInfo.Contains("MSCluster_Node"))
                            {
                                // A false result from AddNode is taken to mean this node is the
                                // current owner, so CurrentOwner set here may replace the value
                                // taken from the network resource.
                                if (sqlGroupTemp.AddNode(name))
                                {
                                    Logging.LogCreate().Debug(string.Format("Added preferred Node: {0}", name));
                                }
                                else
                                {
                                    Logging.LogCreate().Debug(string.Format("Current Owner: {0}", name));
                                    sqlGroupTemp.CurrentOwner = name;
                                }
                            }
                            else
                            {
                                // continue skips the disk step below for classes that are not
                                // handled.
                                Logging.LogCreate().Debug(string.Format("Detected unmanaged resource: {0}", name));
                                continue;
                            }

                            //Get the disk info
                            if (isDiskUesed)
                            {
                                // Runs in the same pass as the Physical Disk resource that set the
                                // flag, so name, classInfo and clusterObject_tmp still belong to
                                // that disk.
                                ShareDisk shareDiskTemp = new ShareDisk();
                                shareDiskTemp.Name = name;



                                // Before major version 6 the letter is read from one byte of the
                                // MountVolumeInfo blob, only when the blob has at least 32 bytes;
                                // later systems walk the disk and partition associations in
                                // GetPathOfResource instead.
                                if (OS.Version.Major < 6)
                                {
                                    string driveLetter = string.Empty;
                                    try
                                    {
                                        ManagementBaseObject privateProp = (ManagementBaseObject)clusterObject_tmp.GetPropertyValue("PrivateProperties");
                                        byte[] mountVolumePrivProp = (byte[])privateProp.GetPropertyValue("MountVolumeInfo");

                                        if (mountVolumePrivProp.Length >= 32)
                                            driveLetter = Convert.ToChar(mountVolumePrivProp[29]).ToString();

                                    }
                                    catch (Exception z)
                                    {
                                        Logging.LogCreate().Error(string.Format("Getting value from 'MountVolumeInfo' Private property failed. {0}", z.Message));
                                        // The continue skips this disk without adding it to the
                                        // group.
                                        continue;
                                    }

                                    if (string.IsNullOrEmpty(driveLetter))
                                    {
                                        Logging.LogCreate().Debug(string.Format("Resolving driver device letter from private properties 'MountVolumeInfo' of {0} failed.", shareDiskTemp.Name));
                                        continue;
                                    }


                                    Logging.LogCreate().Debug(string.Format("Drive letter found from private Properties 'MountVolumeInfo' and is: {0}",driveLetter));
                                    // A letter found here gets a colon appended, so E becomes E:.
                                    shareDiskTemp.DriveLetter = driveLetter + ":";
                                    

                                }
                                else
                                {
                                    // GetPathOfResource returns a new ShareDisk whose Name is
                                    // empty, replacing the one named above.
                                    shareDiskTemp = GetPathOfResource(classInfo);
                                }

                                // Volume GUID paths (\\?\Volume...) left over when no mount point
                                // was found are not added.
                                if (!string.IsNullOrEmpty(shareDiskTemp.DriveLetter) && !shareDiskTemp.DriveLetter.StartsWith(@"\\?\Volume"))
                                {
                                    Logging.LogCreate().Debug(string.Format("Next disk {0} was added.", shareDiskTemp.DriveLetter));
                                    sqlGroupTemp.AddShareDisk(shareDiskTemp);
                                }
                                else
                                {
                                    Logging.LogCreate().Debug("Disk was skipped because of missing letter.");
                                }

                                isDiskUesed = false;
                                Logging.LogCreate().Debug(string.Format("Successfully get disk info: {0}", shareDiskTemp.ToString()));
                            }

                        }

                        
                        // IsInUse reflects only whether an agent service resource was seen among
                        // the group's associators.
                        sqlGroupTemp.IsInUse = isServiceRescourcePresent;

                        sqlGroupList.Add(sqlGroupTemp);



                    }
                    else
                    {
                        Logging.LogCreate().Debug(string.Format("Skip '{0}', because it is not online", sqlGroupTemp.Name));
                        continue;

                    }

                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Info("Query for sql group failed with error: " + e.Message);
            }
        }

        /// <summary>
        /// Resolves a cluster disk resource, given as its WMI path, to a mount path: resource to
        /// its first MSCluster_Disk, then that disk's partitions. A partition whose Path is not a
        /// volume GUID path is taken as is; for a volume GUID path the mount point is looked up by
        /// serial number in Win32_Volume. Each failure returns the ShareDisk built so far, so
        /// callers check DriveLetter.
        /// </summary>
        private ShareDisk GetPathOfResource(string rawClusterResource)
        {
            //get the disk letter
            ShareDisk share = new ShareDisk();
            share.Name = string.Empty;
            
            string queryStr = "ASSOCIATORS OF {"+ rawClusterResource + "} where ResultClass=MSCluster_Disk";

            ManagementObjectCollection mgmtObjectCollection = QueryPropertyCollection(queryStr);
            if (mgmtObjectCollection == null || mgmtObjectCollection.Count == 0)
            {
                Logging.LogCreate().Debug(string.Format("Resource {0} without associators was skipped.", share.Name));
                return share;
            }

            string rawDiskId = string.Empty;
            
            foreach (ManagementBaseObject rescourceProperty in mgmtObjectCollection)
            {
                // Only the first associated disk is used; its ID and WMI path are kept for the
                // partition query.
                share.ID = (rescourceProperty["ID"] == null) ? string.Empty : (string)rescourceProperty["ID"];
                rawDiskId = rescourceProperty.ToString();
                Logging.LogCreate().Debug(string.Format("Get ID: \"{0}\" of disk: \"{1}\" by query: {2}", share.ID, share.Name, queryStr));
                break;
            }

            // An empty ID ends the lookup with neither a path nor a letter in the result.
            if (string.IsNullOrEmpty(share.ID))
            {
                Logging.LogCreate().Info(string.Format("ID query(\"{0}\") for disk {1} was unsuccessfull.", queryStr, share.Name));
                return share;
            }

            queryStr = "ASSOCIATORS OF {"+ rawDiskId + "} where ResultClass=MSCluster_DiskPartition";

            mgmtObjectCollection = QueryPropertyCollection(queryStr);
            if (mgmtObjectCollection == null || mgmtObjectCollection.Count == 0)
            {
                Logging.LogCreate().Debug(string.Format("MSCluster_DiskPartition resource {0} without associators was skipped.", share.ID));
                return share;
            }

            foreach (ManagementBaseObject partitoniProperties in mgmtObjectCollection)
            {                

                // A missing Path becomes an empty string; Contains then returns false and the loop
                // stops on this partition with an empty DriveLetter.
                share.DriveLetter = PropertyContains(partitoniProperties.Properties, "Path") ? (string)partitoniProperties["Path"] : string.Empty;
                Logging.LogCreate().Debug(string.Format("Partition detected: '{0}' rawDiskId '{1}'", share.DriveLetter, rawDiskId));

                // Example: a partition Path of E: ends the loop at once, while a \\?\Volume{...}\
                // path is looked up; if no mount point is found the loop moves on and DriveLetter
                // keeps the GUID path unless a later partition replaces it.
                if (!share.DriveLetter.Contains(@"\\?\Volume"))
                {
                    break;
                }
                // The (uint) unboxing requires SerialNumber to arrive as a UInt32; any other type
                // throws out of this method to the caller.
                string tmp = SearchForMount((uint) partitoniProperties["SerialNumber"]);
                if (string.IsNullOrEmpty(tmp))
                {
                    Logging.LogCreate().Debug("Skips drive with empty path.");
                    continue;
                }
                else
                {
                    share.DriveLetter = tmp;
                    Logging.LogCreate().Debug(string.Format("Search of disk letter return next string {0}",share.DriveLetter));
                    break;
                }
            }

            if (string.IsNullOrEmpty(share.DriveLetter))
            {
                Logging.LogCreate().Info(string.Format("Query (\"{0}\") for partition path failed.", queryStr));
            }

            Logging.LogCreate().Debug(string.Format("EXIT {0}", MethodBase.GetCurrentMethod().Name));

            return share;
        }

        /// <summary>
        /// Follows the MSCluster_NodeToActiveResource relationship from a resource and returns the
        /// node named in the first relationship object that has GroupComponent. Example: a
        /// GroupComponent ending in MSCluster_Node.Name="NODE1" splits at '=' so that element 1 is
        /// "NODE1", and trimming the quotes gives NODE1. With no such object the result is empty.
        /// </summary>
        private string GetCurrentNode(ManagementObject clusterResource)
        {
            string currentOwner = string.Empty;
            ManagementObjectCollection currentOnwerColection = clusterResource.GetRelationships("MSCluster_NodeToActiveResource");
            if (currentOnwerColection == null || currentOnwerColection.Count == 0)
            {
                Logging.LogCreate().Debug("Search for collection of nodes failed.");
                currentOwner = string.Empty;
            }

            foreach (ManagementObject node_tmp in currentOnwerColection)
            {
                Logging.LogCreate().Debug(string.Format("Possible current owner '{0}'", node_tmp.ToString()));

                if (PropertyContains(node_tmp.Properties, "GroupComponent"))
                {
                    Logging.LogCreate().Debug(string.Format("Current owner '{0}' before parsing.",node_tmp.ToString()));

                    currentOwner = node_tmp["GroupComponent"].ToString();
                    string split0 = currentOwner.Split(new char[] { '=' }, StringSplitOptions.None)[1];
                    currentOwner = split0.Trim(new char[] { '"' });

                    Logging.LogCreate().Debug(string.Format("Current owner '{0}' was added",currentOwner));

                    break;

                }
            }

            return currentOwner;

        }

        /// <summary>
        /// Lists the distinct names of the nodes related to a network resource and hands back the
        /// active owner through currentOwner. An empty relation returns an empty list and leaves
        /// currentOwner unchanged.
        /// </summary>
        private List<string> GetNodesFromNetworkResource(ManagementObject networkResource, ref string currentOwner)
        {
            Logging.LogCreate().Debug(string.Format("GetNodesFromNetworkResource({0})", networkResource.ToString()));
            List<string> nodes = new List<string>();
            ManagementObjectCollection nodeCollection = networkResource.GetRelated("MSCluster_Node");
            if (nodeCollection == null || nodeCollection.Count == 0)
            {
                Logging.LogCreate().Debug("Search for collection of nodes failed.");
                return nodes;
            }

            string nodeName;
            foreach (ManagementObject node_tmp in nodeCollection)
            {
                // Blank names are logged and skipped; duplicates are dropped with a case-sensitive
                // Contains.
                nodeName = (node_tmp["Name"] == null) ? string.Empty : node_tmp["Name"].ToString();
                if (string.IsNullOrEmpty(nodeName))
                {
                    Logging.LogCreate().Debug("Failed to resolve node name.");
                }
                else if (!nodes.Contains(nodeName))
                {
                    nodes.Add(nodeName);
                    Logging.LogCreate().Debug(string.Format("Added possible owner: {0}",nodeName));
                }
            }

            //Get current node
            currentOwner = GetCurrentNode(networkResource);
            
            return nodes;
        }

        /// <summary>
        /// Finds the Win32_Volume with the given serial number in root\CIMV2 and returns its Name,
        /// the drive root or folder path where the volume is mounted. Example: serial 1234 builds
        /// SELECT * FROM Win32_Volume where SerialNumber = 1234. No match or any failure yields an
        /// empty string, logged only at Debug.
        /// </summary>
        private string SearchForMount(uint deviceId)
        {

            Logging.LogCreate().Debug(string.Format("Detected volume, search for mount point..."));
            string queryStr = string.Format("SELECT * FROM Win32_Volume where SerialNumber = {0}", deviceId);

            ObjectQuery mmgtObjSrcQuery = new ObjectQuery(queryStr);
            string mountPoint = string.Empty;
            try
            {
                Logging.LogCreate().Debug(@"Start connecting with root\CIMV2 namespace");

                //Connect to WMI
                ManagementScope mwiScope = GetWmiConnection(@"root\CIMV2");
                if (mwiScope == null)
                    throw new Exception(@"Failed to connect with the namespace root\CIMV2");

                Logging.LogCreate().Debug(@"Successfully connected with the namespace root\CIMV2.");
                Logging.LogCreate().Debug(string.Format("Start executing the query {0}", queryStr));

                //Get the result as query collection
                using (ManagementObjectSearcher mmgtObjSrcSearcher = new ManagementObjectSearcher(mwiScope, mmgtObjSrcQuery))
                using (ManagementObjectCollection mmgtCollection = mmgtObjSrcSearcher.Get())
                foreach (ManagementObject mgmtObjTemp in mmgtCollection)
                {                  
                    mountPoint = mgmtObjTemp.GetPropertyValue("Name").ToString();

                    Logging.LogCreate().Debug(string.Format("Get mount '{0}' point of disk '{1}'", mountPoint, deviceId));

                    // If several volumes report the same serial number, the first one returned is
                    // used.
                    break; // single object
                }
                Logging.LogCreate().Debug(string.Format("Finished executing the query."));
            }
            catch (Exception e)
            {
                string s = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Debug(s);
            }

            return mountPoint;
        }

        /// <summary>
        /// Builds MSAvailabilityGroup entries from resources of type SQL Server Availability Group.
        /// For each, the associators supply the listener's Network Name resource (name, listener
        /// DNS name, nodes, current owner, and whether an agent resource hangs off it) and the
        /// owning resource group, which must be online with State 0. A group is kept only when that
        /// online resource group was found and a current owner was resolved; exceptions end the
        /// scan and are logged at Info.
        /// </summary>
        internal void QueryAvailabilityGroup()
        {
            availabilityGroupList = new List<MSAvailabilityGroup>();

            try
            {
                //To get the group info
                string queryStr = "Select * from  MSCluster_Resource where Type=\"SQL Server Availability Group\"";

                ManagementObjectCollection mgmtObjectCollection = QueryPropertyCollection(queryStr);

                Logging.LogCreate().Debug(string.Format("WMI query: {0}", queryStr));

                // Exits with an empty list, which WmiAvailabilityGroupList treats as a reason to
                // query again on the next read.
                if(mgmtObjectCollection == null || mgmtObjectCollection.Count == 0)
                {
                    Logging.LogCreate().Error("No Availability Group available");
                    return;
                }
                   

                MSAvailabilityGroup availabilityGroupTemp;

                foreach (ManagementObject  mgmtObj_tmp in mgmtObjectCollection)
                {
                    availabilityGroupTemp = new MSAvailabilityGroup();

                    if(!PropertyContains(mgmtObj_tmp.Properties,"Name"))
                    {
                        Logging.LogCreate().Debug("Resource group without name property was skipped.");
                        continue;
                    }

                    //request for associators of current resource

                    queryStr = "ASSOCIATORS OF {"+mgmtObj_tmp.ToString() + "}";
                    Logging.LogCreate().Debug(string.Format("WMI query: {0}", queryStr));
                    ManagementObjectCollection associatorCollection = QueryPropertyCollection(queryStr);
                    if(associatorCollection == null || associatorCollection.Count == 0)
                    {
                        Logging.LogCreate().Debug(string.Format("MSCluster_Resource {0} without associattors was skipped.", availabilityGroupTemp.Name));
                        continue;
                    }
                    
                    string clusterResource = string.Empty;
                    bool foundGroup = false;
                    foreach (ManagementObject associatedObject in associatorCollection)
                    {
                        // A fresh list per associator, filled by PropertyContains and reused by
                        // the class and State checks below.
                        List<string> propertyList = new List<string>();

                        string type = PropertyContains(associatedObject.Properties, "Type", ref propertyList) ? (string)associatedObject["Type"] : string.Empty;
                        Logging.LogCreate().Debug(string.Format("Detected MSCluster_Resource: '{0}' type:'{1}'", availabilityGroupTemp.Name, type));

                        //Get the network name
                        if (!string.IsNullOrEmpty(type) && type.Equals("Network Name"))
                        {
                            availabilityGroupTemp.ResourceNetworkName = (string)associatedObject["Name"];
                            if (!string.IsNullOrEmpty(availabilityGroupTemp.ResourceNetworkName))
                            {
                                // The listener name is the DnsName of the availability group
                                // resource's own Network Name associator, or the not-installed
                                // constant when there is none.
                                string listenerName = GetDNSNameFromClusterResource(mgmtObj_tmp);
                                // The group name is the network resource name minus the listener
                                // name and one separator. Example: ResourceNetworkName AG1_LSN1
                                // and listener LSN1 give 8 - 4 - 1 = 3 > 0, so Name is AG1; when
                                // the difference is 0 or less, the full network name is used.
                                availabilityGroupTemp.Name = (availabilityGroupTemp.ResourceNetworkName.Length - listenerName.Length - 1)>0 ?
                                    availabilityGroupTemp.ResourceNetworkName.Substring(0, availabilityGroupTemp.ResourceNetworkName.Length - listenerName.Length - 1) : availabilityGroupTemp.ResourceNetworkName;
                                availabilityGroupTemp.Listeners.Add(listenerName);
                                // Only the first Network Name resource's path is remembered; the
                                // agent-resource search below uses it.
                                clusterResource = string.IsNullOrEmpty(clusterResource) ? associatedObject.ToString() : clusterResource;

                                string currentOwner = string.Empty;
                                availabilityGroupTemp.Nodes = GetNodesFromNetworkResource(associatedObject, ref currentOwner);
                                if (string.IsNullOrEmpty(currentOwner))
                                {
                                    Logging.LogCreate().Debug(string.Format("Skipp Network Name '{0}' type resource, because current owner could not be found.", availabilityGroupTemp.Name));
                                    // Skipping here also skips that agent-resource search for this
                                    // listener.
                                    continue;
                                }
                                availabilityGroupTemp.CurrentOwner = currentOwner;
                            }
                            else
                            {
                                Logging.LogCreate().Info(string.Format("Could not resolve Network Name."));
                                continue;
                            }
                        }
                        else
                        {
                            // Resource groups must expose State to be considered; only State 0
                            // counts as online and sets foundGroup.
                            if (((string)associatedObject["__CLASS"]).Equals("MSCluster_ResourceGroup", StringComparison.InvariantCultureIgnoreCase) && propertyList.Contains("State"))
                            {


                                // ClusterGroup is set even for an offline group, before the State
                                // test.
                                availabilityGroupTemp.ClusterGroup = (propertyList.Contains("Name")) ? (string) associatedObject["Name"] : string.Empty;
                                Logging.LogCreate().Debug(string.Format("Cluster Group set to: {0} in {1}", availabilityGroupTemp.ClusterGroup, MethodBase.GetCurrentMethod().Name));

                                if (Convert.ToInt32(associatedObject["State"]) == 0)
                                {
                                   foundGroup = true;
                                   string groupOwner = string.Empty;
                                   ManagementObject groupOwnerObj_tmp = null;
                                   // groupOwner starts empty, not "True", so
                                   // GetFromClusterResource does not look for an owning group;
                                   // because the object is itself a group it only adds the group's
                                   // DNS names and IP addresses to ClusterGroupService.
                                   GetFromClusterResource(associatedObject, ref groupOwner, ref groupOwnerObj_tmp, ref availabilityGroupTemp.ClusterGroupService);
                                   continue;
                                }
                                else
                                {
                                    Logging.LogCreate().Debug(string.Format("Skipping Cluster resouce '{0}', because it state is '{1}'", (string)associatedObject["Name"], ((MSClusterGroupService.ResourceGroupCurrentState)Convert.ToUInt64(associatedObject["State"])).ToString()));
                                    continue;
                                }
                            }

                            // Objects that are neither a Network Name resource nor a resource
                            // group are ignored.
                            continue;
                        }

                        Logging.LogCreate().Info(string.Format("Found availability group: {0} with listener: {1}", availabilityGroupTemp.Name, availabilityGroupTemp.ResourceNetworkName));
                        // Resources associated with the listener's network resource are searched
                        // for the agent service resource prefixes; a match sets ResourceName and
                        // IsInUse and stops that search.
                        queryStr = "ASSOCIATORS OF {" + clusterResource + "} where ResultClass=MSCluster_Resource";
                        Logging.LogCreate().Debug(string.Format("WMI query: {0}", queryStr));
                        ManagementObjectCollection resourceCollection = QueryPropertyCollection(queryStr);
                        if (resourceCollection == null || resourceCollection.Count == 0)
                        {
                            Logging.LogCreate().Debug(string.Format("MSCluster_Resource {0} without associators was skipped.", availabilityGroupTemp.ResourceNetworkName));
                            continue;
                        }

                        foreach (ManagementBaseObject rescource_tmp in resourceCollection)
                        {
                            string resourceName = (rescource_tmp["Name"] == null) ? string.Empty : rescource_tmp["Name"].ToString();
                            Logging.LogCreate().Debug(string.Format("Found resource: {0}", resourceName));

                            if (!string.IsNullOrEmpty(resourceName))
                            {
                                if (resourceName.Contains(ClusterConstants.clusterServiceResourcePrefix) || resourceName.Contains(ClusterConstants.oldClusterServiceResourcePrefix))
                                {
                                    availabilityGroupTemp.ResourceName = resourceName;
                                    Logging.LogCreate().Info(string.Format("Found already registered group {0}, {1}", availabilityGroupTemp.Name, availabilityGroupTemp.ResourceName));
                                    availabilityGroupTemp.IsInUse = true;
                                    break;
                                }
                            }
                        }

                    }

                    //Skip, because group is not in online. (Group or resource)
                    if (!foundGroup)
                    {
                        Logging.LogCreate().Debug(string.Format("Skip '{0}', because it is not online", availabilityGroupTemp.Name));
                        continue;
                    }

                    // A missing listener is only logged; the group is still added if it has a
                    // current owner.
                    if (availabilityGroupTemp.Listeners.Count == 0 || string.IsNullOrEmpty(availabilityGroupTemp.Listeners[0]))
                    {
                        Logging.LogCreate().Debug(string.Format("Cluster availability group {0}, resource without listener name property was detected.", availabilityGroupTemp.Name));
                    }

                    if (string.IsNullOrEmpty(availabilityGroupTemp.CurrentOwner))
                    {
                        Logging.LogCreate().Debug(string.Format("Skip because current owner was not detected."));
                        continue;
                    }

                    availabilityGroupList.Add(availabilityGroupTemp);
                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Info("Query for sql availability group failed with error: " + e.Message);
            }
        }

        /// <summary>
        /// Treats every online resource group that contains at least one SQL Server resource as a
        /// SharePoint group, collecting its IP addresses, disks with their mount paths, listener
        /// names, nodes and agent presence. Groups whose State is not 0 are skipped, while a group
        /// without State is examined. Exceptions end the scan and are logged at Info.
        /// </summary>
        internal void QuerySharepointGroup()
        {

            ManagementObjectCollection mgmtObjectCollection = null;

            // Built before the try, so a failed or empty query leaves an empty list, which
            // WmiSharepointGroupList queries again on the next read.
            sharepointGroupList = new List<MSSharepointGroup>();

            try
            {
                //To get the group info
                string queryStr = "SELECT * from MSCluster_ResourceGroup";

                mgmtObjectCollection = QueryPropertyCollection(queryStr);

                if (mgmtObjectCollection == null || mgmtObjectCollection.Count == 0)
                {
                    Logging.LogCreate().Error("No SharePoint Group available");
                    return;
                }

                List<string> propertyList;
                MSSharepointGroup sharepointGroupTemp;

                foreach (ManagementBaseObject rescourceGroupProperty in mgmtObjectCollection)
                {
                    propertyList = new List<string>();

                    if(!PropertyContains(rescourceGroupProperty.Properties, "Name", ref propertyList))
                    {
                        Logging.LogCreate().Debug("Skipped resource group whithout name property.");
                        continue;
                    }

                     
                    sharepointGroupTemp = new MSSharepointGroup();
                    sharepointGroupTemp.Name = (string)rescourceGroupProperty["Name"];
                    Logging.LogCreate().Debug(string.Format("Found resource group: {0}", sharepointGroupTemp.Name));

                    //get resource
                    if (propertyList.Contains("State"))
                    {
                        if (Convert.ToUInt32(rescourceGroupProperty["State"]) != 0)
                        {
                            Logging.LogCreate().Debug(string.Format("Skipping Cluster resouce '{0}', because is not online '{1}'", sharepointGroupTemp.Name, Convert.ToUInt32(rescourceGroupProperty["State"])));
                            continue;
                        }
                    }
                    // Without ResultClass the associators of the group include its resources as
                    // well as objects of other classes, sorted out below by the class name in each
                    // path.
                    queryStr = "ASSOCIATORS OF {" + rescourceGroupProperty.ToString() + "}";


                    ManagementObjectCollection resourceCollection = QueryPropertyCollection(queryStr);
                    if (resourceCollection == null || resourceCollection.Count == 0)
                    {
                        Logging.LogCreate().Info(string.Format("Query of collection {0} failed.", queryStr));
                        continue;
                    }

                    Logging.LogCreate().Debug(string.Format("Query for collection: {0}", queryStr));

                    // Per-group flags. The disk, network and agent flags are set by the current
                    // resource, acted on in the same pass and cleared; isSharepointDetected stays
                    // set until the group is added.
                    bool isSharepointDetected = false;
                    bool diskDetected = false;
                    bool networkDetected = false;
                    bool isAvailableForBackup = false;
                    foreach (ManagementObject resourceObject_tmp in resourceCollection)
                    {
                        string classInfo = resourceObject_tmp.ToString();
                        string resourceName = (string)resourceObject_tmp["Name"];

                        if (string.IsNullOrEmpty(resourceName))
                        {
                            Logging.LogCreate().Debug("Skipped resource without name property.");
                            continue;
                        }
                        
                        // classInfo is the object's WMI path, so the class name inside it decides
                        // the branch.
                        if (classInfo.Contains("MSCluster_Resource"))
                        {
                            string resourceType = (string)resourceObject_tmp["Type"];
                            Logging.LogCreate().Debug(string.Format("Detected MSCluster_Resource: {0} type: {1}", resourceName, resourceType));

                            // Each flag is ORed so an earlier hit is not lost; a Type of exactly
                            // "SQL Server" is what makes the group count as SharePoint.
                            isSharepointDetected = isSharepointDetected || resourceType.Equals("SQL Server");
                            diskDetected = diskDetected || resourceType.Equals("Physical Disk");
                            isAvailableForBackup = isAvailableForBackup || (resourceName.Contains(ClusterConstants.clusterServiceResourcePrefix) || resourceName.Contains(ClusterConstants.oldClusterServiceResourcePrefix));
                            networkDetected = networkDetected || resourceType.Equals("Network Name");

                            if( (resourceType.Equals("IP Address", StringComparison.InvariantCultureIgnoreCase)) || (resourceType.Equals("IPv6 Address",StringComparison.InvariantCultureIgnoreCase)) )
                            {
                                ManagementBaseObject backupParams = (ManagementBaseObject)resourceObject_tmp["PrivateProperties"];
                                if (backupParams != null)
                                {
                                    string ip_address = (string)backupParams["Address"];
                                    sharepointGroupTemp.ClusterGroupService.IpAddresses.Add(ip_address);
                                    Logging.LogCreate().Debug(string.Format("{0} is IP Address and private props was detected {1}", resourceObject_tmp.ToString(), ip_address));
 
                                }
                            }
                           
                        }
                        else
                        {
                            Logging.LogCreate().Debug(string.Format("Detected unmanaged resource: {0}", resourceName));
                            continue;
                        }

                        //Get the disk info
                        if (diskDetected)
                        {
                            // Unlike GetPathOfResource, every partition contributes: plain paths
                            // are added directly and volume GUID paths are replaced by their mount
                            // point when one is found. Example: partitions E: and a
                            // \\?\Volume{...} path mounted at F:\ give DriveLetters [E:, F:\].
                            diskDetected = false;
                            ShareDisk shareDiskTemp = new ShareDisk();
                            shareDiskTemp.Name = resourceName;

                            queryStr = "ASSOCIATORS OF {" + classInfo + "} where ResultClass=MSCluster_Disk";


                            ManagementObjectCollection diskCollection = QueryPropertyCollection(queryStr);
                            if (diskCollection == null || diskCollection.Count == 0)
                            {
                                // A disk resource with no MSCluster_Disk association is skipped,
                                // and the continue also skips the network and agent steps for this
                                // resource.
                                continue;
                            }

                            string rawDiskId = string.Empty;

                            foreach (ManagementBaseObject diskProperties in diskCollection)
                            {                              
                                shareDiskTemp.ID = (string)diskProperties["ID"];
                                rawDiskId = diskProperties.ToString();
                                Logging.LogCreate().Debug(string.Format("Get ID: \"{0}\" of disk: \"{1}\" by query: {2}", shareDiskTemp.ID, shareDiskTemp.Name, queryStr));

                                break;
                            }

                            if (string.IsNullOrEmpty(shareDiskTemp.ID))
                            {
                                Logging.LogCreate().Info(string.Format("ID query(\"{0}\") for disk {1} failed.", queryStr, shareDiskTemp.Name));
                                continue;
                            }

                            

                            queryStr = "ASSOCIATORS OF {" + rawDiskId + "} where ResultClass=MSCluster_DiskPartition";

                            Logging.LogCreate().Debug(string.Format("query: {0}", queryStr));

                            ManagementObjectCollection partitionCollection = QueryPropertyCollection(queryStr);
                            if (partitionCollection == null || partitionCollection.Count == 0)
                            {
                                continue;
                            }

                            foreach (ManagementBaseObject partitoniProperties in partitionCollection)
                            {

                                string volumeName = (string)partitoniProperties["Path"];
                                Logging.LogCreate().Debug(string.Format("Path '{0}' with serial number '{1}'", volumeName, partitoniProperties["SerialNumber"]));

                                if (volumeName.Contains(@"\\?\Volume"))
                                {
                                    Logging.LogCreate().Debug(string.Format("Volume {0} was detected, so search for mount point", volumeName));
                                    string tmp = SearchForMount((uint) partitoniProperties["SerialNumber"]);
                                    if (!string.IsNullOrEmpty(tmp))
                                    {
                                        shareDiskTemp.DriveLetters.Add(tmp);
                                    }
                                    else
                                    {
                                        Logging.LogCreate().Debug(string.Format("Mount point could not be found for drive {0}", volumeName));
                                    }
                                }
                                else
                                {
                                    shareDiskTemp.DriveLetters.Add((string)partitoniProperties["Path"]);
                                }
                            }

                            // A disk with no usable path is not added; continue again skips the
                            // remaining steps for this resource.
                            if (shareDiskTemp.DriveLetters.Count == 0)
                            {
                                Logging.LogCreate().Info(string.Format("Query (\"{0}\") for partition path failed.", queryStr));
                                continue;
                            }

                            sharepointGroupTemp.ShareDisks.Add(shareDiskTemp);


                            Logging.LogCreate().Debug(string.Format("Successfully retrived disk info: {0}", shareDiskTemp.ToString()));
                        }

                        if (networkDetected)
                        {
                            sharepointGroupTemp.AddListener(resourceName);
                            networkDetected = false;
                            Logging.LogCreate().Debug(string.Format("Successfully retrived network name: {0}",resourceName));
                            string currentOwner = string.Empty;
                            // Each Network Name resource replaces Nodes and CurrentOwner, so the
                            // last one in associator order wins.
                            sharepointGroupTemp.Nodes = GetNodesFromNetworkResource(resourceObject_tmp, ref currentOwner);
                            sharepointGroupTemp.CurrentOwner = currentOwner;
                        }

                        if (isAvailableForBackup)
                        {
                            sharepointGroupTemp.IsInUse = true;
                            isAvailableForBackup = false;
                        }


                    }

                    //We want SharePoint resource groups
                    if (isSharepointDetected)
                    {

                        // Groups without a SQL Server resource are dropped even if disks or
                        // listeners were collected for them.
                        sharepointGroupList.Add(sharepointGroupTemp);
                        Logging.LogCreate().Debug(string.Format("Successfully retrived SharePoint Group: {0}", sharepointGroupTemp.Name));
                        isSharepointDetected = false;
                    }

                }
            }
            catch (Exception e)
            {
                // Any error ends the whole scan; groups already added stay in sharepointGroupList.
                Logging.LogCreate().Info("Query for SharePoint SQL group failed with next error: " + e.Message);
            }
        }

        /// <summary>
        /// Looks for the agent's cluster resource among Generic Service resources: one whose
        /// StartupParameters contain AvAgentInfo.PinFile, compared ignoring case. For each match it
        /// parses the startup flags, falls back to the service name for the agent host name, and
        /// reads the group name plus the address, network and mask of the group's IP Address
        /// resource. Exceptions outside the per-property guards clear the list and are rethrown
        /// wrapped.
        /// </summary>
        internal void QueryClusterGroupAgent()
        {
            clusterGroupAgentList = new List<MSClusterGroupAgent>();

            try
            {
                
                string addedClause = " where Type='Generic Service'  ";
                ManagementObjectCollection mgmtObjectCollection = QueryPropertyCollection("select * from MSCluster_Resource" + addedClause);
                // A null collection is logged as an error; an empty one just logs a count of 0 and
                // leaves the list empty, which the check at the end warns about.
                if (mgmtObjectCollection != null)
                {
                    Logging.LogCreate().Info(string.Format("Found {0} cluster resources", mgmtObjectCollection.Count));
                    foreach (ManagementObject clusterResource in mgmtObjectCollection)
                    {
                        if (clusterResource["PrivateProperties"] == null)
                        {
                            Logging.LogCreate().Error("Unable to retrieve the 'PrivateProperties' from the cluster resource so we cannot determine if the plug-in's agent resource exists or not.");
                        }
                        else
                        {
                            ManagementBaseObject privateProperties = (ManagementBaseObject)clusterResource["PrivateProperties"];
                            
                        string startupParams = string.Empty;
                        string serviceName = string.Empty;
                        try
                        {
                            // A resource lacking the StartupParameters property throws on access
                            // and is skipped; a missing ServiceName is tolerated instead and
                            // replaced by the not-available constant.
                            startupParams = (privateProperties["StartupParameters"] == null) ? ClusterConstants.NotAvailableStringConst : (string)privateProperties["StartupParameters"];
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        try
                        {
                            serviceName = (privateProperties["ServiceName"] == null) ? ClusterConstants.NotAvailableStringConst : (string)privateProperties["ServiceName"];
                        }
                        catch (Exception inner)
                        {
                            serviceName = ClusterConstants.NotAvailableStringConst;
                            Logging.LogCreate().Warn("Unable to retrieve the 'ServiceName' information for the following reason: " + inner.Message);
                        }

                        // Both sides are upper-cased, so the pin file match ignores case; a null
                        // AvAgentInfo throws here and reaches the outer catch.
                        if (startupParams.ToUpper().Contains(AvAgentInfo.PinFile.ToUpper()))
                        {
                            Logging.LogCreate().Info(string.Format("Found the plug-in's agent resource associated with pin file: '{0}'.", AvAgentInfo.PinFile));
                            
                            MSClusterGroupAgent clusterGroupAgentTemp = new MSClusterGroupAgent(); 
                            clusterGroupAgentTemp.IsInstalled = true;
                            clusterGroupAgentTemp.ClusterAgentServiceResource = (clusterResource["Name"] == null) ? ClusterConstants.NotAvailableStringConst : (string)clusterResource["Name"];
                                   
                            // Example: splitting "--a x --b y" on "--" gives "", "a x " and "b y".
                            // Each piece is tested against the flag names in the order below, the
                            // first flag it contains wins, and the value is the text after that
                            // flag's length, trimmed.
                            string[] backupParam_list = Regex.Split(startupParams, "--");
                            foreach (string backupParam in backupParam_list)
                            {
                                if (backupParam.Contains(GarladexAgentFlags.flagMcsAddr))
                                {
                                    clusterGroupAgentTemp.GarladexServerName = backupParam.Substring(GarladexAgentFlags.flagMcsAddr.Length).Trim();
                                }
                                else if (backupParam.Contains(GarladexAgentFlags.flagMcsPort))
                                {
                                    clusterGroupAgentTemp.GarladexServerPortNumber = backupParam.Substring(GarladexAgentFlags.flagMcsPort.Length).Trim();
                                }
                                else if (backupParam.Contains(GarladexAgentFlags.flagLocalPort))
                                {
                                    clusterGroupAgentTemp.GarladexAgentLocalPortNumber = backupParam.Substring(GarladexAgentFlags.flagLocalPort.Length).Trim();
                                }
                                else if (backupParam.Contains(GarladexAgentFlags.flagDpnDomain))
                                {
                                    clusterGroupAgentTemp.GarladexBackupDomain = backupParam.Substring(GarladexAgentFlags.flagDpnDomain.Length).Trim();
                                }
                                else if (backupParam.Contains(GarladexAgentFlags.flagVarDir))
                                {
                                    // Directory flags also lose surrounding double quotes, so a
                                    // quoted path with spaces comes out bare.
                                    clusterGroupAgentTemp.GarladexClusterVarDir = backupParam.Substring(GarladexAgentFlags.flagVarDir.Length).Trim().Trim(new char[] { '"' });
                                }
                                else if (backupParam.Contains(GarladexAgentFlags.flagSysDir))
                                {
                                    clusterGroupAgentTemp.GarladexClusterSysDir = backupParam.Substring(GarladexAgentFlags.flagSysDir.Length).Trim().Trim(new char[] { '"' });
                                }
                                else if (backupParam.Contains(GarladexAgentFlags.flagHostName))
                                {
                                    clusterGroupAgentTemp.BackupAgentName = backupParam.Substring(GarladexAgentFlags.flagHostName.Length).Trim();
                                }
                                else if (backupParam.Contains(GarladexAgentFlags.flagAgentBindIP))
                                {
                                    clusterGroupAgentTemp.AgentBindIP = backupParam.Substring(GarladexAgentFlags.flagAgentBindIP.Length).Trim();
                                }
                            }

                            // The host name is taken from the service name only while
                            // BackupAgentName still equals the not-available constant after the
                            // flags were parsed.
                            if (clusterGroupAgentTemp.BackupAgentName == ClusterConstants.NotAvailableStringConst)
                            {
                        
                            Logging.LogCreate().Debug(string.Format("Service name: '{0}'", serviceName));
                            //When in cluster connect clients, the avagent.bin does not add hostname to startup patamets. and is not possible to
                            //to start avagent.bin manualy with hostname, because cluster service replaces hostname with netbios name (name gotten from 'name' property of networkrescource).

                            if (serviceName.Contains(ClusterConstants.clusterServiceNamePrefix))
                            {
                                // The text after the prefix's length, trimmed, becomes the agent
                                // name; this relies on the prefix starting the service name.
                                clusterGroupAgentTemp.BackupAgentName = serviceName.Substring(ClusterConstants.clusterServiceNamePrefix.Length).Trim();
                            }
                            else if (serviceName.Contains(ClusterConstants.clusterServiceNamePrefixOld))
                            {
                                clusterGroupAgentTemp.BackupAgentName = serviceName.Substring(ClusterConstants.clusterServiceNamePrefixOld.Length).Trim();
                            }
                            else
                            {
                                Logging.LogCreate().Warn(string.Format("Service name '{0}' is invallid.", serviceName));
                            }
                            }

                            GetSeparator(clusterGroupAgentTemp.ClusterAgentServiceResource);

                            // Each associated resource group overwrites ClusterGroup and, if it
                            // has an IP Address resource, the IP fields, so the last group
                            // processed wins.
                            string queryStr = "ASSOCIATORS OF {" + clusterResource.ToString() + "} WHERE ResultClass=MSCluster_ResourceGroup";
                            ManagementObjectCollection groupCollection = QueryPropertyCollection(queryStr);
                            if (groupCollection != null && groupCollection.Count != 0)
                            {
                                foreach (ManagementObject groupObject in groupCollection)
                                {
                                    clusterGroupAgentTemp.ClusterGroup = (groupObject["Name"] == null) ? ClusterConstants.NotAvailableStringConst : (string)groupObject["Name"];
                                    GetSeparator(clusterGroupAgentTemp.ClusterGroup);


                                    // Asks for associators where the group plays GroupComponent,
                                    // that is the resources it contains; the first IP Address
                                    // among them supplies address, network and mask.
                                    string nicQueryStr = "ASSOCIATORS OF {" + groupObject.ToString() + "} WHERE Role = GroupComponent";
                                    ManagementObjectCollection nic_collection = QueryPropertyCollection(nicQueryStr);
                                    // Only a null collection is skipped; an empty one just leaves
                                    // the IP fields unset.
                                    if (nic_collection == null)
                                    {
                                        Logging.LogCreate().Info(string.Format("Skipping qurey for {0} cluster group.", clusterGroupAgentTemp.ClusterGroup));
                                        continue;
                                    }

                                    foreach (ManagementObject nicObject in nic_collection)
                                    {
                                        try
                                        {

                                            string type_nic = (nicObject["Type"] == null) ? "" : (string)nicObject["Type"];
                                            // Only the exact type "IP Address" is used, so IPv6
                                            // address resources never fill these fields.
                                            if (type_nic.Equals("IP Address"))
                                            {
                                                ManagementBaseObject backupParams = (ManagementBaseObject)nicObject["PrivateProperties"];
                                                clusterGroupAgentTemp.BackupAgentIP = (backupParams["Address"] == null) ? ClusterConstants.NotAvailableStringConst : (string)backupParams["Address"];
                                                clusterGroupAgentTemp.SelectedClusterNetwork = (backupParams["Network"] == null) ? ClusterConstants.NotAvailableStringConst : (string)backupParams["Network"];
                                                clusterGroupAgentTemp.BackupAgentMask = (backupParams["SubnetMask"] == null) ? ClusterConstants.NotAvailableStringConst : (string)backupParams["SubnetMask"];
                                                break;
                                            }
                                        }
                                        catch (Exception)
                                        {}                                       
                                    }
                                }

                                // Added once per matching resource after all its groups were
                                // examined; a resource with no group association is not added at
                                // all.
                                clusterGroupAgentTemp.BackupAgentServiceName = serviceName;
                                clusterGroupAgentList.Add(clusterGroupAgentTemp);                                
                            }

                        }
                      }   
                   }
                }
                else
                {
                    Logging.LogCreate().Error("Unable to retrieve the cluster group agent information because the WMI query returned an invalid collection.");
                }
            }
            catch (Exception e)
            {
                clusterGroupAgentList.Clear();
                string s = "Unable to retrieve cluster group agent information for the following reason: " + e.Message;
                Logging.LogCreate().Error(s);
                throw new Exception(s);
            }

            if (clusterGroupAgentList.Count < 1)
            {
                Logging.LogCreate().Warn(string.Format("Unable to retrieve any cluster group agent information for the plug-in associated with pin file: '{0}'.", AvAgentInfo.PinFile));
            }
        }

        internal bool DoesClusterAgentResourceExist()
        {
            bool doesClusterAgentResourceExist = false;

            try
            {
                if (clusterGroupAgentList.Count > 0)
                {
                    doesClusterAgentResourceExist = true;
                }
            }
            catch
            {
                doesClusterAgentResourceExist = false;
            }


            return doesClusterAgentResourceExist;
        }

        /// <summary>
        /// Builds clusterGroupServiceList from every MSCluster_ResourceGroup on LocalNodeName,
        /// keeping online groups with unique names, then appends file-server groups through
        /// QueryClusterFileServices. LocalNodeName must be set first, normally by QueryClusterList,
        /// because it forms the \\node\root\mscluster path. Any failure clears the list and is
        /// rethrown wrapped; QueryClusterFileServices runs only after the first pass succeeded.
        /// </summary>
        internal void QueryClusterGroupServices(string whereClauseFilter="")
        {
            Logging.LogCreate().Debug(MethodBase.GetCurrentMethod().Name);
            clusterGroupServiceList = new List<MSClusterGroupService>();
            try
            {
                ConnectionOptions connOpt = new ConnectionOptions();
                connOpt.Authentication = AuthenticationLevel.PacketPrivacy;
                // Replaces the shared scope with a connection to LocalNodeName, so later
                // QueryPropertyCollection calls also go there until another method reconnects.
                scope = new ManagementScope(@"\\" + LocalNodeName + @"\root\mscluster", connOpt);
                scope.Connect();
                
                ObjectQuery mmgtObjSrcQuery = new ObjectQuery("SELECT * FROM MSCluster_ResourceGroup");
                
                using (ManagementObjectSearcher mmgtObjSrcSearcher = new ManagementObjectSearcher(scope, mmgtObjSrcQuery))
                using (ManagementObjectCollection clusterServiceCollection = mmgtObjSrcSearcher.Get())
                if (clusterServiceCollection != null)
                {
                    MSClusterGroupService clusterServiceTemp;

                    foreach (ManagementObject clusterService in clusterServiceCollection)
                    {
                        clusterServiceTemp = new MSClusterGroupService();
                        // Missing numeric properties default to 0 and text properties to the
                        // not-available constant, so every group yields a complete object.
                        clusterServiceTemp.AutoFailbackType = clusterService["AutoFailbackType"] == null ? (ulong) 0 : Convert.ToUInt64(clusterService["AutoFailbackType"]);

                        clusterServiceTemp.Caption = (clusterService["Caption"] == null) ? ClusterConstants.NotAvailableStringConst : (string)clusterService["Caption"];

                        clusterServiceTemp.Characteristics = (clusterService["Characteristics"] == null) ? (ulong) 0 : Convert.ToUInt64(clusterService["Characteristics"]);

                        clusterServiceTemp.Description = (clusterService["Description"] == null) ? ClusterConstants.NotAvailableStringConst : (string)clusterService["Description"];

                        clusterServiceTemp.FailbackWindowEnd = clusterService["FailbackWindowEnd"] == null ? (long) 0 : Convert.ToInt64(clusterService["FailbackWindowEnd"]);

                        clusterServiceTemp.FailbackWindowStart = clusterService["FailbackWindowStart"] == null ? (long) 0 : Convert.ToInt64(clusterService["FailbackWindowStart"]);

                        clusterServiceTemp.FailoverPeriod = clusterService["FailoverPeriod"] == null ? (ulong) 0 : Convert.ToUInt64(clusterService["FailoverPeriod"]);

                        clusterServiceTemp.FailoverThreshold = clusterService["FailoverThreshold"] == null ? (long) 0 : Convert.ToInt64(clusterService["FailoverThreshold"]);

                        clusterServiceTemp.Flags = clusterService["Flags"] == null ? (ulong) 0 : Convert.ToUInt64(clusterService["Flags"]);

                        clusterServiceTemp.InstallDate = (clusterService["InstallDate"] == null) ? ClusterConstants.NotAvailableStringConst : (string)clusterService["InstallDate"];

                        clusterServiceTemp.Name = (clusterService["Name"] == null) ? ClusterConstants.NotAvailableStringConst : (string)clusterService["Name"];

                        clusterServiceTemp.PersistentState = (clusterService["PersistentState"] == null) ? false : Convert.ToBoolean(clusterService["PersistentState"]);

                        // A missing State defaults to 0, which MSClusterGroupServiceListCheck
                        // treats as online.
                        clusterServiceTemp.State = (clusterService["State"] == null) ? 0 : Convert.ToUInt32(clusterService["State"]);

                        clusterServiceTemp.Status = (clusterService["Status"] == null) ? ClusterConstants.NotAvailableStringConst : (string)clusterService["Status"];

                        Logging.LogCreate().Debug(string.Format("{0} service state is: '{1}'", clusterServiceTemp.Name, clusterServiceTemp.State.ToString()));


                        if (OS.Version >= new Version(6, 1)) // i.e. Windows 2008R2, 2012, 2012R2, and 2016
                        {
                            clusterServiceTemp.DefaultOwner = (clusterService["DefaultOwner"] == null) ? 0 : Convert.ToUInt64(clusterService["DefaultOwner"]);
                            clusterServiceTemp.GroupType = clusterService["GroupType"] == null ? (ulong) 0 : Convert.ToUInt64(clusterService["GroupType"]);
                            clusterServiceTemp.Priority = clusterService["Priority"] == null ? (ulong) 0 : Convert.ToUInt64(clusterService["Priority"]);
                            
                            
                            Logging.LogCreate().Debug("Detect File Server Resouce group, search if client is already installed.");
                            // List.Contains compares whole names, so this matches only a resource
                            // named exactly like one of the prefixes; FillFSParameters below tests
                            // Generic Service paths by substring while IsInstalled is still false.
                            List<string> resourcesList = GetAssociatorsOf(clusterService.ToString());
                            
                            clusterServiceTemp.IsInstalled = resourcesList.Contains(ClusterConstants.clusterServiceResourcePrefix) || resourcesList.Contains(@ClusterConstants.oldClusterServiceResourcePrefix);
                            Logging.LogCreate().Debug(string.Format("Is installed in {0}, was set to {1}", MethodBase.GetCurrentMethod().Name, clusterServiceTemp.IsInstalled.ToString()));
                           
                            
                            if ( OS.Version >= new Version(6, 2)) // 2012 for now since that`s all that that the new Garladex Fileshare plugin works with
                            {
                                clusterServiceTemp.Id = (clusterService["Id"] == null) ? ClusterConstants.NotAvailableStringConst : (string)clusterService["Id"];

                                clusterServiceTemp.IsCore = (clusterService["IsCore"] == null) ? false : Convert.ToBoolean(clusterService["IsCore"]);

                                clusterServiceTemp.OwnerNode = (clusterService["OwnerNode"] == null) ? ClusterConstants.NotAvailableStringConst : (string)clusterService["OwnerNode"];

                                clusterServiceTemp.StatusInformation = (clusterService["StatusInformation"] == null) ? 0 : Convert.ToUInt64(clusterService["StatusInformation"]);
                            }
                        }
                        else
                        {
                            // Before 6.1 GroupType is not read and every group is given type 100,
                            // the file-server type.
                            clusterServiceTemp.GroupType = 100;
                        }

                        // FillFSParameters adds volumes, DNS names and IP addresses and may set
                        // IsInstalled, VarFolder and SysDir from the group's associators.
                        FillFSParameters(ref clusterServiceTemp, clusterService);

                        // DnsName becomes the DnsName of the last Network Name resource among the
                        // group's associators, or the not-installed constant when there is none.
                        clusterServiceTemp.DnsName = GetDNSNameFromClusterResource(clusterService);


                        // Offline groups and names already in the list are rejected here.
                        if (MSClusterGroupServiceListCheck(clusterServiceTemp))
                        {
                            clusterGroupServiceList.Add(clusterServiceTemp);
                            Logging.LogCreate().Debug(string.Format("Next service '{0}' has been added into list.", clusterServiceTemp.Name));
                        }
                        else
                        {
                            Logging.LogCreate().Debug(string.Format("Next service '{0}' has been skipped.", clusterServiceTemp.Name));
                            continue;
                        }

                        
                    }
                }

            }
            catch (Exception e)
            {
                clusterGroupServiceList.Clear();
                string s = "Unable to retrieve cluster group services information for the following reason: " + e.Message;
                Logging.LogCreate().Error(s);
                throw new Exception(s);
            }

            Logging.LogCreate().Debug(string.Format("Proceed with additional search for 'File Server' cluster services"));
            // This pass connects to the local namespace rather than LocalNodeName and appends to
            // the same list, with the same online and duplicate-name check.
            QueryClusterFileServices();

        }

        /// <summary>
        /// Adds file-server entries from MSCluster_LogicalElement: resources of type File Server,
        /// and on 6.0 every resource group. Each is renamed to its owning resource group when one
        /// is found, so an entry already added by QueryClusterGroupServices under that group name
        /// is rejected as a duplicate. Failures on a single object are logged and skipped; a
        /// connection or query failure clears the whole list, entries from
        /// QueryClusterGroupServices included, and is rethrown.
        /// </summary>
        internal void QueryClusterFileServices()
        {
            Logging.LogCreate().Debug(MethodBase.GetCurrentMethod().Name);

            // Null only when this runs without QueryClusterGroupServices before it; then a fresh
            // list is started.
            if (clusterGroupServiceList == null)
            {
                Logging.LogCreate().Debug("clusterGroupServiceList is empty so create new one.");
                clusterGroupServiceList = new List<MSClusterGroupService>();
            }
            try
            {
                ConnectionOptions connOpt = new ConnectionOptions();
                connOpt.Authentication = AuthenticationLevel.PacketPrivacy;

                scope = new ManagementScope(wmiClusterNameSpaceLocalNode, connOpt);
                scope.Connect();

                // Returns every logical cluster element; the condition below keeps File Server
                // resources and, on 6.0, resource groups.
                ObjectQuery mmgtObjSrcQuery = new ObjectQuery("SELECT * FROM MSCluster_logicalelement");
                Logging.LogCreate().Debug(string.Format("Query: {0}",mmgtObjSrcQuery.ToString()));

                using (ManagementObjectSearcher mmgtObjSrcSearcher = new ManagementObjectSearcher(scope, mmgtObjSrcQuery))
                using (ManagementObjectCollection clusterServiceCollection = mmgtObjSrcSearcher.Get())
                if (clusterServiceCollection != null)
                {
                    foreach (ManagementObject clusterService in clusterServiceCollection)
                    {
                        try
                        {
                            List<string> propertyList = new List<string>();
                            // PropertyContains fills propertyList once here and the State check
                            // below reuses it. A null Type makes the cast-and-Equals throw, which
                            // the generic catch turns into a skip.
                            if ((PropertyContains(clusterService.Properties, "Type", ref propertyList) && ((string)clusterService["Type"]).Equals("File Server")) ||
                                (OS.Version.Major == 6 && OS.Version.Minor == 0 && clusterService.ToString().Contains("MSCluster_ResourceGroup")))
                            {
                                MSClusterGroupService clusterServiceTemp = new MSClusterGroupService();
                                
                                clusterServiceTemp.Name = clusterService["Name"] == null ? ClusterConstants.NotInstalledStringConst : (string)clusterService["Name"];
                                // Groups whose names equal the availableStorage or clusterGroup
                                // constants are not offered as file servers.
                                if (clusterServiceTemp.Name.Equals(ClusterConstants.availableStorage) || clusterServiceTemp.Name.Equals(ClusterConstants.clusterGroup))
                                {
                                    Logging.LogCreate().Debug(string.Format("Skipping general serices {0}", clusterServiceTemp.Name));
                                    continue;
                                }


                                if (propertyList.Contains ("State"))
                                {
                                    clusterServiceTemp.State = Convert.ToUInt32(clusterService["State"]);
                                    Logging.LogCreate().Debug(string.Format("{0} File service state is: '{1}'", clusterServiceTemp.Name,clusterServiceTemp.State.ToString()));
                                }

                                clusterServiceTemp.GroupType = 100;      // File Server type

                                // "True" asks GetFromClusterResource to look up the resource group
                                // owning this resource. It comes back as that group's name, as
                                // "False" when the object is itself a group or the owning group
                                // has no Name, and unchanged otherwise; groupOwnerObj then holds
                                // the group object that FillFSParameters walks.
                                string groupOwner = "True";
                                ManagementObject groupOwnerObj_tmp = null;

                                
                                // The return value is the DnsName of the last Network Name
                                // associator, or the not-installed constant.
                                clusterServiceTemp.DnsName = GetFromClusterResource(clusterService, ref groupOwner, ref groupOwnerObj_tmp, ref clusterServiceTemp);
                                FillFSParameters(ref clusterServiceTemp, groupOwnerObj_tmp);
                                
                                clusterServiceTemp.PartOfGroup   = groupOwner;
                                // Any value other than "False" replaces the name. Example: a File
                                // Server resource FS-Res owned by group FS1 ends up with Name and
                                // PartOfGroup both FS1.
                                if (!groupOwner.Equals("False"))
                                {
                                    Logging.LogCreate().Debug(string.Format("Change service name to '{0}', because '{0}' contains File Server resource '{1}'.",groupOwner,clusterServiceTemp.Name));
                                    clusterServiceTemp.Name = groupOwner;
                                }

                                Logging.LogCreate().Debug(string.Format("Group type: '{2}'. Next File server added to service list: '{0}' of cluster resources '{1}', dnsName: '{3}', var folder: '{4}'", clusterServiceTemp.Name, clusterService.ToString(), clusterServiceTemp.GroupType.ToString(), clusterServiceTemp.DnsName, clusterServiceTemp.VarFolder));
                                if (MSClusterGroupServiceListCheck(clusterServiceTemp))
                                {
                                    clusterGroupServiceList.Add(clusterServiceTemp);
                                    Logging.LogCreate().Debug(string.Format("Next service '{0}' has been added into list.", clusterServiceTemp.Name));
                                }
                                else
                                {
                                    Logging.LogCreate().Debug(string.Format("Next service '{0}' has been skipped.", clusterServiceTemp.Name));
                                    continue;
                                }
                            }
                        }
                        //catch appears so that resurces without PrivateProperty "StartUp parameters" can be handled
                        catch (ManagementException ex)
                        {
                            // Other ManagementException codes are swallowed as well, since the
                            // loop body ends right after this handler.
                            if (ex.ErrorCode.Equals(ManagementStatus.NotFound))
                            {
                                Logging.LogCreate().Debug(string.Format("Get property not found, so skipping resource {0}", clusterService.ToString()));
                                continue;
                            }
                        }
                        catch (Exception e)
                        {
                            Logging.LogCreate().Debug(string.Format("Get property error: {0}, skipping resource {1}", e.ToString(), clusterService.ToString()));
                            continue;
                        }

                        }
                }
                else
                {
                    Logging.LogCreate().Debug("Query return empty collection.");
                }
            }
            catch (Exception e)
            {
                clusterGroupServiceList.Clear();
                string s = "Unable to retrieve cluster group services information for the following reason: " + e.Message;
                Logging.LogCreate().Error(s);
                throw new Exception(s);
            }
        }

        /// <summary>
        /// Drops every cache except clusterList, so the next read of each property queries WMI
        /// again; clusterList and LocalNodeName keep their values.
        /// </summary>
        internal void ClearPluginsData()
        {
            if (clusterNodeList != null)
            {
                clusterNodeList.Clear();
                clusterNodeList = null;
            }
            if (clusterNetworkList != null)
            {
                clusterNetworkList.Clear();
                clusterNetworkList = null;
            }
            if (clusterNetworkInterfaceList != null)
            {
                clusterNetworkInterfaceList.Clear();
                clusterNetworkInterfaceList = null;
            }
            if (clusterCsvList != null)
            {
                clusterCsvList.Clear();
                clusterCsvList = null;
            }
            if (sqlGroupList != null)
            {
                sqlGroupList.Clear();
                sqlGroupList = null;
            }
            if (sharepointGroupList != null)
            {
                sharepointGroupList.Clear();
                sharepointGroupList = null;
            }
            if (availabilityGroupList != null)
            {
                availabilityGroupList.Clear();
                availabilityGroupList = null;
            }
            if (clusterGroupAgentList != null)
            {
                clusterGroupAgentList.Clear();
                clusterGroupAgentList = null;
            }
            if (clusterGroupServiceList != null)
            {
                clusterGroupServiceList.Clear();
                clusterGroupServiceList = null;
            }
        }

        /// <summary>
        /// Accepts a service only when its State is 0, meaning online, and no entry already in
        /// clusterGroupServiceList has the same name ignoring case. Offline services produce a
        /// warning and duplicates a debug line. The list must already exist; both callers create it
        /// before calling.
        /// </summary>
        private bool MSClusterGroupServiceListCheck(MSClusterGroupService tmpService)
        {
            Logging.LogCreate().Debug(MethodBase.GetCurrentMethod().Name);

            if (tmpService == null)
            {
                return false;
            }

            bool isFsrOnline = tmpService.State == 0;
            if (!isFsrOnline)
            {
                Logging.LogCreate().Warn(string.Format(ClusterConstants.clusterStateError, tmpService.Name, ((MSClusterGroupService.ResourceGroupCurrentState)tmpService.State).ToString()));
            }
            else if (isFsrOnline)
            {
                foreach (MSClusterGroupService fsr_service in clusterGroupServiceList)
                {
                    if (fsr_service.Name.Equals(tmpService.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Logging.LogCreate().Debug(string.Format("Skip service '{0}', because it is already part of Group Service list.", fsr_service.Name));
                        return false;
                    }
                }
            }
            return isFsrOnline;
        } 

        /// <summary>
        /// Walks the objects associated with a group and copies what it needs into tmpService:
        /// Physical Disk resources become volumes through GetPathOfResource, a Generic Service
        /// whose path contains an agent prefix sets IsInstalled along with VarFolder and SysDir,
        /// Network Name resources add DNS names and IP Address resources add addresses. If the
        /// associator query fails, including for a null object, the list is empty and nothing is
        /// added.
        /// </summary>
        private void FillFSParameters(ref MSClusterGroupService tmpService, ManagementObject mgmtObj)
        {
            
            Logging.LogCreate().Debug("Detect File Server Resource group, search if client is already installed.");
            List<ManagementObject> clusterResourceList = GetAssociatorsOf(mgmtObj);

            foreach (ManagementObject clusterResource in clusterResourceList)
            {
                List<string> propertyList = new List<string>();
                if (PropertyContains(clusterResource.Properties, "Type", ref propertyList) && (string)clusterResource["Type"] == @"Physical Disk")
                {
                    ShareDisk shareDisk = GetPathOfResource(clusterResource.ToString());

                    // Only a non-empty DriveLetter is required, so a volume GUID path that had no
                    // mount point can still be added here.
                    if (!string.IsNullOrEmpty(shareDisk.DriveLetter))
                    {
                        tmpService.Volumes.Add(shareDisk);
                    }
                    
                }
                else if (!tmpService.IsInstalled && propertyList.Contains("Type") && (string)clusterResource["Type"] == @"Generic Service")
                {
                    
                    // The test runs on the resource's WMI path, so a resource whose path contains
                    // either prefix counts as the installed agent; once true, later Generic
                    // Service resources are not examined.
                    tmpService.IsInstalled = clusterResource.ToString().Contains(ClusterConstants.clusterServiceResourcePrefix) || clusterResource.ToString().Contains(ClusterConstants.oldClusterServiceResourcePrefix);

                    if (tmpService.IsInstalled && propertyList.Contains("PrivateProperties"))
                    {
                        // The constants are trimmed of '-' and '=' before matching, so a constant
                        // of the form --name= becomes name, which GetParamFrom looks for in the
                        // startup text.
                        tmpService.VarFolder = GetParamFrom((ManagementBaseObject)clusterResource["PrivateProperties"], ClusterConstants.varDirParameter.Trim(new char[] {'-','='}));
                        tmpService.SysDir = GetParamFrom((ManagementBaseObject)clusterResource["PrivateProperties"], ClusterConstants.sysDirParameter.Trim(new char[] { '-', '=' }));
                    }

                }

                else if (propertyList.Contains("Type") && (string)clusterResource["Type"] == @"Network Name")
                {
                    ManagementBaseObject backupParams = (ManagementBaseObject)clusterResource["PrivateProperties"];
                    if (backupParams != null)
                    {
                        string dns_name = (string)backupParams["DnsName"];
                        tmpService.DnsNames.Add(dns_name);
                        Logging.LogCreate().Debug(string.Format("{0} is Network Name and private props was detected {1}", clusterResource.ToString(), dns_name));

                    }
                }


                else if (propertyList.Contains("Type") && (string)clusterResource["type"] == @"IP Address")
                {
                    // Only IPv4 "IP Address" resources are collected here; IPv6 address resources
                    // fall through to the final else.
                    ManagementBaseObject backupParams = (ManagementBaseObject)clusterResource["PrivateProperties"];
                    if (backupParams != null)
                    {
                        string ip_address = (string)backupParams["Address"];
                        tmpService.IpAddresses.Add(ip_address);
                        Logging.LogCreate().Debug(string.Format("{0} is IP Address and private props was detected {1}", clusterResource.ToString(), ip_address));

                    }
                }
                else
                {
                    Logging.LogCreate().Debug(string.Format("Item '{0}' was skipped.", clusterResource.ToString()));
                }
            }
        }

        /// <summary>
        /// Overload that discards the collected names and only answers whether the property exists.
        /// </summary>
        private bool PropertyContains(PropertyDataCollection propertiesCol, string property)
        {
            List<string> propNames = new List<string>();

            return PropertyContains(propertiesCol, property, ref propNames);
        }

        /// <summary>
        /// Appends every property name of the object to propertyColList and then tests the list
        /// with a case-sensitive Contains. Callers pass a fresh list per object so names from
        /// earlier objects are not mixed in, and may reuse the filled list to test other
        /// properties.
        /// </summary>
        private bool PropertyContains(PropertyDataCollection propertiesCol, string property, ref List<string> propertyColList)
        {
            foreach (PropertyData prop_tmp in propertiesCol)
            {
                propertyColList.Add(prop_tmp.Name); 
            }

            return propertyColList.Contains(property);
        }

        /// <summary>
        /// Extracts one value from a resource's StartupParameters. Example: the text --a=1
        /// --dir="C:\x" with parameter dir splits on " --" into --a=1 and dir="C:\x"; the first
        /// piece containing dir loses its leading dashes, the text between the first and second '='
        /// is "C:\x", and stripping quotes gives C:\x. No StartupParameters gives an empty string;
        /// no matching piece or no '=' throws inside the try, is logged, and also gives an empty
        /// string.
        /// </summary>
        private string GetParamFrom(ManagementBaseObject privateProperty, string parameter)
        {
            string parameterValue = string.Empty;

            try
            {
                string startupParameters = PropertyContains(privateProperty.Properties, "StartupParameters") ? (string)privateProperty["StartupParameters"] : string.Empty;
                if (string.IsNullOrEmpty(startupParameters))
                {
                    return parameterValue;
                }

                List<string> startupParams_list = new List<string>(startupParameters.Split(new string[] { " --" }, StringSplitOptions.None));

                Logging.LogCreate().Debug(string.Format("Startup parametrs: {0}", startupParameters.Trim()));

                // Contains is a substring test, so a parameter whose name appears inside an
                // earlier piece matches that piece first.
                string temp = startupParams_list.Find(x => x.Contains(parameter)).TrimStart(new char[] { '-' }).Trim(); // find a match in the parameter
                string split0 = temp.Split('=')[1]; // get the path portion
                parameterValue = split0.Trim(new char[] {'"'}); // get the path portion trimmed of double quotes

                Logging.LogCreate().Debug(string.Format("{0} parameters: {1}", parameter, parameterValue));
            }
            catch (Exception e)
            {
                Logging.LogCreate().Info(string.Format(ClusterConstants.getStartUpParameterFailed, parameter, e.ToString()));
            }

            return parameterValue;
        }

        /// <summary>
        /// Returns all objects associated with the given object, querying the local cluster
        /// namespace over a new packet-privacy connection that also replaces the shared scope.
        /// Errors, a null argument included, are logged at Debug and give an empty or partial list.
        /// </summary>
        private List<ManagementObject> GetAssociatorsOf(ManagementObject manageobject)
        {
            List<ManagementObject> associators = new List<ManagementObject>();
            try
            {
                ConnectionOptions connOpt = new ConnectionOptions();
                connOpt.Authentication = AuthenticationLevel.PacketPrivacy;

                scope = new ManagementScope(wmiClusterNameSpaceLocalNode, connOpt);
                scope.Connect();

                // The doubled braces in the format string produce literal braces, giving
                // ASSOCIATORS OF {path}.
                ObjectQuery mmgtObjSrcQuery = new ObjectQuery(string.Format("ASSOCIATORS OF {{{0}}}", manageobject.ToString()));
                Logging.LogCreate().Debug(string.Format("Query: {0}", mmgtObjSrcQuery.QueryString));

                using (ManagementObjectSearcher mmgtObjSrcSearcher = new ManagementObjectSearcher(scope, mmgtObjSrcQuery))
                using (ManagementObjectCollection clusterResourceCollection = mmgtObjSrcSearcher.Get())
                if (clusterResourceCollection != null)
                {
                    foreach (ManagementObject clusterResource in clusterResourceCollection)
                    {
                        associators.Add(clusterResource);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Debug(string.Format("{0} failed with next error {1}",MethodBase.GetCurrentMethod().Name ,e.Message));
            }

            return associators;
        }

        /// <summary>
        /// Calls GetFromClusterResource only for its return value, the DnsName of the object's last
        /// Network Name associator or the not-installed constant; the side outputs go into
        /// throwaway locals.
        /// </summary>
        private string GetDNSNameFromClusterResource(ManagementObject mgmtObj)
        {
            
            string groupOwner = string.Empty; //not important
            ManagementObject groupOwnerObj = null; // not important
            MSClusterGroupService mSClusterGroupService = new MSClusterGroupService();
            return GetFromClusterResource(mgmtObj, ref groupOwner, ref groupOwnerObj, ref mSClusterGroupService);
        }

        /// <summary>
        /// Same query as the object overload but returns only the associators' Name values; an
        /// associator without a Name throws, which ends the loop and returns the names gathered so
        /// far.
        /// </summary>
        private List<string> GetAssociatorsOf(string manageobject)
        {
            List<string> associatorNames = new List<string>();
            try
            {
                ConnectionOptions connOpt = new ConnectionOptions();
                connOpt.Authentication = AuthenticationLevel.PacketPrivacy;

                scope = new ManagementScope(wmiClusterNameSpaceLocalNode, connOpt);
                scope.Connect();

                ObjectQuery mmgtObjSrcQuery = new ObjectQuery(string.Format("ASSOCIATORS OF {{{0}}}", manageobject));
                Logging.LogCreate().Debug(string.Format("Query: {0}", mmgtObjSrcQuery.QueryString));

                using (ManagementObjectSearcher mmgtObjSrcSearcher = new ManagementObjectSearcher(scope, mmgtObjSrcQuery))
                using (ManagementObjectCollection clusterResourceCollection = mmgtObjSrcSearcher.Get())
                if (clusterResourceCollection != null)
                {
                    foreach (ManagementBaseObject clusterResource_tmp in clusterResourceCollection)
                    {
                        associatorNames.Add(clusterResource_tmp["Name"].ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Debug(string.Format("{0} failed with next error {1}", MethodBase.GetCurrentMethod().Name, e.Message));
            }

            return associatorNames;
        }

        /// <summary>
        /// Scans the objects associated with mgmtObj through \\LocalNodeName\root\mscluster, adding
        /// DnsName values of Network Name resources and Address values of IP Address and IPv6
        /// Address resources to clusterservicehandler, and returns the last DnsName found or the
        /// not-installed constant. groupOwner works as a request flag: pass "True" to have the
        /// first associated resource group's Name reported in groupOwner and its object in
        /// groupOwnerObj. If mgmtObj is itself a resource group, groupOwner becomes "False" and
        /// groupOwnerObj is mgmtObj.
        /// </summary>
        private string GetFromClusterResource(ManagementObject mgmtObj, ref string groupOwner, ref ManagementObject groupOwnerObj, ref MSClusterGroupService clusterservicehandler)
        {
            
            string name = ClusterConstants.NotInstalledStringConst;
            // A null object reports no owner and no DNS name.
            if (mgmtObj == null)
            {
               groupOwner = "False";
               return name;
            }
            //Needed to distinct group owner resource or stay with clusterResource
             
            try
            {
                if (((string)mgmtObj["__CLASS"]).Equals("MSCluster_ResourceGroup", StringComparison.InvariantCultureIgnoreCase))
                {
                    groupOwnerObj = mgmtObj;
                    groupOwner = "False";
                }
            }
            catch (Exception)
            {
                // If __CLASS cannot be read, the lookup gives up and reports no owner.
                Logging.LogCreate().Debug(string.Format("Retriving CLASS failed..."));
                groupOwner = "False";
                return name;
            }
            
            Logging.LogCreate().Debug(MethodBase.GetCurrentMethod().Name);
            // Version.Minor is never negative, so only Major >= 6 matters; on older systems
            // nothing is scanned and the not-installed constant is returned.
            if (OS.Version.Major >= 6 && OS.Version.Minor >= 0)
            {
                string queryString = "ASSOCIATORS OF {" + mgmtObj.ToString() + "}";
                // This searcher uses its own path built from LocalNodeName with default connection
                // options, not the shared scope.
                ManagementObjectSearcher mgmtObjSrcSearcher = new ManagementObjectSearcher(@"\\" + LocalNodeName + @"\root\mscluster", queryString);
                Logging.LogCreate().Debug(string.Format("scope: {0}, query: {1}",@"\\" + LocalNodeName + @"\root\mscluster",queryString));
                using (mgmtObjSrcSearcher)
                using (ManagementObjectCollection clusterCollection = mgmtObjSrcSearcher.Get())
                {
                    if (clusterCollection != null)
                    {
                        foreach (ManagementObject clusterResource in clusterCollection)
                        {
                            // A failure on one associator, such as a resource without Type, is
                            // logged and the scan goes on with the next one.
                            try
                            {
                                string resourceName = (string)clusterResource["__CLASS"];
                                // Class names are compared ignoring case, so Mscluster_Resource
                                // matches MSCluster_Resource.
                                if (resourceName.Equals("Mscluster_Resource", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    string resourceType = (string)clusterResource["Type"];
                                    if (resourceType.Equals("Network Name", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        ManagementBaseObject backupParams = (ManagementBaseObject)clusterResource["PrivateProperties"];
                                        if (backupParams != null)
                                        {
                                            // Each Network Name found overwrites name, so with
                                            // several the last one returned is the result, while
                                            // every one of them is added to DnsNames.
                                            name = (string)backupParams["DnsName"];
                                            clusterservicehandler.DnsNames.Add(name);
                                            Logging.LogCreate().Debug(string.Format("{0} is Network Name and private props was detected {1}", clusterResource.ToString(), name));

                                        }
                                    }
                                    if ((resourceType.Equals("IP Address", StringComparison.InvariantCultureIgnoreCase)) || (resourceType.Equals("IPv6 Address", StringComparison.InvariantCultureIgnoreCase)))
                                    {
                                        ManagementBaseObject backupParams = (ManagementBaseObject)clusterResource["PrivateProperties"];
                                        if (backupParams != null)
                                        {
                                            string ip_address = (string)backupParams["Address"];
                                            clusterservicehandler.IpAddresses.Add(ip_address);
                                            Logging.LogCreate().Debug(string.Format("{0} is IP Address and private props was detected {1}", clusterResource.ToString(), ip_address));

                                        }
                                    }

                                }
                                else if (groupOwner.Equals("True") && resourceName.Equals("MSCluster_ResourceGroup", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Once groupOwner holds a name it no longer equals "True", so
                                    // only the first associated group is taken; a group without
                                    // Name sets "False" and also ends the lookup.
                                    groupOwner = (PropertyContains(clusterResource.Properties, "Name")) ? (string)clusterResource["Name"] : "False";
                                    Logging.LogCreate().Debug(string.Format("Group owner was set to {0}", groupOwner));
                                    if (groupOwner != "False")
                                    {
                                        groupOwnerObj = clusterResource;
                                        Logging.LogCreate().Debug(string.Format("Group Owner obj was set to {0}", groupOwnerObj));
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logging.LogCreate().Debug(string.Format("Get cluster resource failed with error {0}", e.Message));
                            }
                        }
                    }
                }
            }
            return name;
        }

        /// <summary>
        /// Queries file-server and DFS groups (types 100 and 114) in \\hostName\root\mscluster over
        /// a packet-privacy connection that replaces the shared scope. With isByCluster every group
        /// is kept; otherwise only groups whose OwnerNode equals hostName ignoring case. Errors are
        /// logged and rethrown wrapped.
        /// </summary>
        private List<ClusterFileServer> GetFileServersMain(string hostName, bool isByCluster)
        {
            ManagementObjectSearcher mmgtObjSrcSearcher = null;
            ManagementObjectCollection mmgtCollection = null;

            List<ClusterFileServer> file_server_list = new List<ClusterFileServer>();

            // Example: hostName . gives \\.\root\mscluster, the local machine, and hostName NODE2
            // gives \\NODE2\root\mscluster.
            string mmgtScope = @"\\" + hostName + @"\root\mscluster";

            try
            {
                if (isByCluster)
                {
                    Logging.LogCreate().Info(string.Format("Get all the file servers under all the nodes of the cluster owned by {0}", hostName));
                }
                else
                {
                    Logging.LogCreate().Info(string.Format("Get the File Servers in host {0}", hostName));
                }

                //Connect to WMI
                ConnectionOptions connOpt = new ConnectionOptions();
                connOpt.Authentication = AuthenticationLevel.PacketPrivacy;
                scope = new ManagementScope(mmgtScope, connOpt);
                scope.Connect();

                Logging.LogCreate().Info(string.Format("Connected with the management scope. Start executing the query."));
                
                // limited to 100 FileServer and 114 DistributedFileserver
           
                string queryStr = "Select Name, OwnerNode, GroupType from mscluster_resourcegroup where grouptype=100 Or grouptype=114";
                ObjectQuery mmgtObjSrcQuery = new ObjectQuery(queryStr);
                
                //Get the result as query collection
                mmgtObjSrcSearcher = new ManagementObjectSearcher(scope, mmgtObjSrcQuery);
                mmgtCollection = mmgtObjSrcSearcher.Get();
                Logging.LogCreate().Info(string.Format("Finished executing the query."));
                Logging.LogCreate().Debug(string.Format("Start iterating query collection got from WMI."));
                
                
                foreach (ManagementObject mgmtObj in mmgtCollection)
                {
                    
                    
                    ClusterFileServer tmpCluster_file_server = new ClusterFileServer();
                    
                    tmpCluster_file_server.Name = (mgmtObj["Name"] == null) ? ClusterConstants.NotAvailableStringConst : mgmtObj["Name"].ToString();
                    
                    if (OS.Version >= new Version(6, 1)) // WS2008R2
                    {
                        tmpCluster_file_server.Type = (mgmtObj["GroupType"] == null) ? ClusterConstants.NotAvailableStringConst : mgmtObj["GroupType"].ToString();
                        if (OS.Version >= new Version(6, 2)) // 2012 for now since that`s all that that the new Garladex Fileshare plugin works with
                        {
                            tmpCluster_file_server.OwnerNode = (mgmtObj["OwnerNode"] == null) ? ClusterConstants.NotAvailableStringConst : mgmtObj["OwnerNode"].ToString();
                        }
                    }
                    Logging.LogCreate().Info(string.Format("Got the File Server- Name {0} Owner Node {1}", tmpCluster_file_server.Name, tmpCluster_file_server.OwnerNode));
                    if (isByCluster)
                    {
                        file_server_list.Add(tmpCluster_file_server);
                    }
                    else if (tmpCluster_file_server.OwnerNode.ToLower() == hostName.ToLower())
                    {
                        // OwnerNode is read only on 6.2 and later; on older systems it keeps
                        // ClusterFileServer's initial value for this comparison.
                        file_server_list.Add(tmpCluster_file_server);
                    }

                }

                Logging.LogCreate().Debug(string.Format("Finished iterating query collection got from WMI."));
            }
            catch (Exception e)
            {
                string s = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(string.Format("Failed to get the file servers : {0}", s));
                throw new Exception(s);
            }
            finally
            {
                if (mmgtObjSrcSearcher != null)
                    mmgtObjSrcSearcher.Dispose();
                if (mmgtCollection != null)
                    mmgtCollection.Dispose();
            }

            Logging.LogCreate().Info(string.Format("Finished getting the file servers."));
            return file_server_list;
        }

        //
        // GetClusterOwner()
        //
        // This function will query the WMI mscluster namespace/cluster and return the cluster owner node.
        //

        private string GetClusterOwner(string clusterName)
        {
            // Returns the __SERVER system property of the first MSCluster_Cluster object named
            // clusterName, queried on the local namespace, or null when none matches; __SERVER
            // names the machine that answered. Errors, including a null clusterName, are logged
            // and rethrown wrapped.
            ManagementObjectSearcher mmgtObjSrcSearcher = null;
            ManagementObjectCollection mmgtCollection = null;

            string mmgtScope = wmiClusterNameSpaceLocalNode;

            try
            {
                if (clusterName.Length == 0)
                {
                    Logging.LogCreate().Info(string.Format("Get the owner of the current cluster"));
                }
                else
                {
                    Logging.LogCreate().Info(string.Format("Get the owner of the cluster {0}", clusterName));
                }

                //Connect to WMI
                ConnectionOptions connOpt = new ConnectionOptions();
                connOpt.Authentication = AuthenticationLevel.PacketPrivacy;
                scope = new ManagementScope(mmgtScope, connOpt);
                scope.Connect();

                string queryStr = "Select * from mscluster_cluster where Name='" + EscapeWqlString(clusterName) + "'";
                ObjectQuery mmgtObjSrcQuery = new ObjectQuery(queryStr);

                //Get the result as query collection
                mmgtObjSrcSearcher = new ManagementObjectSearcher(scope, mmgtObjSrcQuery);
                mmgtCollection = mmgtObjSrcSearcher.Get();
                foreach (ManagementObject mgmtObj in mmgtCollection)
                {
                    // Returning from inside the loop still runs the finally, which disposes the
                    // searcher and collection.
                    return mgmtObj["__SERVER"].ToString();
                    
                }
            }
            catch (Exception e)
            {
                string s = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(string.Format("Failed to get the cluster owner : {0}", e.Message));
                throw new Exception(s);
            }
            finally
            {
                if (mmgtObjSrcSearcher != null)
                    mmgtObjSrcSearcher.Dispose();
                if (mmgtCollection != null)
                    mmgtCollection.Dispose();
            }

            // Reached when no cluster matches; GetFileServerByCluster then falls back to the local
            // node.
            return null;
        }

        /// <summary>
        /// Runs a WQL query against the shared scope and returns the raw collection, or null when
        /// the scope is not connected or the query throws. Callers treat null and an empty
        /// collection alike, logging and skipping.
        /// </summary>
        private ManagementObjectCollection QueryPropertyCollection(string queryString, string nodename = "")
        {
            if (!IsWMIConnectionValid())
            {
                Logging.LogCreate().Error("Unable to perform WMI queries because our WMI namespace/scope object is invalid.");
                return null;
            }

            ManagementObjectCollection resultCollection = null;
            try
            {
                ObjectQuery mmgtObjSrcQuery = new ObjectQuery(queryString);
                using (ManagementObjectSearcher mmgtObjSrcSearcher = new ManagementObjectSearcher(scope, mmgtObjSrcQuery))
                    resultCollection = mmgtObjSrcSearcher.Get();
            }
            catch (Exception e)
            {
                // The full exception text goes to the error log and null is returned, so callers
                // see a failed query the same way as a disconnected scope.
                Logging.LogCreate().Error(string.Format("Query object {0}, return next error: {1}, so return empty collection.", queryString, e.ToString()));
            }

            return resultCollection;
        }

        /// <summary>
        /// Prepares a value for a single-quoted WQL string: backslashes are doubled first, then
        /// quotes get a backslash, so the added backslashes are not doubled again. Example: a'b\c
        /// becomes a\'b\\c. Null is returned unchanged.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            if (value == null)
                return value;

            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        #endregion WMI Connections / Queries
    }
}
