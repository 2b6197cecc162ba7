using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.HypervProxy.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;

namespace RENRILIO.FENDABEX.WMI.Virtualization
{
    /// <summary>
    /// The GetWmiConnection and GetManagementObject calls used throughout are not declared in this
    /// class body, so they are inherited through WmiBase.
    /// </summary>
    public class HypervDataProvider : WmiBase
    {
        /// <summary>
        /// One WMI connection shared by every method of the instance. Helpers that test it for null
        /// keep whatever namespace an earlier call connected to, while GetDataStores, GetVMVersion,
        /// QueryVmsBasic, SetIncrementalFlag, GetConfigFileInfo, GetIncrementalFlag and
        /// QueryVmsBasicPathOnly replace it each time. GetRCTExtentsforVm and
        /// validateTargetMergeStatus use it with no null check, so a connection must already exist
        /// before they run.
        /// </summary>
        public  ManagementScope scope;
        /// <summary>
        /// Selects which guest KVP item GetKvpPropertyValue looks for; Unknown, or any other value,
        /// makes it search for an item literally named "Unknown".
        /// </summary>
        private enum KvpProperties
        {
            Unknown = -1,
            FullyQualifiedDomainName = 1,
            OsName
        }

        /// <summary>
        /// Leaves scope null, so the first helper that tests scope for null opens the connection.
        /// </summary>
        public HypervDataProvider()
        {

        }

        /// <summary>
        /// Reads ConfigurationDataRoot and SnapshotDataRoot from the VM's
        /// Msvm_VirtualSystemSettingData and classifies where the VM is stored as "CSV", "SMB" or
        /// "Local". Called by QueryVmsFull before GetVMVersion. Any failure is logged, and the VM
        /// keeps whatever values it already had.
        /// </summary>
        private void GetDataStores(HypervVm targetVm, 
            string nsName)
        {
            try
            {
                Logging.LogCreate().Info(String.Format("Get the data roots for the VM {0}",
                    targetVm.VmName));

                // Always opens a fresh connection to nsName and stores it in the shared scope, so
                // helpers that QueryVmsFull calls afterwards reuse this node's connection.
                scope = GetWmiConnection(nsName);

                String verString = "Select * From Msvm_VirtualSystemSettingData where ConfigurationID='" +
                    targetVm.VmGuidName + "'";

                ObjectQuery q = new ObjectQuery(verString);
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, q))
                using (ManagementObjectCollection imageRecords = s.Get())
                {
                    // Every branch below ends in break, so only the first returned setting-data
                    // record is classified, even if the query matches more than one.
                    foreach (ManagementObject image in imageRecords)
                    {
                        targetVm.ExternalDataRoot = image["ConfigurationDataRoot"].ToString();

                        targetVm.SnapshotDataRoot = image["SnapshotDataRoot"].ToString();

                        // The lowercase copy is used only for the tests, so
                        // ClusterConstants.ClusterStorage has to be lowercase itself to ever
                        // match; the stored roots keep their original case.
                        string tempString = targetVm.ExternalDataRoot.ToLower();

                        // Classification by two tests: containing the cluster-storage marker and
                        // not starting with a backslash gives CSV; starting with a backslash
                        // without the marker gives SMB; every other combination, including a UNC
                        // path that does contain the marker, gives Local. An empty root makes
                        // tempString[0] throw, which lands in the catch below and leaves VMStorage
                        // unchanged.
                        if ((tempString.Contains(ClusterConstants.ClusterStorage)) &&
                            (tempString[0] != '\\'))
                        {
                            targetVm.VMStorage = "CSV";
                            break;
                        }
                        else if ((!tempString.Contains(ClusterConstants.ClusterStorage)) &&
                            (tempString[0] == '\\'))
                        {
                            targetVm.VMStorage = "SMB";
                            break;
                        }
                        else
                        {
                            // Example: "d:\vms\web01" has no marker and no leading backslash, so
                            // it ends here as Local, while "\\fileserver\share\web01" would have
                            // taken the SMB branch.
                            targetVm.VMStorage = "Local";
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error is swallowed. QueryVmsFull continues with the next step even when the
                // data roots were not read.
                Logging.LogCreate().Error(String.Format(
                    "Failed to get the data roots for the VM {0} : Exception {1}",
                    targetVm.VmName, e.Message));
            }

            return;
        }

        /// <summary>
        /// Appended to "\\" plus a node name to build a remote namespace path. For example, node
        /// HV01 gives "\\HV01\root\virtualization\v2".
        /// </summary>
        public const string VirtualizationNameSpaceV2 = @"\root\virtualization\v2";
        public const string Unknown = "Unknown";

        public const string classMsvms = "Msvm_VirtualSystemManagementService";

        public const string mDestroyVm = "DestroyVirtualSystem";

        public const string mCreateVm = "DefineVirtualSystem";
        /// <summary>
        /// WMI method that SetIncrementalFlag invokes on the management service with the serialized
        /// setting data.
        /// </summary>
        public const string mModifyVm = "ModifySystemSettings";
        /// <summary>
        /// Class that GetVirtualSystemGlobalSettingDataInstance creates an in-memory instance of.
        /// </summary>
        public const string classGlobalSettings = "Msvm_VirtualSystemGlobalsettingData";
        /// <summary>
        /// Settings class queried by PrepareVmSettingData and GetIncrementalFlag, filtered on
        /// ConfigurationID, which equals the VM GUID.
        /// </summary>
        public const string classVSSSettings = "Msvm_VirtualSystemSettingData";
        
        /// <summary>
        /// Returns the VM's current IncrementalBackupEnabled value. When that differs from
        /// flagIncremental, the local copy is changed and serialized into settingData as CIM DTD
        /// 2.0 XML. When the values already match, settingData stays "". SetIncrementalFlag
        /// compares the returned value with the desired one to decide whether to call
        /// ModifySystemSettings. Example: current false, desired true → settingData holds XML with
        /// the flag true, and false is returned.
        /// </summary>
        private bool PrepareVmSettingData(ManagementScope scope, HypervVm vm, 
            bool flagIncremental, out string settingData)
        {
            bool enableInc = false;
            settingData = "";

            try
            {
                Logging.LogCreate().Info(String.Format("Prepare the settings for incremental flag of the VM {0}.", vm.VmName));

                string instanceQuery = String.Format("Select * from {0} where ConfigurationID='{1}'", 
                    classVSSSettings, vm.VmGuidName);

                ObjectQuery qryInstance = new ObjectQuery(instanceQuery);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, qryInstance))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    // Takes only the first matching instance; any further matches are ignored and
                    // not disposed here.
                    ManagementObject inst = null;
                    foreach (ManagementObject instance in collection)
                    {
                        inst = instance;
                        break;
                    }

                    // With no settings instance there is nothing to modify, so the method throws.
                    // The catch below logs again and rethrows only the message text.
                    if (inst == null)
                    {
                        Logging.LogCreate().Error(String.Format("Failed to prepare the settings for incremental flag of the VM {0}.", vm.VmName));
                        throw new Exception(String.Format("Failed to get the setting data to prepare the VM {0} for backup.", vm.VmName));
                    }
                    using (inst)
                    {
                        // The unboxing cast throws if the property is missing or null. The catch
                        // turns that into a plain Exception for SetIncrementalFlag to handle.
                        enableInc = (bool)inst["IncrementalBackupEnabled"];
                        if (enableInc != flagIncremental)
                        {
                            inst["IncrementalBackupEnabled"] = flagIncremental;
                            // The change exists only in this local object. Nothing is written to
                            // the server until SetIncrementalFlag passes this text to
                            // ModifySystemSettings.
                            settingData = inst.GetText(TextFormat.CimDtd20);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(String.Format("Failed to get the setting data for the VM {0} : {1}", vm.VmName, e.Message));
                // A new Exception carrying only e.Message is thrown, so the original exception
                // type and stack trace are not passed on.
                throw new Exception(e.Message);
            }

            return enableInc;
        }

        /// <summary>
        /// Builds a new, unsaved instance of the global setting-data class with the VM name, GUID
        /// and one root path, and returns its CIM DTD 2.0 XML text. Both SnapshotDataRoot and
        /// ExternalDataRoot receive the same rootPath. No object is written to WMI here.
        /// </summary>
        private string GetVirtualSystemGlobalSettingDataInstance
                   (ManagementScope scope, string vmName, string vmGuid, string rootPath)
        {
            ManagementPath gsPath = null;
            ManagementClass gsClassInstance = null;
            ManagementObject gsInstance = null;
            string settingData = null;
            try
            {
                gsPath = new ManagementPath(classGlobalSettings);
                gsClassInstance = new ManagementClass(scope, gsPath, null);
                // CreateInstance only makes a local object from the class definition; it has no
                // server-side effect.
                gsInstance = gsClassInstance.CreateInstance();
                gsInstance["ElementName"] = vmName;
                gsInstance["SnapshotDataRoot"] = rootPath;
                gsInstance["ExternalDataRoot"] = rootPath;
                gsInstance["SystemName"] = vmGuid;

                // Serialization has to happen before the finally block disposes gsInstance.
                settingData = gsInstance.GetText(TextFormat.CimDtd20);
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                throw new Exception(errMsg);
            }
            finally
            {
                // Disposal runs on both success and failure; the returned string does not depend
                // on the disposed objects.
                if (gsInstance != null)
                {
                    gsInstance.Dispose();
                }
                if (gsClassInstance != null)
                {
                    gsClassInstance.Dispose();
                }
            }

            return settingData;
        }

        /// <summary>
        /// Polls the job named in a WMI method's Job output. It returns true only when the job ends
        /// in the Completed state, and false for any other final state. It keeps polling, with
        /// waitTime milliseconds between reads, for as long as the job reports Starting or Running,
        /// with no upper limit. Example: waitTime 1000 and a job that runs for about three seconds
        /// → roughly three sleeps, then one state check.
        /// </summary>
        private bool CheckJobCompleted(ManagementBaseObject outParams, ManagementScope scope, int waitTime)
        {
            bool completed = true;
            // The Job output is a WMI object path string. The cast gives null when the method
            // returned no job, and the ManagementPath built from it would then not resolve.
            String jobPath = (string)outParams["Job"];

            // Wait for the job to complete
            ManagementObject WMIJob = new ManagementObject(scope, new ManagementPath(jobPath), null);
            using (WMIJob)
            {
                WMIJob.Get();
                // Each pass re-reads the job with Get() so that JobState reflects the server's
                // current value and not the cached one.
                while (((ushort)WMIJob["JobState"] == (ushort)JobState.Starting) ||
                       ((ushort)WMIJob["JobState"] == (ushort)JobState.Running))
                {
                    System.Threading.Thread.Sleep(waitTime);
                    WMIJob.Get();
                }

                // Any non-running state other than Completed, such as an exception or termination
                // state, makes the result false.
                if ((ushort)WMIJob["JobState"] != (ushort)JobState.Completed)
                {
                    completed = false;
                }
            }

            return completed;
        }
        /// <summary>
        /// Reads one property's text from a CIM XML instance document. It returns null when the
        /// property is absent or its VALUE element has no text. Example: &lt;PROPERTY
        /// NAME="ParentPath"&gt;&lt;VALUE&gt;D:\base.vhdx&lt;/VALUE&gt;&lt;/PROPERTY&gt; with
        /// propName "ParentPath" returns "D:\base.vhdx".
        /// </summary>
        private string GetPropertyValue(string propName, XmlDocument doc)
        {
            // The property name is inserted into the XPath unquoted-escaped, so it must not
            // contain a single quote; only fixed names are passed in this class.
            String xPathPropertyName = String.Format("//PROPERTY[@NAME = '{0}']/VALUE/child::text()", propName);

            XmlNode propertyValueNode = doc.SelectSingleNode(xPathPropertyName);

            // A missing property is logged only as a warning, because a base disk has no
            // ParentPath and this case is expected during chain walks.
            if (propertyValueNode == null)
            {
                Logging.LogCreate().Warn(String.Format("Error in getting the '{0}' of the VHD file.",propName));
                return null;
            }
            else
            {
                Logging.LogCreate().Info(String.Format("The '{0}' of the VHD is {1}", propName,propertyValueNode.Value));
                return propertyValueNode.Value;
            }
        }
        /// <summary>
        /// Asks Msvm_ImageManagementService.GetVirtualHardDiskSettingData for one VHD and parses
        /// the returned embedded XML into the parent path, maximum size, InstanceID and a unique
        /// id. All out values are preset, so on any failure the caller gets null strings and size
        /// 0, and nothing is thrown to it. GetVhdList and GetRecalculatedVhdInfo call it
        /// repeatedly, feeding each returned parentPath back in to walk a differencing chain up to
        /// its base disk.
        /// </summary>
        private void GetVhdInfo(string path, out string parentPath,out ulong vhdSize, out string id, out string uniqueId, ManagementScope scope)
        {
            vhdSize = 0;
            parentPath = null;
            id = null;
            uniqueId = null;
        
            try
            {
                // An empty or null path returns the defaults. A null parentPath then ends the
                // callers' chain loops.
                if ((path == null) || (path.Length == 0))
                {
                    Logging.LogCreate().Warn(String.Format("The path of the VHD file is empty."));
                    return;
                }
                // Both the service object and the parameter object are disposed when the block
                // ends, including after the throws below.
                using (ManagementObject Msvm_ImageManagementService = GetManagementObject(scope, "Msvm_ImageManagementService"))
                using (ManagementBaseObject inParams = Msvm_ImageManagementService.GetMethodParameters("GetVirtualHardDiskSettingData"))
                {
                    inParams["Path"] = path;
                    Logging.LogCreate().Debug(String.Format("Calling WMI API 'GetVirtualHardDiskSettingData' for disk path '{0}'.", path));

                    using (ManagementBaseObject outParams = Msvm_ImageManagementService.InvokeMethod("GetVirtualHardDiskSettingData", inParams, null))
                    {
                        if (outParams != null)
                        {
                            // A failed call is turned into an exception that the outer catch logs
                            // and swallows, so the caller sees only default values.
                            if (WmiUtilities.ValidateOutput(scope, outParams) == false)
                            {
                                string errMsg = "GetVirtualHardDiskSettingData failed. ReturnValue:" + (UInt32)outParams["ReturnValue"];
                                Logging.LogCreate().Error(String.Format("Failed to get the properties of the VHD {0} : Exception {1}", path, errMsg));
                                throw new Exception(errMsg);
                            }

                            // SettingData is a CIM DTD 2.0 XML instance, which is the format
                            // GetPropertyValue's XPath expects.
                            String settingData = (String)outParams["SettingData"];
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(settingData);
                            try
                            {
                                parentPath = GetPropertyValue("ParentPath", doc);
                                string strMaxSize = GetPropertyValue("MaxInternalSize", doc);
                                if (strMaxSize != null)
                                {
                                    // MaxInternalSize is the virtual size in bytes. For example,
                                    // "42949672960" becomes 42949672960 (40 GiB). A value that is
                                    // not numeric throws into the inner catch.
                                    vhdSize = Convert.ToUInt64(strMaxSize);
                                }
                                id = GetPropertyValue("InstanceID", doc);

                                uniqueId = GetPropertyValue("VirtualDiskId", doc);
                                // Falls back to InstanceID when VirtualDiskId is missing or empty,
                                // so uniqueId is non-null whenever InstanceID was read.
                                if ((uniqueId == null) || (uniqueId == String.Empty))
                                {
                                    uniqueId = id;
                                }
                            }
                            catch (Exception ex)
                            {
                                // The inner catch clears only parentPath, so a parsing problem
                                // stops the caller's chain walk while keeping any size or ids
                                // already assigned.
                                Logging.LogCreate().Info(ex.ToString());
                                Logging.LogCreate().Warn(String.Format("Problem in getting properties of the VHD file '{0}'- Exception '{1}'", path, ex.Message));
                                parentPath = null;
                            }
                        }
                        else
                        {
                            String errMsg = "WMI failed to execute the method GetVirtualHardDiskSettingData";
                            Logging.LogCreate().Error(String.Format("Failed to get the properties for the VHD {0}", path));
                            throw new Exception(errMsg);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The outer catch handles connection, invocation and validation failures. Nothing
                // is rethrown, so the callers continue with the preset defaults or partial values.
                Logging.LogCreate().Info(e.ToString());    
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(String.Format("Failed to get the properties of the VHD {0} : Exception {1}", path, errMsg));
            }
        }
        /// <summary>
        /// Looks in one guest KVP item for the wanted name and, when it matches, copies the item's
        /// Data value into vm.FQDN or vm.OS and returns true. It returns false when the item is
        /// some other entry. The navigator argument is reassigned only locally, so the caller's
        /// navigator still points at the document root.
        /// </summary>
        private bool GetKvpPropertyValue(System.Xml.XPath.XPathNavigator navigator, HypervVm vm, KvpProperties property)
        {
            string kvpItemName = null;

            switch (property)
            {
                case KvpProperties.FullyQualifiedDomainName:
                    kvpItemName = "FullyQualifiedDomainName";
                    break;
                case KvpProperties.OsName:
                    kvpItemName = "OSName";
                    break;
                default:
                    kvpItemName = Unknown;
                    break;
            }

            // /INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'OSName']
            navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = '" + kvpItemName + "']");
            // Both XPath expressions start with '/', so each is evaluated against the whole
            // single-item document. The first only confirms that this item's Name is the wanted
            // one, and the second reads the Data value of that same item.
            if (navigator != null)
            {
                // /INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()
                navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                // The Unknown enum value falls through this switch and returns false even if an
                // item named "Unknown" was found.
                switch (property)
                {
                    case KvpProperties.FullyQualifiedDomainName:
                        vm.FQDN = navigator.Value;
                        return true;
                    case KvpProperties.OsName:
                        vm.OS = navigator.Value;
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Maps the numeric WMI EnabledState to the proxy's own state enum. Transitional states map
        /// to Pending, and any value not listed, including ones newer than the enum, maps to
        /// Unknown.
        /// </summary>
        private HypervVmState TranslateState(int state)
        {
            HypervVmState vmState = HypervVmState.Unknown;

            switch ((HypervWmiVmState)state)
            {
                case HypervWmiVmState.Enabled:
                    vmState = HypervVmState.Online;
                    break;
                case HypervWmiVmState.Disabled:
                    vmState = HypervVmState.Offline;
                    break;
                case HypervWmiVmState.Paused:
                    vmState = HypervVmState.Paused;
                    break;
                case HypervWmiVmState.Suspended:
                    vmState = HypervVmState.Suspended;
                    break;
                // Starting, Snapshotting, Saving, Stopping, Pausing and Resuming all collapse to
                // Pending, so callers cannot tell these transitions apart.
                case HypervWmiVmState.Starting:
                case HypervWmiVmState.Snapshotting:
                case HypervWmiVmState.Saving:
                case HypervWmiVmState.Stopping:
                case HypervWmiVmState.Pausing:
                case HypervWmiVmState.Resuming:
                    vmState = HypervVmState.Pending;
                    break;
                default:
                    vmState = HypervVmState.Unknown;
                    break;
            }
            return vmState;
        }
        /// <summary>
        /// Reads the guest FQDN and OS name from the VM's KVP exchange component. When the
        /// component is missing, ambiguous or has no items, both fields are set to "Unknown".
        /// Errors are logged, and whatever the fields held before is kept.
        /// </summary>
        private void GetKvpValues(HypervVm vm, string nsName)
        {
            try
            {
                Logging.LogCreate().Info(String.Format("Get the OS and FQDN for the VM {0}",
                     vm.VmName));
                // Reuses the existing connection when one is set, so this depends on an earlier
                // step, such as GetVMVersion in QueryVmsFull, having connected to the right node.
                if (scope == null)
                {
                    scope = GetWmiConnection(nsName);
                }

                // vm.Path must be the VM's full WMI object path, which QueryVmsBasic or
                // QueryVmsFullEx fills in before this runs.
                string kvpVerString = "ASSOCIATORS OF {" + vm.Path + "} " +
                    " WHERE ResultClass = Msvm_kvpExchangeComponent";

                ObjectQuery q = new ObjectQuery(kvpVerString);

                using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, q))
                using (ManagementObjectCollection CollectionKvpCom = s.Get())
                {
                    // Zero components, or more than one, is treated as no data: both fields become
                    // "Unknown" and the items are not read.
                    if (CollectionKvpCom.Count != 1)
                    {
                        vm.FQDN = Unknown;
                        vm.OS = Unknown;
                        return;
                    }
                    bool bOS = false, bFQDN = false;
                    // Loop through each result (there should usually only be one, unless the user
                    // has explicitly created a second one, which the Hyper-V Manager does not support
                    foreach (ManagementObject kvpCom in CollectionKvpCom)
                    {
                        // Get the data from inside the object
                        string[] GuestData = (string[])kvpCom["GuestIntrinsicExchangeItems"];

                        // A VM with no intrinsic items, for example one whose integration services
                        // are not reporting, gets "Unknown" for both fields.
                        if (GuestData == null || GuestData.Length == 0)
                        {
                            vm.FQDN = Unknown;
                            vm.OS = Unknown;
                            return;
                        }
                        // Loop through each Guest Exchange Data block, check to see if the one we're working
                        // on contains an FQDN
                        foreach (string kvpItem in GuestData)
                        {
                            // Create an XPathDocument from the Xml
                            System.Xml.XPath.XPathDocument docNav = new System.Xml.XPath.XPathDocument(new System.IO.StringReader(kvpItem));

                            System.Xml.XPath.XPathNavigator navigator = docNav.CreateNavigator();

                            // Each flag stops its lookup once found. The first item that matches a
                            // name sets the value, and later items with the same name are skipped.
                            if (!bFQDN)
                            {
                                bFQDN = GetKvpPropertyValue(navigator, vm, KvpProperties.FullyQualifiedDomainName);
                            }

                            if (!bOS)
                            {
                                bOS = GetKvpPropertyValue(navigator, vm, KvpProperties.OsName);
                            }

                            // Scanning of the items ends as soon as both values are found. If only
                            // one is found, the other field keeps its previous value and is not
                            // reset to "Unknown".
                            if (bFQDN)
                            {
                                if (bOS)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The exception itself is not logged, only the VM name.
                Logging.LogCreate().Error(String.Format("Error in getting the OS and FQDN for the VM {0}",
                    vm.VmName));
            }

            return;
        }

        /// <summary>
        /// Reads the VM's configuration Version and puts it into one of three bands,
        /// VM_Version_8_2Plus, VM_Version_8_And_8_1 or VM_Version_8Minus, stored in vm.VMVersion.
        /// GetVMSnapshotFiles relies on this band, so this must run before it. Errors are logged,
        /// and VMVersion keeps its prior value.
        /// </summary>
        private void GetVMVersion(HypervVm vm,
           string nsName)
        {
            try
            {
                Logging.LogCreate().Info(string.Format("Get the Version for the VM {0}",
                  vm.VmName));

                // Always reconnects to nsName, replacing the shared scope that later helpers
                // reuse.
                scope = GetWmiConnection(nsName);

                String verString = "Select * From Msvm_VirtualSystemSettingData where ConfigurationID='" +
                                     vm.VmGuidName + "'";

                ObjectQuery q = new ObjectQuery(verString);
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, q))
                using (ManagementObjectCollection QueryCollection = s.Get())
                {
                    foreach (ManagementObject VM in QueryCollection)
                    {
                        if  (VM["Version"] != null)
                        {
                            // Invariant culture makes "8.0" parse as 8.0 on any host locale. A
                            // locale that uses a decimal comma could otherwise read it
                            // differently.
                            double verNum = Double.Parse(VM["Version"].ToString(),
                                System.Globalization.CultureInfo.InvariantCulture);

                            // The bands are tested from the highest threshold down, so a version
                            // at or above VM_Version_8_2 never reaches the middle band.
                            if (verNum >= ClusterConstants.VM_Version_8_2)
                            {
                                vm.VMVersion = ClusterConstants.VM_Version_8_2Plus;
                                break;
                            }
                            else if (verNum >= ClusterConstants.VM_Version_8)
                            {
                                vm.VMVersion = ClusterConstants.VM_Version_8_And_8_1;
                                break;
                            }
                            else
                            {
                                vm.VMVersion = ClusterConstants.VM_Version_8Minus;
                                break;
                            }
                        }
                        else
                        {
                            // A record with no Version is only logged, and the loop goes on to any
                            // further matching record.
                            Logging.LogCreate().Error(string.Format("Failed to get the version for the VM {0}",
                                vm.VmName));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Failed to get the version for the VM {0} : Exception {1}",
                    vm.VmName, e.Message));
            }

            return;
        }

        /// <summary>
        /// Sets vm.VmState from the EnabledState of the Msvm_ComputerSystem whose Name is the VM
        /// GUID. Only the first match is used, and errors leave the state as it was.
        /// </summary>
        private void GetVMstate(HypervVm vm, string nsName)
        {
            try
            {
                Logging.LogCreate().Info(string.Format("Getting the states for the VM {0}", vm.VmName));

                string instanceQuery = "Select * From Msvm_ComputerSystem where Name='" + vm.VmGuidName + "'";
                ObjectQuery qryInstance = new ObjectQuery(instanceQuery);
                if (scope == null)
                {
                    scope = GetWmiConnection(nsName);
                }

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, qryInstance))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    foreach (ManagementObject instance in collection)
                    {
                        // Convert.ToInt32 accepts the boxed unsigned value that WMI returns, and
                        // TranslateState maps it to the proxy enum.
                        vm.VmState = TranslateState(Convert.ToInt32(instance["EnabledState"]));
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Failed to get the state for the VM {0} : Exception {1}",
                    vm.VmName, e.Message));
            }
        }

        /// <summary>
        /// Refreshes the VM state and builds vm.RctIdsMap from the VM's reference points. Each key
        /// is a virtual disk identifier, and each value is a comma-separated list of
        /// "rctId#referencePointInstanceId" entries for that disk. Only reference points whose
        /// ElementName starts with "Garladex" are used. updateRctDiskIdMap then rewrites the keys
        /// to the matching VhdMap UniqueID, so vm.VmVhdMapList must be filled before this runs.
        /// RecalculateVhdInfoAndRctId calls it only when no RCT ids came from earlier metadata.
        /// </summary>
        private void GetRctIds(HypervVm vm, string nsName)
        {
            try
            {
                Logging.LogCreate().Info(string.Format("Getting the Rct Ids for the VM {0}", vm.VmName));

                string instanceQuery = "Select * From Msvm_ComputerSystem where Name='" + vm.VmGuidName + "'";
                ObjectQuery qryInstance = new ObjectQuery(instanceQuery);
                if (scope == null)
                {
                    scope = GetWmiConnection(nsName);
                }

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, qryInstance))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    foreach (ManagementObject instance in collection)
                    {
                        // The same state refresh that GetVMstate performs, done here because the
                        // instance is already loaded.
                        vm.VmState = TranslateState(Convert.ToInt32(instance["EnabledState"]));
                        using (ManagementObjectCollection refVMs = instance.GetRelationships("Msvm_ReferencePointOfVirtualSystem"))
                        {
                            List<StringToStringMapEntry> diskInstanceRctIdMap = new List<StringToStringMapEntry>();
                            foreach (ManagementObject rctMgr in refVMs)
                            {
                                // Each association's Dependent property is the object path of one
                                // reference point. It is opened as its own ManagementObject with
                                // the path string alone, without the shared scope.
                                PropertyData pDataDependent = rctMgr.Properties["Dependent"];
                                ManagementObject moRef = new ManagementObject(pDataDependent.Value.ToString());
                                string rctMgrCaption = (string)moRef.Properties["ElementName"].Value;
                                // Reference points with any other ElementName are ignored, so they
                                // add nothing to the map.
                                if (rctMgrCaption.StartsWith("Garladex"))
                                {
                                    string rctMgrInstanceId = (string)moRef.Properties["InstanceID"].Value;
                                    string[] rctDisksInstanceIds = (string[])moRef.Properties["ResilientChangeTrackingIdentifiers"].Value;
                                    string[] controllers = (string[])moRef.Properties["VirtualDiskIdentifiers"].Value;

                                    StringToStringMapEntry rctId;
                                    // ResilientChangeTrackingIdentifiers and
                                    // VirtualDiskIdentifiers are read as parallel arrays, so index
                                    // i of one belongs to index i of the other.
                                    for (int i = 0; i < rctDisksInstanceIds.Length; i++)
                                    {
                                        var diskId = rctDisksInstanceIds[i] + "#" + rctMgrInstanceId;
                                        // Looks for an existing entry for this disk identifier, so
                                        // several reference points covering the same disk merge
                                        // into one entry.
                                        var controllerExist = diskInstanceRctIdMap.Find((controller) => { return controller.Key == controllers[i]; });
                                        if (controllerExist != null && !String.IsNullOrEmpty(controllerExist.Key))
                                        {
                                            // The Contains test is a substring match. It keeps the
                                            // same "rct#ref" pair from being appended twice when a
                                            // reference point is returned more than once.
                                            if (!controllerExist.Value.Contains(diskId))
                                            {
                                                // Removing and re-adding the same entry object moves
                                                // it to the end of the list while its value grows.
                                                // Example: R1 gives A for disk D1, then R2 gives B
                                                // for D1 → one entry D1 → "A#R1,B#R2".
                                                diskInstanceRctIdMap.Remove(controllerExist);
                                                controllerExist.Value = controllerExist.Value + "," + diskId;
                                                diskInstanceRctIdMap.Add(controllerExist);
                                            }
                                        }
                                        else
                                        {
                                            rctId = new StringToStringMapEntry();
                                            rctId.Key = controllers[i];
                                            rctId.Value = diskId;
                                            diskInstanceRctIdMap.Add(rctId);
                                        }
                                    }
                                }
                            }
                            // Keys are rewritten in place from disk identifiers to VhdMap UniqueID
                            // values, which is how GetRCTExtents later finds an entry for each
                            // VHD.
                            updateRctDiskIdMap(ref diskInstanceRctIdMap, vm);
                            vm.RctIdsMap = diskInstanceRctIdMap;
                            // Only the first Msvm_ComputerSystem match is processed.
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Failed to get the Rct Ids for the VM {0} : Exception {1}",
                    vm.VmName, e.Message));
            }
        }

        /// <summary>
        /// For VMs in the version 8 bands, adds the files of each checkpoint to vm.ConfigFilesList:
        /// the configuration file, and, unless skipSavedStateData is set, the saved-state .vmrs
        /// file. VMs in the 8.2+ band also get the .vmgs file. Older versions are skipped with a
        /// log entry. The list is created on first use and appended to, never cleared here.
        /// </summary>
        private void GetVMSnapshotFiles(HypervVm vm,
           string nsName, bool skipSavedStateData)
        {
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection VMSettings = null;
            try
            {
                // Depends on GetVMVersion or GetVersionAndConfigFileInfoAndDataStores having set
                // VMVersion first. An unset value falls into the else branch and nothing is added.
                if (vm.VMVersion == ClusterConstants.VM_Version_8_And_8_1 ||
                        vm.VMVersion == ClusterConstants.VM_Version_8_2Plus)
                {

                    Logging.LogCreate().Info(string.Format("Getting the Snapshot files for the VM {0}",
                         vm.VmName));

                    if (scope == null)
                    {
                        scope = GetWmiConnection(nsName);
                    }

                    // Msvm_SnapshotOfVirtualSystem links the VM to the setting data of each of its
                    // checkpoints.
                    string kvpVerString = "ASSOCIATORS OF {" + vm.Path + "} " +
                        " WHERE ResultClass = Msvm_VirtualSystemSettingData"+ 
                        " AssocClass=Msvm_SnapshotOfVirtualSystem";

                    ObjectQuery q = new ObjectQuery(kvpVerString);

                    searcher = new ManagementObjectSearcher(scope, q);
                    VMSettings = searcher.Get();

                    string snapTypeFound = null;
                    foreach (ManagementObject vmSettings in VMSettings)
                    {

                        if (vmSettings["VirtualSystemType"] != null)
                        {
                            snapTypeFound = vmSettings["VirtualSystemType"].ToString();
                        }

                        // Matches every checkpoint type that starts with this prefix, both
                        // standard and production checkpoints.
                        if (snapTypeFound.Contains("Microsoft:Hyper-V:Snapshot:"))
                        { 
                            FilePath newPathName = new FilePath();
                            // Built as root + "\" + file. Example: ConfigurationDataRoot "C:\VMs"
                            // and ConfigurationFile "a.vmcx" give "C:\VMs\a.vmcx".
                            newPathName.FilePathName = vmSettings["ConfigurationDataRoot"] + "\\" +
                                vmSettings["ConfigurationFile"];

                            if (vm.ConfigFilesList == null)
                            {
                                vm.ConfigFilesList = new List<FilePath>();
                            }
                            vm.ConfigFilesList.Add(newPathName);

                            FilePath newPathVmrs = new FilePath();
                            // The saved-state file sits under SuspendDataRoot and is named after
                            // ConfigurationID. Example: "C:\VMs", "Snapshots" and "ID1" give
                            // "C:\VMs\Snapshots\ID1" followed by vmrsExtension. The path is built
                            // in every case but added only when saved state is not being skipped.
                            newPathVmrs.FilePathName = vmSettings["ConfigurationDataRoot"] + "\\" +
                                vmSettings["SuspendDataRoot"] + "\\" + vmSettings["ConfigurationID"] +
                                ClusterConstants.vmrsExtension;
                            if (!skipSavedStateData)
                            {
                                vm.ConfigFilesList.Add(newPathVmrs);
                            }

                            if (vm.VMVersion == ClusterConstants.VM_Version_8_2Plus)
                            {
                                // VMGS file just applies to vm version 8.2
                                FilePath newPathVmgs = new FilePath();
                                newPathVmgs.FilePathName = vmSettings["ConfigurationDataRoot"] + "\\" +
                                vmSettings["SuspendDataRoot"] + "\\" + vmSettings["ConfigurationID"] +
                                ClusterConstants.vmgsExtension;

                                if (!skipSavedStateData)
                                {
                                    vm.ConfigFilesList.Add(newPathVmgs);
                                }
                            }
                        }
                    }
                }
                else
                {
                    Logging.LogCreate().Info(string.Format("The version of the VM {0} is {1}. Skipping GetVMSnapshotFiles()",
                        vm.VmName, vm.VMVersion));
                }
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(string.Format("Error in getting the Snapshot files for the VM {0} : Exception {1}",
                        vm.VmName, errMsg));
            }
            finally
            {
                // The searcher and its result collection are disposed whether or not the loop
                // threw.
                if (searcher != null)
                {
                    searcher.Dispose();
                }
                if (VMSettings != null)
                {
                    VMSettings.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns true when any resource allocation under the given settings object is a physical
        /// disk drive with at least one HostResource, which marks a pass-through disk. Any error
        /// returns false, so a failed query reads the same as "no pass-through disks".
        /// </summary>
        private bool DetectPassthroughDisks(string path, string nsName)
        {
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection VMPassthroughSettings = null;
            bool bPassThroughDettected = false;
            try
            {
                if (scope == null)
                {
                    scope = GetWmiConnection(nsName);
                }

                // path is the __PATH of the VM's current Msvm_VirtualSystemSettingData, found by
                // GetVhdList or GetVhdFileListOnly.
                string kvpVerString = "ASSOCIATORS OF {" + path + "} " +
                    " WHERE ResultClass = Msvm_ResourceAllocationSettingData " +
                    " AssocClass=Msvm_VirtualSystemSettingDataComponent";

                ObjectQuery q = new ObjectQuery(kvpVerString);

                searcher = new ManagementObjectSearcher(scope, q);
                VMPassthroughSettings = searcher.Get();

                string storageTypeFound = null;
                foreach (ManagementObject vmPassthroughSetting in VMPassthroughSettings)
                {
                    storageTypeFound = null;
                    if (vmPassthroughSetting["ResourceSubType"] != null)
                    {
                        storageTypeFound = vmPassthroughSetting["ResourceSubType"].ToString();
                    }
                    
                    // The subtype is compared exactly and case-sensitively.
                    if (storageTypeFound == "Microsoft:Hyper-V:Physical Disk Drive")
                    {
                        // A physical drive slot with an empty HostResource has no disk attached
                        // and is not counted.
                        string[] hostResource = (string[])vmPassthroughSetting["HostResource"];
                        if (hostResource.Length > 0)
                        {
                            bPassThroughDettected = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Problems here are only warnings, so the caller's VHD listing goes on without the
                // pass-through information.
                Logging.LogCreate().Warn(String.Format("Problem is getting the pass-through disks: Exception '{0}'",e.Message));
                bPassThroughDettected = false;
            }
            finally
            {
                if (searcher != null)
                {
                    searcher.Dispose();
                }
                if (VMPassthroughSettings != null)
                {
                    VMPassthroughSettings.Dispose();
                }
            }
            
            return bPassThroughDettected;
        }

        /// <summary>
        /// disk_path is a drive setting's object path, taken from a storage allocation's Parent
        /// property. The method reads the drive's slot address, then opens the drive's own Parent,
        /// which is the controller, to read its ResourceType, ElementName and lowercased
        /// InstanceID. Only ManagementException is caught; it is logged and rethrown, and any other
        /// exception passes straight to the caller.
        /// </summary>
        private void GetVhdControllerInfo(ManagementScope scope, string disk_path,
           out String controller_path, out UInt16 controller_type, out String controller_desc,
           out string addr_con_controller)
        {
            try
            {
                using (ManagementObject moDisk = new ManagementObject(scope, new ManagementPath(disk_path), null))
                {
                    moDisk.Get();
                    // Both properties are read before the controller is opened. A missing Parent
                    // or AddressOnParent throws NullReferenceException, which is not caught here.
                    String parent_path = moDisk["Parent"].ToString();
                    addr_con_controller = moDisk["AddressOnParent"].ToString();

                    using (ManagementObject moController = new ManagementObject(scope, new ManagementPath(parent_path), null))
                    {
                        moController.Get();
                        controller_type = Convert.ToUInt16(moController["ResourceType"].ToString());
                        controller_desc = moController["ElementName"].ToString();
                        // The InstanceID is lowercased so that GetVhdList's per-type controller
                        // dictionaries see one key per controller, whatever case WMI reports.
                        controller_path = moController["InstanceID"].ToString().ToLower();
                    }
                }
            }
            catch (ManagementException ex)
            {
                // After logging, the same exception is rethrown, so GetVhdList's outer catch ends
                // the whole VHD listing for that VM.
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + ex.Message;
                Logging.LogCreate().Error(String.Format("Failed to get component controller information: Exception: {0}", errMsg));
                throw;
            }
        }

        /// <summary>
        /// Collects every HostResource path of the Virtual Hard Disk storage allocations under one
        /// settings object, which GetUserSnapDisk passes in as a checkpoint's setting data. Errors
        /// are logged, and whatever was collected so far is returned, so the result is never null.
        /// </summary>
        private List<string> GetDiskPathList(HypervVm vm, string nsName, string path)
        {
            List<String> diskPathList = new List<String>();
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection VMSettings = null;
            try
            {

                Logging.LogCreate().Info(string.Format("Get the disk path list for the VM {0} for user snapshot",
                vm.VmName));
                if (scope == null)
                {
                    scope = GetWmiConnection(nsName);
                }
                string kvpVerString = "ASSOCIATORS OF {" + path + "} " +
                                      "WHERE ResultClass = Msvm_StorageAllocationSettingData " +
                                      " AssocClass=Msvm_VirtualSystemSettingDataComponent";

                ObjectQuery q = new ObjectQuery(kvpVerString);

                searcher = new ManagementObjectSearcher(scope, q);
                VMSettings = searcher.Get();

                foreach (ManagementObject vmSettings in VMSettings)
                {
                    string storageTypeFound = null;
                    if (vmSettings["ResourceSubType"] != null)
                    {
                        storageTypeFound = vmSettings["ResourceSubType"].ToString();
                    }

                    // Physical drives, DVD images and other subtypes are ignored.
                    if (storageTypeFound == "Microsoft:Hyper-V:Virtual Hard Disk")
                    {
                        // get string of associated disks
                        string[] hostResource = (string[])vmSettings["HostResource"];
                        // A null or empty HostResource means an empty drive slot and adds nothing.
                        if (hostResource != null && hostResource.Length > 0)
                        {
                            foreach (string disk in hostResource)
                            {
                                diskPathList.Add(disk);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged with the VM name, and the partial list is still returned.
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(string.Format("Error in getting the VHD disk path list for the VM {0} : Exception {1}",
                        vm.VmName, errMsg));
            }
            finally
            {
                if (searcher != null)
                {
                    searcher.Dispose();
                }
                if (VMSettings != null)
                {
                    VMSettings.Dispose();
                }
            }

            return diskPathList;
        }

        /// <summary>
        /// Fills diskInstance with one entry per disk path of each checkpoint, keyed by the
        /// lowercased path. The value holds the checkpoint's InstanceID and whether it is a
        /// realized (standard) checkpoint. Callers pass a case-insensitive dictionary and look
        /// paths up lowercased. The first failure stops the scan, and the entries added before it
        /// stay in the map.
        /// </summary>
        private void GetUserSnapDisk(HypervVm vm, string nsName, ref Dictionary<string, VmInstance> diskInstance)
        {
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection VMSettings = null;
            try
            {

                Logging.LogCreate().Info(string.Format("Get the usersnap shot list for the VM {0}",
                  vm.VmName));
                if (scope == null)
                {
                    scope = GetWmiConnection(nsName);
                }
                string kvpVerString = "ASSOCIATORS OF {" + vm.Path + "} " +
                                      "WHERE ResultClass = Msvm_VirtualSystemSettingData " +
                                      "AssocClass=Msvm_SnapshotOfVirtualSystem";

                ObjectQuery q = new ObjectQuery(kvpVerString);

                searcher = new ManagementObjectSearcher(scope, q);
                VMSettings = searcher.Get();

                string snapTypeFound = null;
                string path = null;
                bool bUserSnap = false;
                string snapId = null;
                foreach (ManagementObject vmSettings in VMSettings)
                {
                    // The checkpoint's own __PATH is the anchor for GetDiskPathList's association
                    // query.
                    path = vmSettings["__PATH"].ToString();
                    snapId = vmSettings["InstanceID"].ToString();

                    snapTypeFound = vmSettings["VirtualSystemType"].ToString();
                    // Only the exact "...Snapshot:Realized" type counts as a user checkpoint;
                    // other checkpoint types are recorded with IsUserSnap false.
                    bUserSnap = snapTypeFound.Equals("Microsoft:Hyper-V:Snapshot:Realized");

                    // get string of associated disks
                    List<string> diskPathList = GetDiskPathList(vm, nsName, path);
                    // GetDiskPathList never returns null, so the null test only guards against
                    // that changing.
                    if (diskPathList != null && diskPathList.Count > 0)
                    {
                        foreach (string disk in diskPathList)
                        {
                            VmInstance instance = new VmInstance();
                            instance.SnapId = snapId;
                            instance.IsUserSnap = bUserSnap;
                            // Add throws when a disk path is already present, for example when two
                            // checkpoints list the same file. The catch then logs it, and later
                            // checkpoints are not read.
                            diskInstance.Add(disk.ToLower(), instance);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(string.Format("Error in getting the user snapshot list for the VM {0} : Exception {1}",
                        vm.VmName, errMsg));
            }
            finally
            {
                if (searcher != null)
                {
                    searcher.Dispose();
                }
                if (VMSettings != null)
                {
                    VMSettings.Dispose();
                }
            }
        }

        /// <summary>
        /// Rebuilds vm.VmVhdMapList and appends to vm.VhdList for every VHD attached to the VM's
        /// current settings, with controller numbering and the full differencing chain of each
        /// disk. It also sets HasPassthroughDisks and HasSharedDisks. With ignoreDiskInfo true,
        /// GetVhdInfo is skipped, so sizes are 0, ids stay empty and no parent chain is walked.
        /// Errors are logged, and the lists keep whatever was added before the failure.
        /// </summary>
        public void GetVhdList(HypervVm vm, string nsName, bool ignoreDiskInfo = false)
        {
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection VMSettings = null;
            // The map list starts empty on every call, while vm.VhdList is only appended to, so
            // calling this twice on one VM repeats VhdList entries.
            vm.VmVhdMapList = new List<VhdMap>();
            try
            {
                vm.HasSharedDisks = false;
                Logging.LogCreate().Info(string.Format("Get the VHD list for the VM {0}",
                  vm.VmName));
                if (scope == null)
                {
                    scope = GetWmiConnection(nsName);
                }
                // Msvm_SettingsDefineState links the VM to its current (active) settings, as
                // opposed to checkpoint settings.
                string kvpVerString = "ASSOCIATORS OF {" + vm.Path + "} " +
                    " WHERE ResultClass = Msvm_VirtualSystemSettingData" +
                    " AssocClass=Msvm_SettingsDefineState";

                ObjectQuery q = new ObjectQuery(kvpVerString);

                searcher = new ManagementObjectSearcher(scope, q);
                VMSettings = searcher.Get();

                string path = null;
                foreach (ManagementObject vmSettings in VMSettings)
                {
                    // Only the first result is used. If there is none, path stays null and the
                    // later queries fail into the catch below.
                    path = vmSettings["__PATH"].ToString();
                    break;
                }

                // A pass-through disk only sets a flag with a warning; the VHD listing continues.
                if (DetectPassthroughDisks(path,nsName))
                {
                    Logging.LogCreate().Warn(string.Format("The VM '{0}' has pass-through disks.",vm.VmName));
                    vm.HasPassthroughDisks = true;
                }

                // The same settings path now selects the storage allocations, whose HostResource
                // arrays hold the VHD file paths.
                kvpVerString = "ASSOCIATORS OF {" + path + "} " +
                " WHERE ResultClass = Msvm_StorageAllocationSettingData " +
                " AssocClass=Msvm_VirtualSystemSettingDataComponent";

                q = new ObjectQuery(kvpVerString);

                // The first searcher and collection are disposed before they are replaced. The
                // finally block disposes the second pair.
                VMSettings.Dispose();
                searcher.Dispose();
                searcher = new ManagementObjectSearcher(scope, q);
                VMSettings = searcher.Get();

                //Store the buses in the following dictionary with bus key and controller value as inner dictionary
                Dictionary<ushort, Dictionary<String, ushort>> diskControllers = new Dictionary<ushort, Dictionary<String, ushort>>();
                // Declared outside the loop, so an allocation with no ResourceSubType is judged by
                // the previous allocation's subtype.
                string storageTypeFound = null;
                foreach (ManagementObject vmSettings in VMSettings)
                {
                    if (vmSettings["ResourceSubType"] != null)
                    {
                        storageTypeFound = vmSettings["ResourceSubType"].ToString();
                    }

                    if (storageTypeFound == "Microsoft:Hyper-V:Virtual Hard Disk")
                    {
                        // isWindows2k12R2OrLater accepts only major 6, and isWindows2k16OrLater
                        // only major 10, so both are needed to cover 6.3 and 10.x hosts. Each call
                        // runs a Win32_OperatingSystem query, and this happens once per VHD
                        // allocation.
                        if (isWindows2k12R2OrLater() || isWindows2k16OrLater())
                        {
                            bool sharedReservationSupport = (bool)vmSettings["PersistentReservationsSupported"];
                            if (sharedReservationSupport)
                            {
                                vm.HasSharedDisks = true;
                                Logging.LogCreate().Warn(string.Format("The VM '{0}' has shared VHDX which will not be protected with image level backup", vm.VmName));
                            }
                        }
                        // Parent is the object path of the drive this VHD is inserted in. The same
                        // path is used both for diskId and for the controller lookup below.
                        string parent = vmSettings["Parent"].ToString();
                        string diskId = string.Empty;
                        // Splitting on double quotes separates the key values of the WMI object
                        // path. The segment that contains "Microsoft:" plus the VM GUID is the
                        // drive's InstanceID, kept as diskId. If no segment matches, diskId stays
                        // empty.
                        string[] parentStrings = parent.Split('\"');

                        foreach (string parentStr in parentStrings)
                        {
                            string guestIdStr = "Microsoft:" + vm.VmGuidName;
                            if (parentStr.Contains(guestIdStr))
                            {
                                diskId = parentStr;
                                break;
                            }
                        }

                        string controllerPath;
                        ushort controllerType;
                        string controllerDescription;
                        string controllerAddress;

                        // Throws on a WMI error, which ends this VM's listing through the outer
                        // catch.
                        GetVhdControllerInfo(scope, parent, out controllerPath, out controllerType, out controllerDescription, out controllerAddress);

                        string controllerNumberString;
                        // Controllers are numbered separately for each ResourceType, in the order
                        // they are first seen, starting at 0. Example with one controller type:
                        // paths a, b, a give numbers 0, 1 and 0 again.
                        if (diskControllers.ContainsKey(controllerType))
                        {
                            //Check if this a new controller
                            Dictionary<String, ushort> controllersPerBus = diskControllers[controllerType];
                            if (controllersPerBus.ContainsKey(controllerPath))
                            {
                                controllerNumberString = controllersPerBus[controllerPath].ToString();
                            }
                            else
                            {
                                // The next number is the count of controllers of this type already
                                // seen, so numbers have no gaps within a type.
                                int busCounter = controllersPerBus.Count;
                                controllersPerBus.Add(controllerPath, (ushort)(busCounter));
                                controllerNumberString = busCounter.ToString();
                            }
                        }
                        else
                        {
                            //New Controller bus Type present
                            Dictionary<String, ushort> controllersPerBus = new Dictionary<String, ushort>(StringComparer.InvariantCultureIgnoreCase);
                            controllersPerBus.Add(controllerPath, (ushort)0);

                            // push it in to our dictionary                                       
                            diskControllers.Add(controllerType, controllersPerBus);
                            controllerNumberString = "0";
                        }

                        // One drive can list more than one path here; each path is handled as its
                        // own top-level VHD.
                        String[] inst_paths = (String[])vmSettings["HostResource"];

                        Dictionary<string, VmInstance> userSnapDiskMap = new Dictionary<string, VmInstance>(StringComparer.InvariantCultureIgnoreCase);
                        // Rebuilt for every VHD allocation, so the checkpoint query runs once per
                        // attached disk.
                        GetUserSnapDisk(vm, nsName, ref userSnapDiskMap);
                        // Local to this allocation, so the duplicate check below spans only the
                        // paths of one drive and not the whole VM.
                        Dictionary<String, VhdInfo> vhdList = new Dictionary<String, VhdInfo>(StringComparer.InvariantCultureIgnoreCase);
                        foreach (string disk in inst_paths)
                        {
                            if (!vhdList.ContainsKey(disk))
                            {
                                Logging.LogCreate().Info(string.Format("Get the size of the VHD {0} of the VM {1}",
                                    disk, vm.VmName));
                                string parentPath = string.Empty;
                                string id = string.Empty;
                                string uniqueId = string.Empty;
                                ulong size = 0;
                                bool isUserSnap = false;
                                string snapId = String.Empty;
                                if (userSnapDiskMap.ContainsKey(disk.ToLower()))
                                {
                                    isUserSnap = userSnapDiskMap[disk.ToLower()].IsUserSnap;
                                    snapId = userSnapDiskMap[disk.ToLower()].SnapId;
                                }

                                // Skipping GetVhdInfo leaves parentPath as string.Empty, so the
                                // chain loop below does not run.
                                if (!ignoreDiskInfo)
                                {
                                    GetVhdInfo(disk, out parentPath, out size, out id, out uniqueId, scope);
                                }

                                // The VhdInfo gets the controller data, and this same object goes
                                // into vm.VhdList.
                                VhdInfo vhdInfo = new VhdInfo(disk, size, id, uniqueId);

                                vhdInfo.SnapId = snapId;
                                vhdInfo.IsUserSnap = isUserSnap;

                                vhdInfo.SetVhdControllerInfo(controllerNumberString, controllerDescription, controllerAddress);

                                vhdList.Add(disk, vhdInfo);

                                // The top-level map entry carries diskId and the controller data.
                                // Chain entries added below get an empty diskId and no controller
                                // data.
                                VhdMap vhdMap = new VhdMap(disk, id, uniqueId, size, parentPath, diskId);
                                vhdMap.SetControllerInfo(controllerNumberString, controllerDescription, controllerAddress);
                                vhdMap.IsUserSnap = isUserSnap;
                                vhdMap.SnapId = snapId;
                                vm.VmVhdMapList.Add(vhdMap);
                                // continue getting each parent
                                while ((parentPath != null) && (parentPath != string.Empty))
                                {
                                    // Each pass feeds the previous disk's parent back into
                                    // GetVhdInfo, until a disk reports no parent or the lookup
                                    // fails. Example: child.avhdx with parent base.vhdx adds child
                                    // (Parent base.vhdx) and then base (Parent null).
                                    path = parentPath;
                                    parentPath = null;
                                    id = null;
                                    uniqueId = null;
                                    size = 0;
                                    snapId = String.Empty;
                                    isUserSnap = false;
                                    if (!ignoreDiskInfo)
                                    {
                                        GetVhdInfo(path, out parentPath, out size, out id, out uniqueId, scope);
                                    }

                                    if (userSnapDiskMap.ContainsKey(path.ToLower()))
                                    {
                                        isUserSnap = userSnapDiskMap[path.ToLower()].IsUserSnap;
                                        snapId = userSnapDiskMap[path.ToLower()].SnapId;
                                    }

                                    // Parent disks are added only to the local vhdList and never
                                    // to vm.VhdList, so vm.VhdList holds just the disks attached
                                    // to drives.
                                    if (!vhdList.ContainsKey(path))
                                    {
                                        VhdInfo parentVhdInfo = new VhdInfo(path, size, id, uniqueId);
                                        parentVhdInfo.IsUserSnap = isUserSnap;
                                        parentVhdInfo.SnapId = snapId;
                                        vhdList.Add(path, parentVhdInfo);
                                    }

                                    // A map entry is added for each chain link even when the same
                                    // parent is shared with another disk, so shared bases can
                                    // appear in VmVhdMapList more than once.
                                    VhdMap vhdMapChild = new VhdMap(path, id, uniqueId, size, parentPath, "");
                                    vhdMapChild.SnapId = snapId;
                                    vhdMapChild.IsUserSnap = isUserSnap;
                                    vm.VmVhdMapList.Add(vhdMapChild);
                                }
                                // VhdList is created lazily. Like VmVhdMapList, it keeps appending
                                // across calls.
                                if (vm.VhdList == null)
                                {
                                    vm.VhdList = new List<VhdInfo>();
                                }

                                vm.VhdList.Add(vhdInfo);
                            }
                            else
                            {
                                // A repeated path within one drive adds the same VhdInfo object to
                                // vm.VhdList a second time.
                                vm.VhdList.Add(vhdList[disk]);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Controller lookup failures and WMI errors end the listing for this VM. Entries
                // already added stay in both lists.
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(string.Format("Error in getting the VHD list for the VM {0} : Exception {1}",
                        vm.VmName, errMsg));
            }
            finally
            {
                if (searcher != null)
                {
                    searcher.Dispose();
                }
                if (VMSettings != null)
                {
                    VMSettings.Dispose();
                }
            }
        }

        /// <summary>
        /// Same discovery as GetVhdList, but it records only the attached VHD files in vm.VhdList,
        /// with controller fields set to null. It does not touch VmVhdMapList, walk parent chains
        /// or number controllers. The namespace is built from vm.OwnerNodeName rather than passed
        /// in, although an existing scope is still reused.
        /// </summary>
        public void GetVhdFileListOnly(HypervVm vm, bool ignoreDiskInfo = false)
        {
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection VMSettings = null;
            // Example: OwnerNodeName "HV01" gives "\\HV01\root\virtualization\v2". This is used
            // for the GetUserSnapDisk and DetectPassthroughDisks calls, even when scope was
            // already set by another node.
            string nsName = @"\\" + vm.OwnerNodeName + VirtualizationNameSpaceV2;
           
            try
            {
                vm.HasSharedDisks = false;
               
                Logging.LogCreate().Info(string.Format("Get the VHD list for the VM {0}",
                  vm.VmName));
                if (scope == null)
                {
                    scope = GetWmiConnection(nsName);
                }
                // Same two-step association as in GetVhdList: first the current settings object,
                // then its storage allocations.
                string kvpVerString = "ASSOCIATORS OF {" + vm.Path + "} " +
                    " WHERE ResultClass = Msvm_VirtualSystemSettingData" +
                    " AssocClass=Msvm_SettingsDefineState";

                ObjectQuery q = new ObjectQuery(kvpVerString);

                searcher = new ManagementObjectSearcher(scope, q);
                VMSettings = searcher.Get();

                string path = null;
                foreach (ManagementObject vmSettings in VMSettings)
                {
                    path = vmSettings["__PATH"].ToString();
                    break;
                }

                if (DetectPassthroughDisks(path,nsName))
                {
                    Logging.LogCreate().Warn(string.Format("The VM '{0}' has pass-through disks.",vm.VmName));
                    vm.HasPassthroughDisks = true;
                }

                kvpVerString = "ASSOCIATORS OF {" + path + "} " +
                " WHERE ResultClass = Msvm_StorageAllocationSettingData " +
                " AssocClass=Msvm_VirtualSystemSettingDataComponent";

                q = new ObjectQuery(kvpVerString);

                VMSettings.Dispose();
                searcher.Dispose();
                searcher = new ManagementObjectSearcher(scope, q);
                VMSettings = searcher.Get();

                string storageTypeFound = null;
                foreach (ManagementObject vmSettings in VMSettings)
                {
                    if (vmSettings["ResourceSubType"] != null)
                    {
                        storageTypeFound = vmSettings["ResourceSubType"].ToString();
                    }

                    if (storageTypeFound == "Microsoft:Hyper-V:Virtual Hard Disk")
                    {
                        if (isWindows2k12R2OrLater() || isWindows2k16OrLater()) 
                        {
                            bool sharedReservationSupport = (bool)vmSettings["PersistentReservationsSupported"];
                            if (sharedReservationSupport)
                            {
                                vm.HasSharedDisks = true;
                                Logging.LogCreate().Warn(string.Format("The VM '{0}' has shared VHDX which will not be protected with image level backup",vm.VmName));
                            }
                        }
                        string parent = vmSettings["Parent"].ToString();
                        string diskId = string.Empty;
                        string[] parentStrings = parent.Split('\"');

                        foreach (string parentStr in parentStrings)
                        {
                            string guestIdStr = "Microsoft:" + vm.VmGuidName;
                            if (parentStr.Contains(guestIdStr))
                            {
                                diskId = parentStr;
                                break;
                            }
                        }


                        String[] inst_paths = (String[])vmSettings["HostResource"];

                        // Built once per VHD allocation, so every drive triggers its own
                        // checkpoint query.
                        Dictionary<string, VmInstance> userSnapDiskMap = new Dictionary<string, VmInstance>(StringComparer.InvariantCultureIgnoreCase);
                        GetUserSnapDisk(vm, nsName, ref userSnapDiskMap);
                        Dictionary<String, VhdInfo> vhdList = new Dictionary<String, VhdInfo>(StringComparer.InvariantCultureIgnoreCase);
                        foreach (string disk in inst_paths)
                        {
                            if (!vhdList.ContainsKey(disk))
                            {
                                Logging.LogCreate().Info(string.Format("Get the size of the VHD {0} of the VM {1}",
                                    disk, vm.VmName));
                                string parentPath = string.Empty;
                                string id = string.Empty;
                                string uniqueId = string.Empty;
                                ulong size = 0;
                                bool isUserSnap = false;
                                string snapId = String.Empty;
                                if (userSnapDiskMap.ContainsKey(disk.ToLower()))
                                {
                                    isUserSnap = userSnapDiskMap[disk.ToLower()].IsUserSnap;
                                    snapId = userSnapDiskMap[disk.ToLower()].SnapId;
                                }

                                if (!ignoreDiskInfo)
                                {
                                    GetVhdInfo(disk, out parentPath, out size, out id, out uniqueId, scope);
                                }

                                VhdInfo vhdInfo = new VhdInfo(disk, size, id, uniqueId);

                                vhdInfo.SnapId = snapId;
                                vhdInfo.IsUserSnap = isUserSnap;

                                vhdList.Add(disk, vhdInfo);
                                if (vm.VhdList == null)
                                {
                                    vm.VhdList = new List<VhdInfo>();
                                }

                                // Not needed 
                                vhdInfo.VhdControllerNumber = null;
                                vhdInfo.VhdControllerType = null;
                                vhdInfo.VhdControllerAddress = null;
                                vm.VhdList.Add(vhdInfo);
                            }
                            else
                            {
                                vm.VhdList.Add(vhdList[disk]);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(string.Format("Error in getting the VHD list for the VM {0} : Exception {1}",
                        vm.VmName, errMsg));
            }
            finally
            {
                if (searcher != null)
                {
                    searcher.Dispose();
                }
                if (VMSettings != null)
                {
                    VMSettings.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the __PATH of the VM whose Name equals vm.VmGuidName on its owner node, or ""
        /// when no accepted match exists. It always reconnects the shared scope to that node. Outer
        /// failures are rethrown with the method name prefixed.
        /// </summary>
        public string QueryVmsBasicPathOnly(HypervVm vm)
        {
            string vmPath = "";
            try
            {
                Logging.LogCreate().Info("Start getting the basic of the VMs");
                string nsName = @"\\" + vm.OwnerNodeName + VirtualizationNameSpaceV2;
                scope = GetWmiConnection(nsName);
                // The GUID is wrapped in double quotes, which WQL accepts as string delimiters
                // just as it does single quotes.
                String vmSpecQueryString = "Select * From Msvm_ComputerSystem where InstallDate !=NULL AND " +
                    "Name=\"" + vm.VmGuidName + "\"";

                ObjectQuery q = new ObjectQuery(vmSpecQueryString);
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, q))
                using (ManagementObjectCollection cVMInstances = s.Get())
                {
                    Logging.LogCreate().Debug(String.Format("Local OS is {0}", WinClusterSvc.ConfigData.LocalOS));
                    foreach (ManagementObject vm1 in cVMInstances)
                    {
                        // Accepts either the literal description or the entry for the local OS in
                        // WMIStringDictionary. The dictionary is consulted only when the literal
                        // does not match, and an absent LocalOS key throws into the outer catch.
                        if (((vm1["Description"].ToString() == "Microsoft Virtual Machine") ||
                                    (vm1["Description"].ToString() == WinClusterSvc.ConfigData.WMIStringDictionary[WinClusterSvc.ConfigData.LocalOS])))
                        {
                            try
                            {
                                // If several records matched, the last one's path would win, since
                                // the loop does not break.
                                vmPath = vm1["__PATH"].ToString();
                            }
                            catch (Exception e)
                            {
                                Logging.LogCreate().Error(String.Format("Failed to get the VM info: Excpetion '{0}'", e.Message));
                            }
                        }
                        else
                        {
                            Logging.LogCreate().Debug(string.Format("Missing Description property '{0}' for Local OS '{1}'",
                                vm1["Description"].ToString(),
                                WinClusterSvc.ConfigData.LocalOS));
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // The log line drops the method-name prefix that the rethrown message carries.
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + error.Message;
                Logging.LogCreate().Error(String.Format("Failed to get the VM info: Excpetion '{0}'", error.Message));
                throw new Exception(errMsg);

            }

            return vmPath;
        }

        /// <summary>
        /// Rebuilds vm.VmVhdMapList from the current vm.VhdList by calling GetVhdInfo on
        /// scopeForVhdInfo, which may differ from the shared scope. Controller data and
        /// DiskInstanceId are copied over from the old map first. Each rebuilt top-level entry gets
        /// those saved values back, and parent-chain entries are rebuilt without them.
        /// RecalculateVhdInfoAndRctId calls this before GetRctIds, which depends on DiskInstanceId
        /// being present.
        /// </summary>
        private void GetRecalculatedVhdInfo(HypervVm vm, string nsName, ManagementScope scopeForVhdInfo)
        {
            try
            {
                // Save the proper controller info into tempList
                List<VhdMap> tempList = new List<VhdMap>();
                // Only map entries whose Child matches a VhdList path, ignoring case, are saved,
                // so old parent-chain entries contribute nothing. The saved Child is lowercased.
                foreach (VhdInfo tempDiskInfo in vm.VhdList)
                {
                    string diskPath = tempDiskInfo.VhdFilePath;
                    int mapIndex = vm.VmVhdMapList.FindIndex(diskMap => diskMap.Child.ToLower() == diskPath.ToLower());
                    if (mapIndex > -1)
                    {
                        VhdMap diskMapItem = new VhdMap();
                        diskMapItem.Child = diskPath.ToLower();
                        diskMapItem.VhdControllerAddress = vm.VmVhdMapList[mapIndex].VhdControllerAddress;
                        diskMapItem.VhdControllerNumber = vm.VmVhdMapList[mapIndex].VhdControllerNumber;
                        diskMapItem.VhdControllerType = vm.VmVhdMapList[mapIndex].VhdControllerType;
                        diskMapItem.DiskInstanceId = vm.VmVhdMapList[mapIndex].DiskInstanceId;
                        tempList.Add(diskMapItem);
                    }
                }
                // Easier to clear the existing replace with local values
                vm.VmVhdMapList.Clear();
                // The old list is already cleared at this point. A failure below leaves
                // VmVhdMapList partly rebuilt or empty.
                Logging.LogCreate().Info(string.Format("Get the VHD info for the VM {0}",
                            vm.VmName));
                string path = null;
                Dictionary<string, VmInstance> userSnapDiskMap = new Dictionary<string, VmInstance>(StringComparer.InvariantCultureIgnoreCase);
                GetUserSnapDisk(vm, nsName, ref userSnapDiskMap);
                foreach (VhdInfo diskInfo in vm.VhdList)
                {
                    string parentPath = string.Empty;
                    string id = string.Empty;
                    string uniqueId = string.Empty;
                    UInt64 size = 0;
                    bool isUserSnap = false;
                    string snapId = String.Empty;
                    // Unlike GetVhdList, there is no ignoreDiskInfo switch here, so sizes, ids and
                    // the parent chain are always read.
                    GetVhdInfo(diskInfo.VhdFilePath, out parentPath, out size, out id, out uniqueId, scopeForVhdInfo);
                    if (userSnapDiskMap.ContainsKey(diskInfo.VhdFilePath.ToLower()))
                    {
                        isUserSnap = userSnapDiskMap[diskInfo.VhdFilePath.ToLower()].IsUserSnap;
                        snapId = userSnapDiskMap[diskInfo.VhdFilePath.ToLower()].SnapId;
                    }

                    VhdMap vhdMap = new VhdMap(diskInfo.VhdFilePath, id, uniqueId, size, parentPath, "");
                    vhdMap.IsUserSnap = isUserSnap;
                    // SnapId is set only for realized checkpoints, so other checkpoint disks keep
                    // the VhdMap's default SnapId.
                    if (isUserSnap)
                    {
                        vhdMap.SnapId = snapId;
                    }
                    // Finds the saved controller data for this disk by a case-insensitive path
                    // match against the list built above.
                    int diskMapParentIndex = tempList.FindIndex(vhdItem => vhdItem.Child.ToLower() == diskInfo.VhdFilePath.ToLower());

                    if (diskMapParentIndex > -1)
                    {
                        vhdMap.SetControllerInfo(tempList[diskMapParentIndex].VhdControllerNumber,
                            tempList[diskMapParentIndex].VhdControllerType,
                            tempList[diskMapParentIndex].VhdControllerAddress);
                        // We need the unique Disk Id to help in failover case at restore.
                        vhdMap.DiskInstanceId = tempList[diskMapParentIndex].DiskInstanceId;
                    }

                    vm.VmVhdMapList.Add(vhdMap);
                    // continue getting each parent
                    while ((parentPath != null) && (parentPath != string.Empty))
                    {
                        // Same parent walk as in GetVhdList, with the same stop rule: a null or
                        // empty parentPath from GetVhdInfo.
                        path = parentPath;
                        parentPath = null;
                        id = null;
                        uniqueId = null;
                        snapId = String.Empty;
                        isUserSnap = false;
                        size = 0;
                        GetVhdInfo(path, out parentPath, out size, out id, out uniqueId, scopeForVhdInfo);
                        if (userSnapDiskMap.ContainsKey(path.ToLower()))
                        {
                            isUserSnap = userSnapDiskMap[path.ToLower()].IsUserSnap;
                            snapId = userSnapDiskMap[path.ToLower()].SnapId;
                        }
                        VhdMap vhdMapChild = new VhdMap(path, id, uniqueId, size, parentPath, "");
                        vhdMapChild.SnapId = snapId;
                        vhdMapChild.IsUserSnap = isUserSnap;
                        vm.VmVhdMapList.Add(vhdMapChild);
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged only, so RecalculateVhdInfoAndRctId goes on to the RCT id
                // step even after a failed rebuild.
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(string.Format("Error in getting the VHD list for the VM {0} : Exception {1}",
                        vm.VmName, errMsg));
            }
        }

        /// <summary>
        /// Rewrites each RCT map key from a virtual disk identifier to the UniqueID of the VhdMap
        /// entry whose DiskInstanceId contains that identifier. Keys with no matching disk are
        /// logged and left unchanged. GetRCTExtents later looks entries up by UniqueID, so an
        /// unmatched key is effectively skipped there.
        /// </summary>
        public void updateRctDiskIdMap(ref List<StringToStringMapEntry> diskInstanceRctIdMap, HypervVm vm)
        {
            for (int i = 0; i < diskInstanceRctIdMap.Count; i++)
            {
                // DiskInstanceId was cut out of a WMI object path, where a backslash inside a key
                // value is written as two backslashes. Doubling the backslashes here makes the
                // identifier comparable with that form.
                string temp = diskInstanceRctIdMap[i].Key.Replace(@"\", @"\\");
                // Drops the final character, so the match ignores the identifier's last character.
                // Example: "X\Y\Z" becomes "X\\Y\\Z" and then "X\\Y\\". An empty key makes
                // Substring throw, which GetRctIds' catch logs.
                temp = temp.Substring(0, (temp.Length - 1));

                // A containment test, not equality: the first map entry whose DiskInstanceId
                // includes the trimmed identifier is taken.
                var diskIndex = vm.VmVhdMapList.FindIndex((diskMap) => { return diskMap.DiskInstanceId.Contains(temp); });
                if (diskIndex > -1)
                {
                    Logging.LogCreate().Info(String.Format("Disk corresponding to RCT Identifier {0} found: {1}", diskInstanceRctIdMap[i].Key, vm.VmVhdMapList[diskIndex].Child));
                    // The entry object is changed in place, so the list that GetRctIds then
                    // assigns to vm.RctIdsMap already holds the new keys.
                    diskInstanceRctIdMap[i].Key = vm.VmVhdMapList[diskIndex].UniqueID;
                }
                else
                {
                    Logging.LogCreate().Info(String.Format("No disk found corresponding to RCT Disk Indentifier ID {0}", diskInstanceRctIdMap[i].Key));
                }
            }
        }

        /// <summary>
        /// Get the os version of this proxy.
        /// </summary>
        public void getWindowsVersion(out int osMajor, out int osMinor, out bool ret)
        {
            // Sets osMajor and osMinor from the first two dot-separated parts of
            // Win32_OperatingSystem.Version on the machine this runs on, and sets ret true only
            // when both parts were present. Each call opens its own root\CIMV2 connection and runs
            // a query. Example: "10.0.17763" → 10 and 0; "6.3.9600" → 6 and 3.
            ret = false;
            osMajor = 0;
            osMinor = 0;
            try
            {
                // This namespace has no server part, so the local machine is queried, not a
                // cluster node.
                ManagementScope scopeOs = GetWmiConnection(@"root\CIMV2");
                
                if (scopeOs != null)
                {
                    string verString = "select * from win32_operatingsystem";
                    ObjectQuery q = new ObjectQuery(verString);
                    string osVersion = string.Empty;
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher(scopeOs, q))
                    using (ManagementObjectCollection os = s.Get())
                    foreach (ManagementObject image in os)
                    {
                        // Only the first operating-system record is read.
                        osVersion = image["Version"].ToString();
                        break;
                    }
                    {
                        char[] delim = { '.' };
                        string[] osVersions = null;

                        if ((osVersion != null) || (osVersion != string.Empty))
                        {
                            // RemoveEmptyEntries drops the empty parts that doubled or trailing
                            // dots would create.
                            osVersions = osVersion.Split(delim, StringSplitOptions.RemoveEmptyEntries);
                        }
                        else
                        {
                            throw new Exception("Failed to get the os version.");
                        }

                        // Fewer than two parts, for example an empty version string, fails with
                        // ret false through the catch.
                        if ((osVersions != null) && (osVersions.Length >= 2))
                        {
                            // TryParse writes 0 when a part is not numeric, and ret is still set
                            // to true in that case.
                            int.TryParse(osVersions[0], out osMajor);
                            int.TryParse(osVersions[1], out osMinor);
                        }
                        else
                        {
                            throw new Exception("Failed to parse the os version info.");
                        }
                        ret = true;
                    }
                }
                else
                {
                    ret = false;
                    Logging.LogCreate().Debug("Failed to connect with root\\CIMV2 namespace.");
                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Error in getting the OS Version info- Exception {0}",
                  e.Message));
                ret = false;
            }
        }

        /// <summary>
        /// Check if this is windows 2016.
        /// </summary>
        public bool isWindows2k16OrLater()
        {
            // Each call runs a fresh WMI query through getWindowsVersion, so callers that test the
            // version in a loop query it every time.
            bool ret;
            int major, minor;
            getWindowsVersion(out major, out minor, out ret);
            if (ret)
            {
                // Any major version 10 passes. 2016 and 2019 hosts both report 10.0; only the
                // 2019 check also compares the build number.
                if ((major == 10) && (minor >= 0))
                {
                    Logging.LogCreate().Info("OS is Windows 2016.");
                }
                else
                {
                    Logging.LogCreate().Debug("OS is not Windows 2016.");
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Like isWindows2k16OrLater, but it also requires a build of at least 17763. The build is
        /// read from OS.Version.Build, not from the WMI version string.
        /// </summary>
        public bool isWindows2k19OrLater()
        {
            bool ret;
            int major, minor;
            getWindowsVersion(out major, out minor, out ret);
            if (ret)
            {
                // Windows Server 2019 is build 17763 of version 10.0.
                if ((major == 10) && (minor >= 0) && (OS.Version.Build >= 17763))
                {
                    Logging.LogCreate().Info("OS is Windows 2019.");
                }
                else
                {
                    Logging.LogCreate().Debug("OS is not Windows 2019.");
                    ret = false;
                }
            }

            return ret;
        }
        /// <summary>
        /// Check if this is windows 2012 R2.
        /// </summary>
        public bool isWindows2k12R2OrLater()
        {
            // Only major version 6 with minor 3 or higher passes, so a 10.0 host returns false
            // here.
            bool ret;
            int major, minor;
            getWindowsVersion(out major, out minor, out ret);
            if (ret)
            {
                // Example: 6.3 → true; 6.2 → false; 10.0 → false.
                if ((major == 6) && (minor >= 3))
                {
                    Logging.LogCreate().Info("OS is Windows 2012 R2.");
                }
                else
                {
                    Logging.LogCreate().Debug("OS is not Windows 2012 R2.");
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Check if this is windows 2012.
        /// </summary>
        public bool isWindows2k12OrLater()
        {
            // Only major 6 with minor 2 or higher passes; 6.2 and 6.3 return true, and 10.0
            // returns false.
            bool ret;
            int major, minor;
            getWindowsVersion(out major, out minor, out ret);
            if (ret)
            {
                if ((major == 6) && (minor >= 2))
                {
                    Logging.LogCreate().Info("OS is Windows 2012.");
                }
                else
                {
                    Logging.LogCreate().Debug("OS is not Windows 2012.");
                    ret = false;
                }
            }

            return ret;
        }
        

        /// <summary>
        /// Turns a list of target VMs into VMs ready for backup. The cluster provider resolves the
        /// list, the VMs are grouped by owner node, QueryVmsFull loads each node's VMs, and then
        /// every loaded VM gets IncrementalBackupEnabled set to enableIncremental and its
        /// configuration file path refreshed. Per-VM failures in the last step are only logged, so
        /// a VM stays in the result even when its flag could not be set. Other failures are
        /// rethrown with the method name prefixed.
        /// </summary>
        public List<HypervVm> PrepareVmsForBackup(string clusterName, List<HypervVm> targetVmList, bool enableIncremental, bool skipSavedStateData)
        {
            Logging.LogCreate().Debug(string.Format("===> PrepareVmsForBackup"));

            List<HypervVm> readyVms = new List<HypervVm>();

            try
            {
                RENRILIO.FENDABEX.WMI.MSCluster.ClusterDataProvider cdp = new RENRILIO.FENDABEX.WMI.MSCluster.ClusterDataProvider();

                Logging.LogCreate().Debug("Get all the virtual machine cluster groups");

                // An empty list is only logged here. The message indicates that the cluster
                // provider call below then fills in all VMs.
                if (targetVmList.Count == 0)
                {
                    Logging.LogCreate().Info(String.Format("Prepare all the VMs to backup 'All HyperV Data'"));
                }
                // Passed by ref, so the cluster provider may fill or replace the caller's list.
                // The grouping below uses whatever it returns.
                cdp.GetClusterVMs(clusterName, ref targetVmList);

                Dictionary<string, List<HypervVm>> Vms = new Dictionary<string, List<HypervVm>>(StringComparer.InvariantCultureIgnoreCase);
                foreach (HypervVm vm in targetVmList)
                {
                    // VMs without an owner node cannot be queried on any node and are left out.
                    if (vm.OwnerNodeName.Length == 0)
                    {
                        Logging.LogCreate().Warn(String.Format("Ignoring VM {0} as it could not be found in the cluster", vm.VmName));
                        continue;
                    }
                    // Grouping ignores case, so "HV01" and "hv01" end up in the same node bucket.
                    if (Vms.ContainsKey(vm.OwnerNodeName))
                    {
                        Vms[vm.OwnerNodeName].Add(vm);
                    }
                    else
                    {
                        List<HypervVm> new_list = new List<HypervVm>();
                        new_list.Add(vm);

                        Vms.Add(vm.OwnerNodeName, new_list);
                    }
                }

                // One QueryVmsFull per node. Each one reconnects the shared scope to that node, so
                // nodes are processed one after another.
                foreach (string nodeName in Vms.Keys)
                {
                    Logging.LogCreate().Info(String.Format("Get the detail info from node {0} for the target VMs.", nodeName));
                    string nsName = @"\\" + nodeName + VirtualizationNameSpaceV2;

                    List<HypervVm> targets = QueryVmsFull(nsName, Vms[nodeName], skipSavedStateData);
                    readyVms.AddRange(targets);
                }

                // readyVms contains only VMs that QueryVmsBasic found on their owner node; targets
                // it could not find were dropped.
                foreach (HypervVm vm in readyVms)
                {
                    Logging.LogCreate().Info(String.Format("Set the IncrementalBackupEnabled flag for the VM {0}", vm.VmName));
                    string nsName = @"\\" + vm.OwnerNodeName + VirtualizationNameSpaceV2;
                    // The 1000 passed as waitTime is not what decides success: SetIncrementalFlag
                    // checks asynchronous results through WmiUtilities.ValidateOutput.
                    if (!SetIncrementalFlag(nsName, vm, enableIncremental, 1000))
                    {
                        Logging.LogCreate().Warn(String.Format("Failed to set the flag for the VM {0}", vm.VmName));
                    }

                    // QueryVmsFull already set ConfigXmlFile once. This call repeats the lookup
                    // against the owner node's namespace.
                    if (!GetConfigFileInfo(nsName, vm, skipSavedStateData))
                    {
                        Logging.LogCreate().Error(String.Format("Failed to get configuration file for {0}", vm.VmName));
                    }
                }
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(errMsg);
                throw new Exception(errMsg);
            }

            Logging.LogCreate().Debug(String.Format("<=== PrepareVmsForBackup returns {0} VMs", readyVms.Count));

            return readyVms;
        }


        /// <summary>
        /// Replaces targetVmList with the cluster's VMs from GetClusterVMsForBrowse, filtered by
        /// filterType and grouped by owner node. When nodeName is given, only that node's VMs are
        /// returned. With getdetails, each node's VMs are passed through QueryVmsFull. The incoming
        /// contents of targetVmList are discarded.
        /// </summary>
        public void GetClusterVMs(string clusterName, string nodeName, bool getdetails, VmBrowseType filterType, ref List<HypervVm> targetVmList, bool skipSavedStateData, bool getAllVMs = false)
        {
            Logging.LogCreate().Debug(string.Format("===> GetClusterVMs"));

            try
            {
                RENRILIO.FENDABEX.WMI.MSCluster.ClusterDataProvider cdp = new RENRILIO.FENDABEX.WMI.MSCluster.ClusterDataProvider();

                // This result, not the caller's list, is the source of VMs here.
                List<HypervVm> AllVMsInCluster = cdp.GetClusterVMsForBrowse(clusterName, filterType);

                Dictionary<string, List<HypervVm>> Vms = new Dictionary<string, List<HypervVm>>(StringComparer.InvariantCultureIgnoreCase);
                foreach (HypervVm vm in AllVMsInCluster)
                {
                    if (vm.OwnerNodeName.Length == 0)
                    {
                        Logging.LogCreate().Warn(String.Format("Ignoring VM {0} as it could not be found in the cluster", vm.VmName));
                        continue;
                    }
                    if (Vms.ContainsKey(vm.OwnerNodeName))
                    {
                        Vms[vm.OwnerNodeName].Add(vm);
                    }
                    else
                    {
                        List<HypervVm> new_list = new List<HypervVm>();
                        new_list.Add(vm);

                        Vms.Add(vm.OwnerNodeName, new_list);
                    }
                }

                // Cleared before anything is added, so on a later exception the caller is left
                // holding only the VMs added so far.
                targetVmList.Clear();
                if (!string.IsNullOrEmpty(nodeName))
                {
                    // The new dictionary uses the default, case-sensitive comparer. It holds only
                    // the single requested node, or nothing when that node owns none of the
                    // listed VMs.
                    Dictionary<string, List<HypervVm>> newVms = new Dictionary<string, List<HypervVm>>();
                    // The lookup in Vms ignores case, while the new dictionary stores nodeName
                    // exactly as it was passed.
                    if (Vms.ContainsKey(nodeName))
                    {
                        newVms[nodeName] = Vms[nodeName];
                    }
                    Vms = newVms;
                }
                foreach (string nodeOwner in Vms.Keys)
                {
                    List<HypervVm> targetVMs =  Vms[nodeOwner];
                    // Without details, the browse objects are returned as they came from the
                    // cluster provider. With details, QueryVmsFull returns new objects from the
                    // node and drops any VM not found there.
                    if (getdetails == true)
                    {
                        Logging.LogCreate().Info(String.Format("Get the detail info from node {0} for the target VMs.", nodeOwner));
                        string nsName = @"\\" + nodeOwner + VirtualizationNameSpaceV2;
                        targetVMs = QueryVmsFull(nsName, targetVMs, skipSavedStateData, getAllVMs);
                    }
                    targetVmList.AddRange(targetVMs);
                }
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(errMsg);
                throw new Exception(errMsg);
            }
            Logging.LogCreate().Debug(String.Format("<=== GetClusterVMs returns {0} VMs", targetVmList.Count));
        }

	
        /// <summary>
        /// Like GetClusterVMs, but the cluster's VMs are first narrowed to those whose VmGuidName
        /// appears in the incoming targetVmList, ignoring case. The returned objects are the
        /// cluster provider's objects, not the caller's. An empty incoming list yields an empty
        /// result.
        /// </summary>
        public void GetSelectedClusterVMs(string clusterName, string nodeName, bool getdetails, VmBrowseType filterType, ref List<HypervVm> targetVmList, bool skipSavedStateData, bool getAllVMs = false)
        {
            Logging.LogCreate().Debug(string.Format("===> GetSelectedClusterVMs"));

            try
            {
                RENRILIO.FENDABEX.WMI.MSCluster.ClusterDataProvider cdp = new RENRILIO.FENDABEX.WMI.MSCluster.ClusterDataProvider();

                List<HypervVm> AllVMsInCluster = cdp.GetClusterVMsForBrowse(clusterName, filterType);

                Dictionary<string, HypervVm> selectedVmsMap = new Dictionary<string, HypervVm>(StringComparer.InvariantCultureIgnoreCase);

                // An empty selection leaves the map empty, so every cluster VM is filtered out
                // below.
                if(targetVmList.Count > 0)
                {
                    foreach (HypervVm vm in targetVmList)
                    {
                        // Add throws on a duplicate GUID in the input, and the catch rethrows that
                        // as the method's failure.
                        selectedVmsMap.Add(vm.VmGuidName, vm);
                    }
                }

                List<HypervVm> SelectedVMsInCluster = new List<HypervVm>();

                // Output order follows the cluster provider's list, not the caller's selection.
                foreach (HypervVm vm in AllVMsInCluster)
                {
                    if(selectedVmsMap.ContainsKey(vm.VmGuidName))
                    {
                        SelectedVMsInCluster.Add(vm);
                    }
                }

                Dictionary<string, List<HypervVm>> Vms = new Dictionary<string, List<HypervVm>>(StringComparer.InvariantCultureIgnoreCase);
                foreach (HypervVm vm in SelectedVMsInCluster)
                {
                    if (vm.OwnerNodeName.Length == 0)
                    {
                        Logging.LogCreate().Warn(String.Format("Ignoring VM {0} as it could not be found in the cluster", vm.VmName));
                        continue;
                    }
                    if (Vms.ContainsKey(vm.OwnerNodeName))
                    {
                        Vms[vm.OwnerNodeName].Add(vm);
                    }
                    else
                    {
                        List<HypervVm> new_list = new List<HypervVm>();
                        new_list.Add(vm);

                        Vms.Add(vm.OwnerNodeName, new_list);
                    }
                }

                // As in GetClusterVMs, the caller's list is emptied before the filtered results
                // are added back.
                targetVmList.Clear();
                if (!string.IsNullOrEmpty(nodeName))
                {
                    Dictionary<string, List<HypervVm>> newVms = new Dictionary<string, List<HypervVm>>();
                    if (Vms.ContainsKey(nodeName))
                    {
                        newVms[nodeName] = Vms[nodeName];
                    }
                    Vms = newVms;
                }
                foreach (string nodeOwner in Vms.Keys)
                {
                    List<HypervVm> targetVMs =  Vms[nodeOwner];
                    if (getdetails == true)
                    {
                        Logging.LogCreate().Info(String.Format("Get the detail info from node {0} for the target VMs.", nodeOwner));
                        string nsName = @"\\" + nodeOwner + VirtualizationNameSpaceV2;
                        targetVMs = QueryVmsFull(nsName, targetVMs, skipSavedStateData, getAllVMs);
                    }
                    targetVmList.AddRange(targetVMs);
                }
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(errMsg);
                throw new Exception(errMsg);
            }
            Logging.LogCreate().Debug(String.Format("<=== GetSelectedClusterVMs returns {0} VMs", targetVmList.Count));
        }

        /// <summary>
        /// Reads IncrementalBackupEnabled into vm.EnableIncremental and returns true on success. It
        /// returns false, with the error logged, when the connection, query or read fails. Like
        /// SetIncrementalFlag, it always reconnects the shared scope to nsName.
        /// </summary>
        public bool GetIncrementalFlag(string nsName, HypervVm vm)
        {
            bool retValue = true;
            try
            {
                // Replaces the shared scope, which affects helpers that later reuse it.
                scope = GetWmiConnection(nsName);

                string instanceQuery = String.Format("Select * from {0} where ConfigurationID='{1}'", classVSSSettings, vm.VmGuidName);
                ObjectQuery qryInstance = new ObjectQuery(instanceQuery);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, qryInstance))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    ManagementObject inst = null;
                    // Only the first settings instance is read.
                    foreach (ManagementObject instance in collection)
                    {
                        inst = instance;
                        break;
                    }

                    // When no instance was found, inst is null: the using statement accepts that,
                    // but the indexer below then throws, and the method returns false.
                    using (inst)
                    {
                        vm.EnableIncremental = (bool)inst["IncrementalBackupEnabled"];
                    }
                }
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(errMsg);
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Appends one HypervVm per Msvm_ComputerSystem with an InstallDate found on the given
        /// scope, which shadows the shared field. The list is not cleared first. Unlike
        /// QueryVmsBasic, there is no Description filter, and any failure aborts the whole call
        /// with a rethrow.
        /// </summary>
        public void QueryVms(ManagementScope scope, ref List<HypervVm> targetVmList)
        {
            Logging.LogCreate().Debug("===> QueryVms");
            try
            {
                // The InstallDate filter keeps only records that have an install date; the caller
                // receives no other computer-system rows.
                ObjectQuery q = new ObjectQuery("Select * From Msvm_ComputerSystem where InstallDate !=NULL");
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, q))
                using (ManagementObjectCollection VMInstances = s.Get())
                {
                    foreach (ManagementObject vm1 in VMInstances)
                    {
                        HypervVm vm = new HypervVm();

                        vm.VmName = vm1["ElementName"].ToString();
                        vm.VmGuidName = vm1["Name"].ToString();
                        // __SERVER is the WMI system property naming the machine that answered,
                        // which is recorded as the owner node.
                        vm.OwnerNodeName = vm1["__SERVER"].ToString();
                        vm.Path = vm1["__PATH"].ToString();
                        vm.VmState = TranslateState(Convert.ToInt32(vm1["EnabledState"]));
                        Logging.LogCreate().Debug(string.Format("The VM info: Name {0}, Owner {1}",
                            vm.VmName, vm.OwnerNodeName));
                        targetVmList.Add(vm);
                    }
                }
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(String.Format("Failed to get the VM info: Excpetion '{0}'", e.Message));
                throw new Exception(errMsg);
            }

            Logging.LogCreate().Debug("<=== QueryVms");
        }

        /// <summary>
        /// Connects the shared scope to nsName and returns a HypervVm for each Msvm_ComputerSystem
        /// that passes the Description check. Name, GUID, owner node, path and state are filled in.
        /// A VM whose properties cannot be read is skipped with a log entry, while a failure of the
        /// query itself is rethrown.
        /// </summary>
        public List<HypervVm> QueryVmsBasic(string nsName, bool getAllVms = false)
        {
            List<HypervVm> vms = null;

            try
            {
                Logging.LogCreate().Info("Start getting the basic of the VMs");
                // Always reconnects, so this also resets the namespace that later helpers reuse.
                scope = GetWmiConnection(nsName);
                String vmSpecQueryString = "Select * From Msvm_ComputerSystem where InstallDate !=NULL";
                // getAllVms drops the InstallDate filter, so every computer-system record is
                // returned and judged only by the Description check.
                if (getAllVms)
                {
                    vmSpecQueryString = "Select * From Msvm_ComputerSystem";
                }

                ObjectQuery q = new ObjectQuery(vmSpecQueryString);
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, q))
                using (ManagementObjectCollection cVMInstances = s.Get())
                {
                    Logging.LogCreate().Debug(String.Format("Local OS is {0}", WinClusterSvc.ConfigData.LocalOS));
                    vms = new List<HypervVm>();
                    foreach (ManagementObject vm1 in cVMInstances)
                    {
                        // Same Description rule as QueryVmsBasicPathOnly: the literal text, or the
                        // localized entry for the local OS.
                        if (((vm1["Description"].ToString() == "Microsoft Virtual Machine") || 
                            (vm1["Description"].ToString() == WinClusterSvc.ConfigData.WMIStringDictionary[WinClusterSvc.ConfigData.LocalOS])))
                        {
                            // The per-VM try keeps one bad record from discarding the others.
                            try
                            {
                                HypervVm vm = new HypervVm();

                                vm.VmName = vm1["ElementName"].ToString();
                                vm.VmGuidName = vm1["Name"].ToString();
                                vm.OwnerNodeName = vm1["__SERVER"].ToString();
                                vm.Path = vm1["__PATH"].ToString();
                                vm.VmState = TranslateState(Convert.ToInt32(vm1["EnabledState"]));
                                Logging.LogCreate().Debug(string.Format("The VM info: Name {0}, Owner {1}",
                                    vm.VmName, vm.OwnerNodeName));
                                vms.Add(vm);
                            }
                            catch (Exception e)
                            {
                                Logging.LogCreate().Error(String.Format("Failed to get the VM info: Excpetion '{0}'", e.Message));
                            }
                        }
                        else
                        {
                            Logging.LogCreate().Debug(string.Format("Missing Description property '{0}' for Local OS '{1}'",
                                vm1["Description"].ToString(),
                                WinClusterSvc.ConfigData.LocalOS));
                        }
                    }
                }
            }
            catch (Exception error)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + error.Message;
                Logging.LogCreate().Error(String.Format("Failed to get the VM info: Excpetion '{0}'", error.Message));
                throw new Exception(errMsg);

            }

            return vms;
        }
        /// <summary>
        /// Returns the queried VM objects for the targets found on nsName, in the order of
        /// targetVms. CsvGroupName and CsvResourceName are copied onto them from the matching
        /// target. Targets not present on the node are dropped without a log entry.
        /// </summary>
        public List<HypervVm> QueryVmsBasic(List<HypervVm> targetVms, string nsName, bool getAllVms = false)
        {
            List<HypervVm> vms = new List<HypervVm>();

            try
            {
                List<HypervVm> allVms = QueryVmsBasic(nsName, getAllVms);
                // GUIDs are matched ignoring case. Two queried VMs with the same GUID would make
                // Add throw, which is rethrown as a failure.
                Dictionary<string, HypervVm> vmList = new Dictionary<string, HypervVm>(StringComparer.InvariantCultureIgnoreCase);
                foreach (HypervVm vm in allVms)
                {
                    vmList.Add(vm.VmGuidName, vm);
                }

                foreach (HypervVm target in targetVms)
                {
                    // A target listed twice adds the same queried object twice.
                    if (vmList.ContainsKey(target.VmGuidName))
                    {
                        HypervVm query = vmList[target.VmGuidName];
                        // The cluster group and resource names exist only on the caller's objects,
                        // so they are carried over to the fresh objects here.
                        query.CsvGroupName = target.CsvGroupName;
                        query.CsvResourceName = target.CsvResourceName;
                        Logging.LogCreate().Info(string.Format("Got the basic info for the target VM with Name {0}, GUID {1}, Cluster Group Name {2} ",
                            query.VmName, query.VmGuidName, query.CsvGroupName));

                        vms.Add(query);
                    }
                }
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(errMsg);
                throw new Exception(errMsg);
            }

            return vms;
        }

        /// <summary>
        /// Loads the target VMs from nsName and fills in each one's data roots, version, KVP
        /// values, VHD list, configuration file and checkpoint files, in that order. Returns the
        /// queried objects, which are not the ones passed in. Any exception escaping a step is
        /// rethrown with the method name prefixed, but most steps log their own errors and carry
        /// on.
        /// </summary>
        public List<HypervVm> QueryVmsFull(string nsName, List<HypervVm> targetVms, bool skipSavedStateData, bool getAllVms = false)
        {
            Logging.LogCreate().Debug(string.Format("===> QueryVmsFull"));

            // A null or empty input is returned as it is, null included, without querying
            // anything.
            if ((targetVms == null) || (targetVms.Count == 0))
            {
                Logging.LogCreate().Info(String.Format("Target VMs list is empty."));
                return targetVms;
            }

            List<HypervVm> vms = null;

            try
            {
                Logging.LogCreate().Info(string.Format("Get the basic info for the target VMs"));

                // Connects the shared scope to nsName; the steps below depend on that connection.
                vms = QueryVmsBasic(targetVms, nsName, getAllVms);

                foreach (HypervVm vm in vms)
                {
                    Logging.LogCreate().Info(string.Format("Get the data stores for the VM {0}",
                        vm.VmName));
                    // Also reconnects the shared scope to the same namespace.
                    GetDataStores(vm, nsName);

                    Logging.LogCreate().Info(string.Format("Get the Version for the VM {0}",
                        vm.VmName));
                    // Must come before GetVMSnapshotFiles, which reads VMVersion to decide whether
                    // any checkpoint files are collected.
                    GetVMVersion(vm, nsName);

                    Logging.LogCreate().Info(string.Format("Get the OS and FQDN info for the VM {0}",
                        vm.VmName));
                    GetKvpValues(vm, nsName);

                    Logging.LogCreate().Info(string.Format("Get the vhd info for the VM {0}",
                        vm.VmName));
                    // Called with ignoreDiskInfo false, so sizes, ids and parent chains are read.
                    GetVhdList(vm, nsName);

                    Logging.LogCreate().Info(string.Format("Get the Config File info for the VM {0}",
                        vm.VmName));
                    GetConfigFileInfo(nsName, vm, skipSavedStateData);

                    Logging.LogCreate().Info(string.Format("Get the Snapshot files for the VM {0}",
                        vm.VmName));
                    // Appends to ConfigFilesList, so running QueryVmsFull twice on the same
                    // objects would list the files twice.
                    GetVMSnapshotFiles(vm, nsName, skipSavedStateData);

                }
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(errMsg);
                throw new Exception(errMsg);
            }

            return vms;
        }

        /// <summary>
        /// A faster variant of QueryVmsFull that works on the given objects in parallel, without
        /// the basic query. Each VM's Path and CsvGroupName are built locally, one settings query
        /// reads version, roots and configuration file, and the VHD list is built without per-disk
        /// details. Returns the same list it was given, changed in place.
        /// </summary>
        public List<HypervVm> QueryVmsFullEx(string nsName, List<HypervVm> targetVms, bool skipSavedStateData, bool getAllVms = false)
        {
            Logging.LogCreate().Debug(string.Format("===> QueryVmsFullEx"));

            // Unlike QueryVmsFull, an empty or null list is an error here and is thrown, not
            // returned.
            if ((targetVms == null) || (targetVms.Count == 0))
            {
                Logging.LogCreate().Info(String.Format("Target VMs list is empty."));
                throw new Exception("Target VMs list is empty.");
            }

            try
            {
                // Iterations run concurrently and all share the scope field, which
                // GetVersionAndConfigFileInfoAndDataStores connects only while it is still null.
                // Exceptions from iterations reach the catch below as an AggregateException.
                Parallel.ForEach(targetVms, WinClusterSvc.ConfigData.ParallelOps, (vm) =>
                {
                    // The VM name is used as the cluster group name for these objects.
                    vm.CsvGroupName = vm.VmName;
                    // Builds the WMI object path by hand instead of querying it. Example: ns
                    // "\\HV01\root\virtualization\v2" and GUID G give
                    // "\\HV01\root\virtualization\v2:Msvm_ComputerSystem.CreationClassName="Msvm_ComputerSystem",Name="G"".
                    // This path anchors the ASSOCIATORS OF queries in the later steps.
                    vm.Path = String.Format("{0}:Msvm_ComputerSystem.CreationClassName=\"Msvm_ComputerSystem\",Name=\"{1}\"",
                        nsName, vm.VmGuidName);

                    Logging.LogCreate().Info(string.Format("Get the Version, Config File info And Data Stores for the VM {0}",
                    vm.VmName));
                    // Comes first because GetVMSnapshotFiles needs the VMVersion it sets.
                    GetVersionAndConfigFileInfoAndDataStores(nsName, vm, skipSavedStateData);

                    Logging.LogCreate().Info(string.Format("Get the vhd info for the VM {0}",
                        vm.VmName));
                    // ignoreDiskInfo is true, so VHD sizes, ids and parent chains are not read.
                    // RecalculateVhdInfoAndRctId can fill them in later.
                    GetVhdList(vm, nsName, true);

                    Logging.LogCreate().Info(string.Format("Get the Snapshot files for the VM {0}",
                        vm.VmName));
                    GetVMSnapshotFiles(vm, nsName, skipSavedStateData);

                    Logging.LogCreate().Info(string.Format("Get the OS and FQDN info for the VM {0}",
                        vm.VmName));
                    GetKvpValues(vm, nsName);

                    Logging.LogCreate().Info(string.Format("Get the state for VM {0}",
                        vm.VmName));
                    GetVMstate(vm, nsName);
                });
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(errMsg);
                throw new Exception(errMsg);
            }

            Logging.LogCreate().Debug(string.Format("<=== QueryVmsFullEx"));

            return targetVms;
        }

        /// <summary>
        /// For every VM whose checkpoint did not fail, in parallel: rebuilds the Path, recalculates
        /// VHD chains through scopeForVhdInfo, and loads RCT ids from the VM when none came from
        /// earlier backup metadata. Returns the same list, changed in place, and rethrows any
        /// failure with the method name prefixed.
        /// </summary>
        public List<HypervVm> RecalculateVhdInfoAndRctId(List<HypervVm> targetVms, string nsName, ManagementScope scopeForVhdInfo)
        {
            Logging.LogCreate().Debug(string.Format("===> RecalculateVhdInfoAndRctId"));
            try
            {
                Parallel.ForEach(targetVms, WinClusterSvc.ConfigData.ParallelOps, (HypervVm targetVm) =>
                {
                    // VMs whose checkpoint failed keep their existing VHD map and RCT ids.
                    if (targetVm.ChkPointStatus != HypervVmCheckpointStatus.Failed_chkpoint)
                    {
                        targetVm.Path = String.Format("{0}:Msvm_ComputerSystem.CreationClassName=\"Msvm_ComputerSystem\",Name=\"{1}\"",
                                                      nsName, targetVm.VmGuidName);
                
                        Logging.LogCreate().Info(string.Format("Recalculate the vhd info for the VM {0}",
                            targetVm.VmName));
                        // Must run before GetRctIds, whose key rewrite matches against the
                        // DiskInstanceId values this restores.
                        GetRecalculatedVhdInfo(targetVm, nsName, scopeForVhdInfo);

                        // RctIdsMap must be non-null here. A null map throws, and the parallel
                        // loop reports that as a failure of the whole call.
                        if (targetVm.RctIdsMap.Count <= 0)
                        {
                            Logging.LogCreate().Info(string.Format("Get the Rct Ids for the VM {0} from the VM itself.",
                            targetVm.VmName));
                            GetRctIds(targetVm, nsName);
                        }
                        else
                        {
                            Logging.LogCreate().Info(string.Format("Get Rct Ids for the VM {0} from the metadata of the previous backup.",
                           targetVm.VmName));
                        }
                    }
                    else
                    {
                        Logging.LogCreate().Info(String.Format("RCT Checkpoint failed for VM '{0}'. Skipping disk info recalculation",targetVm.VmName));
                    }
                });
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(errMsg);
                throw new Exception(errMsg);
            }

            Logging.LogCreate().Debug(string.Format("<=== RecalculateVhdInfoAndRctId"));

            return targetVms;
        }

        /// <summary>
        /// Calls GetVirtualDiskChanges for the whole of one VHD, from offset 0 for vhdSize bytes,
        /// up to the given RCT id, and stores the changed ranges in the VhdMap entry whose Child
        /// equals vhdPath, ignoring case. It uses the shared scope as it currently stands. Returns
        /// true on success, and also when a failure message contains either listed error code while
        /// promotion to full is off. Returns false otherwise.
        /// </summary>
        public bool GetRCTExtentsforVm(string vhdPath, string RCTId, UInt64 vhdSize, ref HypervVm vm,
            bool bPromoteToFullOnExtentsError)
        {
            bool result = false;
            bool loggedWarning = false;
            // Only exactly empty strings are rejected here; a null path or id goes on to the WMI
            // call.
            if (vhdPath == string.Empty)
            {
                Logging.LogCreate().Warn(String.Format("vhdPath is empty for getting RCT extents for Vm '{0}'", vm.CsvResourceName));
                return false;
            }

            if (RCTId == string.Empty)
            {
                Logging.LogCreate().Warn(string.Format("RCTId is empty for vhd '{0}'", vhdPath));
                return false;
            }

            try
            {
                // The scope field must already point at the node holding the disks; no connection
                // is opened here.
                using (ManagementObject Msvm_ImageManagementService = GetManagementObject(scope, "Msvm_ImageManagementService"))
                using (ManagementBaseObject inParams = Msvm_ImageManagementService.GetMethodParameters("GetVirtualDiskChanges"))
                {
                    if (inParams == null)
                    {
                        throw new ManagementException("Could not found input parameters for method GetVirtualDiskChanges");
                    }                        
                    else
                    {
                        inParams["Path"] = vhdPath;
                        inParams["LimitId"] = RCTId;
                        // Offset 0 and a length of the full virtual size request changes across
                        // the entire disk in one call.
                        inParams["ByteOffset"] = 0;
                        inParams["ByteLength"] = vhdSize;

                        bool ret = false;
                        ManagementBaseObject outParams = null;
                        try
                        {
                            Logging.LogCreate().Info(string.Format("Calling GetVirtualDiskChanges API for Path = '{0}', LimitId = '{1}', ByteOffset = '{2}', ByteLength = '{3}'.",
                            vhdPath, RCTId, 0, vhdSize));
                            outParams = Msvm_ImageManagementService.InvokeMethod("GetVirtualDiskChanges", inParams, null);
                            // ValidateOutput decides success for both immediate and job-based
                            // returns; the method's own job handling is not used here.
                            ret = WmiUtilities.ValidateOutput(scope, outParams);
                            Logging.LogCreate().Info(string.Format("Finished calling GetVirtualDiskChanges API for Path = '{0}', LimitId = '{1}', ByteOffset = '{2}', ByteLength = '{3}'.",
                            vhdPath, RCTId, 0, vhdSize));
                        }
                        catch (ManagementException e)
                        {
                            if (!loggedWarning){
                                Logging.LogCreate().Info(e.ToString()); 
                                loggedWarning = true;
                            }
                            Logging.LogCreate().Warn(string.Format("WMI API GetVirtualDiskChanges returned Error! ManagementException in getting virtual disk changes for vhd '{0}' with RCT id '{1}' and error message is '{2}'.", vhdPath, RCTId, e.Message));
                            // After the one-time detailed log and the warning, the exception is
                            // rethrown to the outer catch, which applies the promotion rule.
                            throw;
                        }

                        using (outParams)
                        {
                            if (outParams != null)
                            {
                                // A failed result is turned into an exception so the outer catch
                                // handles it in the same way as a thrown WMI error.
                                if (ret == false)
                                {
                                    string errMsg = "GetVirtualDiskChanges failed. ReturnValue:" + (UInt32)outParams["ReturnValue"];
                                    Logging.LogCreate().Error(string.Format("Failed to get the extents of the VHD {0} : Exception {1}", vhdPath, errMsg));
                                    throw new Exception(errMsg);
                                }

                                UInt64[] lengths = (UInt64[])outParams["ChangedByteLengths"];
                                UInt64[] Offsets = (UInt64[])outParams["ChangedByteOffsets"];
                                // A path with no matching map entry makes vmVhdByPathMap null; the
                                // next line then throws, and the method returns false.
                                var vmVhdByPathMap = vm.VmVhdMapList.Find((filename) => { return filename.Child.ToLower() == vhdPath.ToLower(); });
                                vmVhdByPathMap.RCTExtentsList = new List<RCTExtents>();
                                // Lengths and offsets are parallel arrays. Example: lengths [4096,
                                // 8192] and offsets [0, 1048576] give two extents, (0, 4096) and
                                // (1048576, 8192). Any extents stored earlier are replaced by the
                                // new list.
                                for (int offsetCount = 0; offsetCount < lengths.Length; offsetCount++)
                                {
                                    RCTExtents rctEx = new RCTExtents();
                                    rctEx.Length = lengths[offsetCount];
                                    rctEx.Offset = Offsets[offsetCount];
                                    vmVhdByPathMap.RCTExtentsList.Add(rctEx);
                                }

                                Logging.LogCreate().Info(string.Format("Count of extents {0} for path {1}", lengths.Length, vhdPath));
                            }
                        }
                    }
                }
                // Also reached when outParams was null, in which case no extents list is stored
                // but the result is still true.
                result = true;
            }
            catch (Exception e)
            {
                result = false;
                if (!loggedWarning){
                    Logging.LogCreate().Info(e.ToString()); 
                    loggedWarning = true;
                }
                Logging.LogCreate().Error(string.Format("Failed to get RCT extents for the disk file {0}: {1}", vhdPath, e.Message));
                // Only these two code strings in the message can turn a failure into success, and
                // only when bPromoteToFullOnExtentsError is false. No extents list is written in
                // that case.
                if (e.Message.Contains("0xC03A0030") || e.Message.Contains("0xC03A002A"))
                {
                    if (!bPromoteToFullOnExtentsError)
                    {
                        Logging.LogCreate().Info(string.Format("Unable to get RCT extents for the disk file {0} with RCTID {1}: This can be ignored", vhdPath, RCTId));                        
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// For each VM with a successful checkpoint and BackupLevel exactly "incremental", in
        /// parallel: each attached VHD is matched to its VhdMap entry and RCT entry, and then the
        /// chain from that disk up through its parents is walked, with extents requested for each
        /// link using the same RCT id. The first failure marks the VM Extents_failed and skips the
        /// rest of its disks. Errors are logged and not rethrown, and the same list is returned.
        /// </summary>
        public List<HypervVm> GetRCTExtents(ref List<HypervVm> targetVms, string nsName, bool bPromoteToFullOnExtentsError)
        {
            Logging.LogCreate().Debug(string.Format("===> GetRCTExtents"));
            try
            {
                Parallel.ForEach(targetVms, WinClusterSvc.ConfigData.ParallelOps, (targetVm) =>
                {
                    // The level comparison is case-sensitive, so "Incremental" is not treated as
                    // incremental.
                    if (targetVm.ChkPointStatus != HypervVmCheckpointStatus.Failed_chkpoint && targetVm.BackupLevel == "incremental")
                    {
                        Logging.LogCreate().Debug(string.Format("Entering the rct extents query for vm {0}", targetVm.VmName));
                        foreach (VhdInfo vhdPath in targetVm.VhdList)
                        {
                            // Once a VM is marked failed, every later disk is skipped, so success
                            // cannot overwrite a failure.
                            if (targetVm.ExtentsStatus == HypervRCTExtentsStatus.Extents_failed)
                            {
                                continue;
                            }
                            var vhdmap = targetVm.VmVhdMapList.Find((vhdItem) => { return vhdItem.Child.ToLower() == vhdPath.VhdFilePath.ToLower(); });
                            if (vhdmap != null)
                            {
                                // RctIdsMap keys must already be UniqueID values, as rewritten by
                                // updateRctDiskIdMap. Disks whose key was not rewritten find
                                // nothing here.
                                var rctId = targetVm.RctIdsMap.Find((rctId1) => { return rctId1.Key.ToLower() == vhdmap.UniqueID.ToLower(); });

                                if (rctId != null)
                                {
                                    string filterRctId = rctId.Value;
                                    // The value comes from GetRctIds as "<rct id>#<reference point
                                    // instance id>", with several entries joined by commas.
                                    // The last entry is taken and cut at its '#'. For
                                    // "A#R1,B#R2" this yields "B". A value without '#' skips
                                    // this disk and logs the exit message.
                                    filterRctId = filterRctId.Substring(filterRctId.LastIndexOf(",") + 1);
                                    var idx = filterRctId.LastIndexOf("#");
                                    if (idx != -1)
                                    {
                                        filterRctId = filterRctId.Substring(0, idx);
                                        // Walks child to parent. Each link is queried with the top
                                        // disk's RCT id and its own Size, and the walk ends at a
                                        // null Parent or at a parent missing from the map.
                                        while (vhdmap != null)
                                        {
                                            UInt64 size = vhdmap.Size;
                                            Logging.LogCreate().Debug(string.Format("Getting the Rct Extents for the VHD {0} of VM {1} ...", vhdmap.Child, targetVm.VmName));
                                            bool ret = GetRCTExtentsforVm(vhdmap.Child, filterRctId, size, ref targetVm, bPromoteToFullOnExtentsError);
                                            if (ret == false)
                                            {
                                                targetVm.ExtentsStatus = HypervRCTExtentsStatus.Extents_failed;
                                                Logging.LogCreate().Debug(string.Format("Exiting the rct extents query for vm {0}", targetVm.VmName));
                                                break;
                                            }
                                            Logging.LogCreate().Debug(string.Format("Get the Rct Extents for the VHD {0} of VM {1} ... Done", vhdmap.Child, targetVm.VmName));
                                            // Set after every successful link, so a VM whose disks
                                            // all succeed, or are all skipped without error, ends
                                            // up with Extents_success or its previous status.
                                            targetVm.ExtentsStatus = HypervRCTExtentsStatus.Extents_success;
                                            if (vhdmap.Parent != null)
                                            {
                                                // Parent names are matched against Child names
                                                // ignoring case; a null result ends the while loop.
                                                vhdmap = targetVm.VmVhdMapList.Find(vhdName => vhdmap.Parent.ToLower() == vhdName.Child.ToLower());
                                            }
                                            else
                                            {
                                                Logging.LogCreate().Debug(string.Format("Completed extent calculation for the VHD {0} of VM {1}", vhdmap.Child, targetVm.VmName));
                                                Logging.LogCreate().Debug(string.Format("Exiting the rct extents query for vm {0}", targetVm.VmName));
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Logging.LogCreate().Debug(string.Format("Exiting the rct extents query for vm {0}", targetVm.VmName));
                                    }
                                }
                                else
                                {
                                    Logging.LogCreate().Debug(string.Format("Exiting the rct extents query for vm {0}", targetVm.VmName));
                                } 
                            }
                        }
                    }
                });
            }
            catch (Exception e)
            {
                // The failure is only logged; callers get the list back with whatever statuses
                // were set before the error.
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(errMsg);
            }

            Logging.LogCreate().Debug(string.Format("<=== GetRCTExtents"));

            return targetVms;
        }

        /// <summary>
        /// Loads every VM on nsName through QueryVmsBasic and fills in only the KVP values and the
        /// VHD list, with disk details. Failures are rethrown with the method name prefixed,
        /// without logging here.
        /// </summary>
        public List<HypervVm> QueryVmsFull(string nsName)
        {
            List<HypervVm> vms = null;

            try
            {
                vms = QueryVmsBasic(nsName);

                foreach (HypervVm vm in vms)
                {
                    GetKvpValues(vm, nsName);

                    GetVhdList(vm, nsName);
                }
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                throw new Exception(errMsg);
            }

            Logging.LogCreate().Debug(string.Format("<=== QueryVmsFull"));

            return vms;
        }
        /// <summary>
        /// Adds to outVms every VM from inVms whose GUID is not found on nsName, and returns false
        /// if any was missing. outVms is created when null and otherwise appended to. Failures of
        /// the lookup are rethrown.
        /// </summary>
        public bool CheckVmsExist(List<HypervVm> inVms, ref List<HypervVm> outVms, string nsName)
        {
            bool ret = true;
            if(outVms == null)
            {
                outVms = new List<HypervVm>();
            }
            try
            {
                List<HypervVm> exist = QueryVmsBasic(nsName);
                // Unlike the other GUID maps in this class, this dictionary uses the default
                // comparer, so GUIDs must match in case.
                Dictionary<string, HypervVm> list = new Dictionary<string, HypervVm>();
                foreach (HypervVm vm in exist)
                {
                    list.Add(vm.VmGuidName, vm);
                }

                foreach (HypervVm vm in inVms)
                {
                    // Every missing VM is collected; the loop does not stop at the first one.
                    if (!list.ContainsKey(vm.VmGuidName))
                    {
                        outVms.Add(vm);
                        ret = false;
                    }
                }
            }
            catch (Exception e)
            {
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                throw new Exception(errMsg);
            }

            return ret;
        }

        /// <summary>
        /// Sets IncrementalBackupEnabled to false on each VM's owner node and returns only the VMs
        /// where that succeeded. An unexpected exception stops the loop and returns the VMs handled
        /// so far.
        /// </summary>
        public List<HypervVm> ResetIncrementalFlag(List<HypervVm> inputList)
        {
            List<HypervVm> returnVmList = new List<HypervVm>();

            try
            {
                foreach(HypervVm targetVm in inputList)
                {
                    string nsName = @"\\" + targetVm.OwnerNodeName + VirtualizationNameSpaceV2;
                    // Each call reconnects the shared scope to that VM's owner node.
                    if (!SetIncrementalFlag(nsName, targetVm, false, 1000))
                    {
                        Logging.LogCreate().Error(String.Format("Failed to reset the IncrementalBackupEnabled flag for the VM {0}", targetVm.VmName));
                    }
                    else
                    {
                        Logging.LogCreate().Info(String.Format("Successful in reseting the IncrementalBackupEnabled flag for VM {0}", targetVm.VmName));
                        returnVmList.Add(targetVm);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(String.Format("Exception in reseting the IncrementalBackupEnabled flag: {0}", e.Message));
            }

            return returnVmList;
        }

        /// <summary>
        /// Makes the VM's IncrementalBackupEnabled equal to flagIncremental and records the outcome
        /// in vm.EnableIncremental. PrepareVmSettingData supplies the current value and, when a
        /// change is needed, the serialized settings for ModifySystemSettings. A result of
        /// "completed" or "started" with a job that validates counts as success. On any other
        /// result, vm.EnableIncremental is set to the opposite of flagIncremental. Exceptions are
        /// logged, and false is returned.
        /// </summary>
        public bool SetIncrementalFlag(string nsName, HypervVm vm, bool flagIncremental, int waitTime)
        {
            ManagementObject Msvm_VirtualSystemManagementService = null;
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;
            bool successResult = true;
            try
            {
                // Always reconnects the shared scope to nsName, so the settings query and the
                // method call go to the same node.
                scope = GetWmiConnection(nsName);
                if (scope == null)
                {
                    Logging.LogCreate().Error(String.Format("Failed to connect with the namespace {0}", nsName));
                    vm.EnableIncremental = false;
                    successResult = false;
                    // This exception is caught below, and the method returns false without
                    // propagating it.
                    throw new Exception(String.Format("Failed to set the incremental flag for the VM {0}", vm.VmName));
                }

                Msvm_VirtualSystemManagementService = GetManagementObject(scope, classMsvms);

                inParams = Msvm_VirtualSystemManagementService.GetMethodParameters(mModifyVm);

                string settingData = "";
                // May throw when the settings instance is missing. The catch below then returns
                // false and leaves vm.EnableIncremental unchanged.
                bool enableInc = PrepareVmSettingData(scope, vm, flagIncremental, out settingData);

                // No call is made when the flag already has the desired value; the else branch
                // only records that value.
                if (enableInc != flagIncremental)
                {
                    Logging.LogCreate().Info(String.Format("Need to set the IncrementalBackupEnabled flag for the VM {0}. Current flag {1}, Desired flag {2}.", vm.VmName, enableInc, flagIncremental));
                    inParams["SystemSettings"] = settingData;

                    outParams = Msvm_VirtualSystemManagementService.InvokeMethod(mModifyVm, inParams, null);
                    // An immediate completion needs no job tracking.
                    if ((UInt32)outParams["ReturnValue"] == (UInt32)WmiReturnCode.completedWithNoError)
                    {
                        Logging.LogCreate().Info(String.Format("Successfully set the incremental flag for the VM {0}", vm.VmName));
                        vm.EnableIncremental = flagIncremental;
                        successResult = true;
                    }
                    else if ((UInt32)outParams["ReturnValue"] == (UInt32)WmiReturnCode.started)
                    {
                        // A started call returns a job, and ValidateOutput checks that job's
                        // result before success is recorded.
                        if (WmiUtilities.ValidateOutput(scope, outParams, false, false))
                        {
                            Logging.LogCreate().Info(String.Format("Successfully set the incremental flag for the VM {0}", vm.VmName));
                            vm.EnableIncremental = flagIncremental;
                            successResult = true;
                        }
                        else
                        {
                            
                            Logging.LogCreate().Error(String.Format("Failed to set the incremental flag for the VM {0}", vm.VmName));
                            vm.EnableIncremental = !flagIncremental;
                            successResult = false;
                        }
                    }

                    else
                    {
                        Logging.LogCreate().Error(String.Format("Failed to set the incremental flag for the VM {0}", vm.VmName));
                        vm.EnableIncremental = !flagIncremental;
                        successResult = false;
                    }
                }
                else
                {
                    // Records the value that was read, which equals flagIncremental in this
                    // branch.
                    Logging.LogCreate().Info(String.Format("No need to set the IncrementalBackupEnabled flag for the VM {0}. Current flag {1}, Desired flag {2}", vm.VmName, enableInc, flagIncremental));
                    vm.EnableIncremental = enableInc;
                }
            }
            catch (Exception e)
            {
                // Also catches the deliberate throw above; the caller sees only a false result.
                string errMsg = MethodBase.GetCurrentMethod().Name + " : " + e.Message;
                Logging.LogCreate().Error(errMsg);
                successResult = false;
            }
            finally
            {
                if (Msvm_VirtualSystemManagementService != null)
                {
                    Msvm_VirtualSystemManagementService.Dispose();
                }
                if (inParams != null)
                {
                    inParams.Dispose();
                }
                if (outParams != null)
                {
                    outParams.Dispose();
                }
            }

            return successResult;
        }

        /// <summary>
        /// Sets vm.ConfigXmlFile to ConfigurationDataRoot + "\" + ConfigurationFile from the first
        /// settings instance whose ConfigurationID is the VM GUID. Example: "C:\VMs" and "a.vmcx"
        /// give "C:\VMs\a.vmcx". Returns true only when such an instance was found, and errors are
        /// logged with false returned.
        /// </summary>
        public bool GetConfigFileInfo(string nsName, HypervVm vm, bool skipSavedStateData)
        {
            bool ret = false;
            try
            {
                // Always reconnects the shared scope to nsName.
                scope = GetWmiConnection(nsName);
                if (scope == null)
                {
                    Logging.LogCreate().Error(String.Format("Failed to connect with the namespace {0}", nsName));
                    vm.EnableIncremental = false;
                    ret = false;
                    throw new Exception(String.Format("Failed to connect to the namespace for VM: {0}", vm.VmName));
                }

                string instanceQuery1 = "Select * from msvm_VirtualSystemSettingData where ConfigurationID='" + vm.VmGuidName + "'";
                Logging.LogCreate().Info(instanceQuery1);
                ObjectQuery qryInstance1 = new ObjectQuery(instanceQuery1);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, qryInstance1))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    // Only the first instance is used, and ret stays false when none is returned.
                    foreach (ManagementObject instance in collection)
                    {
                        vm.ConfigXmlFile = instance["ConfigurationDataRoot"].ToString();
                        // The backslash is always inserted, so a root that already ends in one
                        // would give a doubled separator.
                        vm.ConfigXmlFile = vm.ConfigXmlFile + "\\" + instance["ConfigurationFile"].ToString();
                        Logging.LogCreate().Info(String.Format("Configuration file for the vm {0} is {1} ", vm.VmName, vm.ConfigXmlFile));

                        ret = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(String.Format("Failed to get VM Configuration file info for VM :{0} Windows returned the following error {1} ", vm.VmName, e.Message));
            }

            return ret;
        }

        /// <summary>
        /// One-query combination of GetVMVersion, GetConfigFileInfo and the data-root part of
        /// GetDataStores: it sets VMVersion, ExternalDataRoot, SnapshotDataRoot and ConfigXmlFile.
        /// VMStorage is not classified. Returns true when an instance was read.
        /// </summary>
        public bool GetVersionAndConfigFileInfoAndDataStores(string nsName, HypervVm vm, bool skipSavedStateData)
        {
            bool ret = false;
            try
            {
                // Connects only when no scope exists. Under QueryVmsFullEx's parallel loop, the
                // shared scope from whichever call connected first is reused.
                if (scope == null)
                {
                    scope = GetWmiConnection(nsName);
                }
                // Only the needed columns are selected, which keeps the returned objects small.
                String instanceQuery1 = "Select Version, ConfigurationDataRoot, SnapshotDataRoot, " +
                    "ConfigurationFile, SuspendDataRoot, ConfigurationID from msvm_VirtualSystemSettingData where ConfigurationID='" + vm.VmGuidName + "'";
                Logging.LogCreate().Info(instanceQuery1);
                ObjectQuery qryInstance1 = new ObjectQuery(instanceQuery1);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, qryInstance1))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    foreach (ManagementObject instance in collection)
                    {
                        // A null Version throws here, so none of the fields below are set and
                        // false is returned.
                        double verNum = Double.Parse(instance["Version"].ToString(),
                                    System.Globalization.CultureInfo.InvariantCulture);

                        if (verNum >= ClusterConstants.VM_Version_8_2)
                        {
                            vm.VMVersion = ClusterConstants.VM_Version_8_2Plus;
                        }
                        else if (verNum >= ClusterConstants.VM_Version_8)
                        {
                            vm.VMVersion = ClusterConstants.VM_Version_8_And_8_1;
                        }
                        else
                        {
                            vm.VMVersion = ClusterConstants.VM_Version_8Minus;
                        }

                        // Same values as GetDataStores reads, but without the CSV, SMB or Local
                        // decision.
                        vm.ExternalDataRoot = instance["ConfigurationDataRoot"].ToString();

                        vm.SnapshotDataRoot = instance["SnapshotDataRoot"].ToString();

                        vm.ConfigXmlFile = instance["ConfigurationDataRoot"].ToString();
                        vm.ConfigXmlFile = vm.ConfigXmlFile + "\\" + instance["ConfigurationFile"].ToString();
                        Logging.LogCreate().Info(String.Format("Configuration file for the vm {0} is {1} ", vm.VmName, vm.ConfigXmlFile));

                        ret = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(String.Format("Failed to get VM Configuration file info for VM :{0} Windows returned the following error {1} ", vm.VmName, e.Message));
            }

            return ret;
        }

        /// <summary>
        /// Looks for jobs named 'Merge in Progress' on the shared scope and logs a warning for each
        /// one that affects a VM in vmList and fails validation. It changes no VM fields and only
        /// logs, including its own errors.
        /// </summary>
        public void validateTargetMergeStatus(List<HypervVm> vmList)
        {
            try
            {
                // Jobs are selected by their display name, so only merges that carry exactly this
                // ElementName are examined.
                string instanceQuery = "Select * From Msvm_ConcreteJob where ElementName ='Merge in Progress'";
                ObjectQuery qryInstance = new ObjectQuery(instanceQuery);
                // Uses scope as it is; it must already be connected to the node where the merges
                // run.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, qryInstance))
                {
                    Logging.LogCreate().Debug(string.Format("Running WMI query: {0}", instanceQuery));
                    using (ManagementObjectCollection collection = searcher.Get())
                    {
                        Logging.LogCreate().Debug(string.Format("Number of jobs with name 'Merge in Progress' are {0}", collection.Count));
                        foreach (ManagementObject instance in collection)
                        {
                            try
                            {
                                using (ManagementObjectCollection myCollection = instance.GetRelationships("Msvm_AffectedJobElement"))
                                {
                                    // Every path through the loop body ends in break, so only the
                                    // first affected element of each job is checked.
                                    foreach (ManagementObject mo in myCollection)
                                    {
                                        string affectedVmPath = mo["AffectedElement"].ToString();
                                        Logging.LogCreate().Debug(string.Format("Affected VM Path is {0}", affectedVmPath));
                                        // An affected element is matched to a VM when its path
                                        // contains that VM's GUID, ignoring case.
                                        int i = vmList.FindIndex(vm => affectedVmPath.ToLower().Contains(vm.VmGuidName.ToLower()));
                                        if (i == -1)
                                        {
                                            break;
                                        }

                                        // ValidateJobOutput judges the job itself. A successful
                                        // merge needs no message, and a failed one gets a warning
                                        // naming the VM.
                                        bool mergeInProgressSuccessStatus = WmiUtilities.ValidateJobOutput(scope, instance, false, true);
                                        if (mergeInProgressSuccessStatus)
                                        {
                                            break;
                                        }

                                        Logging.LogCreate().Warn(string.Format("Merging failed for VM {0}.", vmList[i].VmName));
                                        break;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logging.LogCreate().Error(string.Format("Exception in validateTargetMergeStatus: {0}.", e.Message));
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(string.Format("Exception in validateTargetMergeStatus: {0}.", e.Message));
            }
        }
    }
}
