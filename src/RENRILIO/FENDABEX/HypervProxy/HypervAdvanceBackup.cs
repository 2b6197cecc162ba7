/*
 * Drives Hyper-V virtualization WMI methods for change-tracked backup of a group of virtual
 * machines. It defines a VM collection, adds or removes members, takes a recovery checkpoint of
 * the whole collection, converts that checkpoint into a reference point and reads each VM's
 * per-disk change-tracking ids. It also destroys reference points or checkpoints, queries changed
 * byte ranges of a disk and lists checkpoint associations. Conversion takes the
 * snapshot-collection path of an existing checkpoint, so it follows checkpoint creation. The
 * static isClustered flag, read by both of those steps, picks how results are read from the
 * finished job.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Management.Automation;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.HypervProxy.Common;
using RENRILIO.FENDABEX.WMI.Virtualization;

namespace RENRILIO.FENDABEX.HypervProxy
{
	/// <summary>
	/// Class which consists of the Advance/RCT backup APIs for WMI support.
	/// </summary>
    internal static class HypervAdvanceBackup
    {
        #region Internal Methods

        /// <summary>
        /// Process-wide switch read by RCTCreatesnapshotforvmcollection and
        /// RCTConvertToReferencePoinforvmcollection. When true, they set the job's scope and reach
        /// per-VM setting data through the snapshot collection instead of straight from the job.
        /// Nothing in this class assigns it, so it has to be set before those calls. Because it is
        /// static, every caller in the process sees the same value.
        /// </summary>
        internal static bool isClustered = false;

            
        /// <summary>
        /// This function creates the VM collection
        /// </summary>
        /// <param name="scope">WMI Scope</param>
        /// <param name="groupName">VM  Name</param>
        /// <param name="groupId">VM ID</param>
        /// <returns>result of the operation</returns>
        internal static bool RCTCreateVMGroup(ManagementScope scope, string groupName, out string groupId)
        {
            // Starts false and turns true only when a DefineCollection call's output validates. It
            // goes back to false only in the catch blocks, so with several service instances one
            // validated call is enough for a true result.
            bool isResult = false;
            
            groupId = string.Empty;
            // Shared by the inner and outer catch blocks. The rethrown exception passes through
            // both handlers, but the full exception text, stack included, is written at Info level
            // only once; each handler still writes its own Error line.
            bool displayLogOnce = false;
            Logging.LogCreate().Debug(string.Format("===> CreateNewVMGroup."));

            // The argument checks sit before the try, so these exceptions reach the caller instead
            // of becoming a false result. The name check rejects only an empty string; a null name
            // passes on to the WMI lookup.
            if (scope == null)
            {
                throw new Exception(string.Format("scope is NULL in creating group '{0}'", groupName));
            }

            if (groupName == string.Empty)
            {
                throw new Exception(string.Format("Group Name is empty"));
            }
            
            // Any failure inside, including exceptions rethrown by the inner handler, lands in the
            // outer catch and becomes a false return rather than propagating.
            try
            {
                // Get Msvm_CollectionManagementService pertaining to the Virtualization Subsystem.
                using (ManagementObjectCollection CollectionManagementServices = WmiUtilities.GetCollectionSnapshotService("Msvm_CollectionManagementService", scope))
                {
                    //Input parameters which are passed to 'DefineCollection' method.
                    foreach (ManagementObject CollectionManagementService in CollectionManagementServices)
                    {
                        //Loading the input parameters in an object and use it to modify the parameters before 
                        using (ManagementBaseObject inParams = CollectionManagementService.GetMethodParameters("DefineCollection"))
                        {
                            if (inParams == null)
                            {
                                throw new ManagementException("Could not found input parameters for method DefineCollection ");
                            }
                            //Populate input parameters for method DefineCollection in VMGroup Class, with values for Name and Type parameter
                            inParams["Name"] = groupName;
                            inParams["Type"] = 0;
                            
                            Logging.LogCreate().Debug(string.Format("Calling WMI API 'DefineCollection' for VMGroup Name = '{0}' and its Type = '{1}' ", inParams["Name"].ToString(), inParams["Type"].ToString()));

                            //Collecting method invocation options
                            InvokeMethodOptions options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                            //Invoke method and grab return value
                            try
                            {
                                // The options above carry no context values and a
                                // TimeSpan.MaxValue timeout, which the library treats as no
                                // timeout, so this call waits for WMI's reply without a
                                // client-side limit.
                                using (ManagementBaseObject outParams = CollectionManagementService.InvokeMethod("DefineCollection", inParams, options))
                                {
                                    //Validating return status of DefineCollection is success
                                    if (WmiUtilities.ValidateOutput(scope, outParams))
                                    {
                                        Logging.LogCreate().Info(string.Format("VMGroup '{0}' created' ", groupName));

                                        // Flagrantee that the Invocation of method: DefineCollection did indeed go well.
                                        isResult = true;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Rethrowing hands the exception to the outer catch, which logs it
                                // again at Error level and turns it into a false return. The flag
                                // set here stops the full exception text from being written twice.
                                isResult = false;
                                if (!displayLogOnce)
                                {
                                    Logging.LogCreate().Info(e.ToString());
                                }
                                displayLogOnce = true;
                                Logging.LogCreate().Error(string.Format("WMI API DefineCollection returned Exception! Error in creating VMGroup '{0}' and error message is:'{1}'.", groupName, e.Message));
                                throw e;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Whatever fails, the method logs and returns false instead of throwing, so
                // callers must check the return value to know whether the group exists.
                isResult = false;
                if (!displayLogOnce)
                {
                    Logging.LogCreate().Info(e.ToString());
                }
                displayLogOnce = true;
                Logging.LogCreate().Error(string.Format("Exception in Creating VMGroup '{0}' and message is: '{1}'", groupName, e.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== CreateNewVMGroup."));
            
            // Finally the result.
            return isResult;
        }
        
        /// <summary>
        /// This function associates the vm with the vm collection
        /// </summary>
        /// <param name="scope">WMI Scope</param>
        /// <param name="groupName">VM Name</param>
        /// <param name="vmName">VM ID</param>
        /// <returns>result of the operation</returns>
        internal static bool RCTAddVMGroupMember(ManagementScope scope, string groupName, string vmName)
        {
            // Fetches the named collection once. Then, for each collection-management service
            // instance, it looks up the VM with GetVirtualMachinebyId, so vmName is used as an id,
            // and calls AddMember with that VM and the collection. The result follows the rule of
            // group creation: true once a call validates, false on any exception.
            bool isResult = false;
            bool displayLogOnce = false;
            
            Logging.LogCreate().Debug(string.Format("===> AddVMGroupMember."));
            
            if (scope == null)
            {
                throw new Exception(string.Format("scope is NULL in creating group '{0}'", groupName));
            }

            if (groupName == string.Empty)
            {
                throw new Exception(string.Format("Group Name is empty"));
            }
            // Empty group and VM names are rejected up front and thrown to the caller. Null values
            // are not caught by these checks.
            if (vmName == string.Empty)
            {
                throw new Exception(string.Format("VM Name is empty"));
            }
            
            try
            {
                //Getting the VM collection
                using (ManagementObject collection = WmiUtilities.GetVmObjectcollection(groupName, "Msvm_VirtualSystemCollection", scope))
                //Get Msvm_CollectionManagementService pertaining to the Virtualization Subsystem.
                using (ManagementObjectCollection CollectionManagementServices = WmiUtilities.GetCollectionReferencePointService("Msvm_CollectionManagementService", scope))
                {
                    // A using statement accepts a null resource and simply skips disposal, which
                    // is why the lookup result can be checked for null inside the block. A missing
                    // group throws, and the outer catch turns that into false.
                    if (collection == null)
                    {
                        throw new ManagementException(string.Format("Could not find VM Group '{0}'", groupName));
                    }

                    //Input parameters which are passed to 'AddMember' method.
                    foreach (ManagementObject CollectionManagementService in CollectionManagementServices)
                    {
                        //Loading the member virtual machine
                        using (ManagementObject vmToAdd = WmiUtilities.GetVirtualMachinebyId(vmName, scope))
                        {
                            //Loading the input parameters in an object and use it to modify the parameters before 
                            using (ManagementBaseObject inParams = CollectionManagementService.GetMethodParameters("AddMember"))
                            {
                                // The VM lookup runs once per service instance, and its null check
                                // comes only after the parameter object is fetched. A missing VM
                                // ends the whole call with a false result.
                                if (vmToAdd == null)
                                {
                                    throw new ManagementException(string.Format("Could not find VM '{0}'", vmName));
                                }
                                
                                if (inParams == null)
                                {
                                    throw new ManagementException("Could not found input parameters for method AddMember ");
                                }

                                //Populate input parameters for method AddMember in VMGroup Class, with values for Member and Collection parameter
                                inParams["Member"] = vmToAdd;
                                inParams["Collection"] = collection;

                                Logging.LogCreate().Debug(string.Format("Calling WMI API 'AddMember' to add VM '{0}' to VMGroup '{1}'", vmName, groupName));

                                //Collecting method invocation options
                                InvokeMethodOptions options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                                //Invoke method and grab return value
                                try
                                {
                                    // As with group creation, a call whose output does not
                                    // validate leaves the result false without raising anything or
                                    // writing an Error line.
                                    using (ManagementBaseObject outParams = CollectionManagementService.InvokeMethod("AddMember", inParams, options))
                                    {
                                        //Validating return status of AddMember
                                        if (WmiUtilities.ValidateOutput(scope, outParams))
                                        {
                                            Logging.LogCreate().Debug(string.Format("VM '{0}' added to group '{1}' ", vmName, groupName));

                                            //Flagrantee that the Invocation of method: AddMember did indeed go well.
                                            isResult = true;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    isResult = false;
                                    if (!displayLogOnce)
                                    {
                                        Logging.LogCreate().Info(e.ToString());
                                    }
                                    displayLogOnce = true;
                                    Logging.LogCreate().Error(string.Format("WMI API AddMember returned Exception! Exception in Adding VM '{0}' to group '{1}' with error '{2}'.", vmName, groupName, e.Message));
                                    throw e;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                isResult = false;
                if (!displayLogOnce)
                {
                    Logging.LogCreate().Info(e.ToString());
                }
                displayLogOnce = true;
                Logging.LogCreate().Error(string.Format("Exception in Adding VM '{0}' to group '{1}' with error '{2}'.", vmName, groupName, e.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== AddVMGroupMember."));
            
            //Finally the result.
            return isResult;
        }
        
        /// <summary>
        /// This function deletes the VMGroup.
        /// This passes the VMGroup collection which needs to be deleted.
        /// </summary>
        /// <param name="scope">WMI Scope</param>
        /// <param name="groupName">VM Group Name</param>
        /// <returns>result of the operation</returns>
        internal static bool RCTRemoveVMGroup(ManagementScope scope, string groupName)
        {
            // Looks up the collection, then calls DestroyCollection with it on each
            // collection-management service instance. The missing-group check runs inside the
            // service loop. If the returned service collection is empty, nothing is thrown and the
            // method returns false.
            bool isResult = false;
            bool displayLogOnce = false;

            Logging.LogCreate().Debug(string.Format("===> RemoveVMGroup."));

            if (scope == null)
            {
                throw new Exception(string.Format("scope is NULL in creating group '{0}'", groupName));
            }

            if (groupName == string.Empty)
            {
                throw new Exception(string.Format("Group Name is empty"));
            }

            try
            {
                //Get the VMgroup
                using (ManagementObject collection = WmiUtilities.GetVmObjectcollection(groupName, "Msvm_VirtualSystemCollection", scope))
                //Get Msvm_CollectionManagementService pertaining to the Virtualization Subsystem.
                using (ManagementObjectCollection CollectionManagementServices = WmiUtilities.GetCollectionReferencePointService("Msvm_CollectionManagementService", scope))
                {
                    //Input parameters which are passed to 'DestroyCollection' method.
                    foreach (ManagementObject CollectionManagementService in CollectionManagementServices)
                    {
                        // The same collection object is handed to every service instance in turn,
                        // so the first iteration throws when the group does not exist.
                        if (collection == null)
                        {
                            throw new ManagementException(string.Format("Could not find VM Group '{0}'", groupName));
                        }

                        //Loading the input parameters in an object and use it to modify the parameters before 
                        using (ManagementBaseObject inParams = CollectionManagementService.GetMethodParameters("DestroyCollection"))
                        {
                            if (inParams == null)
                            {
                                throw new ManagementException("Could not found input parameters for method DestroyCollection ");
                            }
                            //Populate input parameters for method DestroyCollection in Msvm_CollectionManagementService Class, with values for Collection parameter
                            inParams["Collection"] = collection;

                            Logging.LogCreate().Debug(string.Format("Calling WMI API 'DestroyCollection' to destroy VMGroup '{0}'", groupName));

                            //Collecting method invocation options
                            InvokeMethodOptions options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                            //Invoke method and grab return value
                            try
                            {
                                using (ManagementBaseObject outParams = CollectionManagementService.InvokeMethod("DestroyCollection", inParams, options))
                                {
                                    //Validating return status of DestroyCollection
                                    if (WmiUtilities.ValidateOutput(scope, outParams))
                                    {
                                        isResult = true;

                                        // Flagrantee that the Invocation of method: DestroyCollection did indeed go well.
                                        Logging.LogCreate().Debug(string.Format("VMGroup '{0}' removed' ", groupName));

                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                isResult = false;
                                if (!displayLogOnce)
                                {
                                    Logging.LogCreate().Info(e.ToString());
                                }
                                displayLogOnce = true;
                                Logging.LogCreate().Error(string.Format("WMI API DestroyCollection returned Error! Exception in removing VMGroup '{0}' and error message is '{1}'.", groupName, e.Message));
                                throw e;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                isResult = false;
                if (!displayLogOnce)
                {
                    Logging.LogCreate().Info(e.ToString());
                }
                displayLogOnce = true;
                Logging.LogCreate().Error(string.Format("Exception in Remove VMGroup '{0}' and error message is '{1}'.", groupName, e.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== RemoveVMGroup."));

            //Finally the result.
            return isResult;
        }
        
        /// <summary>
        /// This function removes VMs from a VMGroup: all of them when the list is empty, otherwise the listed ones
        /// </summary>
        /// <param name="scope">WMI Scope</param>
        /// <param name="groupName">VM Group Name</param>
        /// <param name="VMList">IDs of the VMs to remove</param>
        /// <returns>result of the operation</returns>
        internal static bool RCTRemoveVMGroupMember(ManagementScope scope, string groupName, ref HashSet<string> VMList)
        {
            // Unlike the other group methods, this result starts at true and is cleared only by an
            // exception. It therefore reports whether every attempted removal went through without
            // an exception; a RemoveMember call whose output does not validate leaves it
            // unchanged.
            bool status = true;
            bool displayLogOnce = false;

            Logging.LogCreate().Debug(string.Format("===> RemoveVMGroupMember."));

            // A null scope and an empty group name throw before the try. A null VMList is not
            // checked here: it fails at VMList.Count inside the try and gives a false result.
            if (scope == null)
            {
                throw new Exception(string.Format("scope is NULL in creating group '{0}'", groupName));
            }

            if (groupName == string.Empty)
            {
                throw new Exception(string.Format("Group Name is empty"));
            }
            
            try
            {
                // An empty set means remove every current member, found from the group's own
                // relationships; a non-empty set removes only the listed VM ids. Example: an empty
                // set on a group of three VMs issues three RemoveMember calls per service
                // instance, while a set of two ids issues two, whatever the group holds.
                if (VMList.Count == 0)
                {
                    //Get the VMgroup
                    using (ManagementObject collection = WmiUtilities.GetVmObjectcollection(groupName, "Msvm_VirtualSystemCollection", scope))
                    //Get Msvm_CollectionManagementService pertaining to the Virtualization Subsystem.
                    using (ManagementObjectCollection CollectionManagementServices = WmiUtilities.GetCollectionReferencePointService("Msvm_CollectionManagementService", scope))
                    {
                        if (collection == null)
                        {
                            throw new ManagementException(string.Format("Could not find VM Group '{0}'", groupName));
                        }

                        //Input parameters which are passed to 'RemoveMember' method.

                        foreach (ManagementObject CollectionManagementService in CollectionManagementServices)
                        {
                            //Getting the VMgroup collection
                            using (ManagementObjectCollection members = collection.GetRelationships("Msvm_CollectedVirtualSystems"))
                            {
                                // Count enumerates the relationship query, so the number logged is
                                // the group's membership at this moment, before any removal.
                                Logging.LogCreate().Info(string.Format("total VMs in group '{0}' is '{1}' ", groupName, members.Count));

                                // Each relationship object names a member through its Member
                                // property, a WMI object path string. That path is bound back to a
                                // VM object below.
                                foreach (ManagementObject member in members)
                                {
                                    // This read and the empty-path check sit outside the
                                    // per-member try. A missing or empty Member path therefore
                                    // ends the whole removal through the outer catch instead of
                                    // skipping just this member.
                                    string vmPath = member.Properties["Member"].Value.ToString();
                                    if (vmPath == string.Empty)
                                    {
                                        throw new ManagementException(string.Format("WMI Error! Could not find VM with path: '{0}'", vmPath));
                                    }

                                    //Getting the Virtual machine from path
                                    using (ManagementObject VM_ToRemove = new ManagementObject(scope, new ManagementPath(vmPath), null))
                                    {
                                        // Failures for one member are caught here, marked in
                                        // status and logged, and the loop carries on with the next
                                        // member.
                                        try
                                        {
                                            if (VM_ToRemove == null)
                                            {
                                                throw new ManagementException(string.Format("Could not find VM '{0}'", VM_ToRemove["ElementName"].ToString()));
                                            }

                                            //Loading the input parameters in an object and use it to modify the parameters before 
                                            using (ManagementBaseObject inParams = CollectionManagementService.GetMethodParameters("RemoveMember"))
                                            {
                                                if (inParams == null)
                                                {
                                                    throw new ManagementException("Could not found input parameters for method RemoveMember");
                                                }
                                                //Populate input parameters for method RemoveMember in Msvm_CollectionManagementService Class
                                                inParams["Member"] = VM_ToRemove;
                                                inParams["Collection"] = collection;

                                                Logging.LogCreate().Debug(string.Format("Calling WMI API 'RemoveMember' to remove VM '{0}' from VMGroup '{1}'", VM_ToRemove["ElementName"].ToString(), groupName));

                                                //Collecting method invocation options
                                                InvokeMethodOptions options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                                                //Invoke method and grab return value
                                                try
                                                {
                                                    // A removal whose output does not validate is
                                                    // neither logged as removed nor counted as a
                                                    // failure.
                                                    using (ManagementBaseObject outParams = CollectionManagementService.InvokeMethod("RemoveMember", inParams, options))
                                                    {
                                                        //Validating output from method 'RemoveMember'
                                                        if (WmiUtilities.ValidateOutput(scope, outParams))
                                                        {
                                                            Logging.LogCreate().Debug(string.Format("VM '{0}' Removed from group '{1}' ", VM_ToRemove["ElementName"].ToString(), groupName));
                                                        }
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    // Rethrown so the per-member handler records it as
                                                    // well. The loop still moves on to the next member.
                                                    status = false;
                                                    if (!displayLogOnce)
                                                    {
                                                        Logging.LogCreate().Info(e.ToString());
                                                    }
                                                    displayLogOnce = true;
                                                    Logging.LogCreate().Error(string.Format("WMI API RemoveMember returned Error! Exception in removing VMGroup Memeber '{0}' from VM Group {1} and error message is '{2}'.", VM_ToRemove["ElementName"].ToString(), groupName, e.Message));
                                                    throw e;
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            status = false;
                                            if (!displayLogOnce)
                                            {
                                                Logging.LogCreate().Info(e.ToString());
                                            }
                                            displayLogOnce = true;
                                            Logging.LogCreate().Error(string.Format("Exception in Removing VM '{0}' from group '{1}' with error '{2}'.", vmPath, groupName, e.Message));
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    //Get the VMgroup
                    using (ManagementObject collection = WmiUtilities.GetVmObjectcollection(groupName, "Msvm_VirtualSystemCollection", scope))
                    //Get Msvm_CollectionManagementService pertaining to the Virtualization Subsystem.
                    using (ManagementObjectCollection CollectionManagementServices = WmiUtilities.GetCollectionSnapshotService("Msvm_CollectionManagementService", scope))
                    {
                        // This branch obtains the services through GetCollectionSnapshotService,
                        // while the remove-all branch uses GetCollectionReferencePointService.
                        // Both pass the same class name.
                        if (collection == null)
                        {
                            throw new ManagementException(string.Format("Could not find VM Group '{0}'", groupName));
                        }

                        foreach (ManagementObject CollectionManagementService in CollectionManagementServices)
                        {
                            // Ids are tried one at a time in their own try. An id that does not
                            // resolve to a VM, or a failing call, marks status false and the loop
                            // continues. Example: ids A, B and C where B is unknown give calls for
                            // A and C and a false result.
                            foreach (string vmId in VMList)
                            {
                                try
                                {
                                    //Loading the member virtual machine
                                    using (ManagementObject vmToRemove = WmiUtilities.GetVirtualMachinebyId(vmId, scope))
                                    {
                                        //Loading the input parameters in an object and use it to modify the parameters before 
                                        using (ManagementBaseObject inParams = CollectionManagementService.GetMethodParameters("RemoveMember"))
                                        {
                                            // The VM lookup result is checked only after the
                                            // parameters are fetched. A missing VM throws into the
                                            // per-id handler, which logs vmId because no
                                            // ElementName is available.
                                            if (vmToRemove == null)
                                            {
                                                throw new ManagementException(string.Format("Could not find VM '{0}'", vmId));
                                            }

                                            if (inParams == null)
                                            {
                                                throw new ManagementException("Could not found input parameters for method RemoveMember");
                                            }

                                            //Populate input parameters for method RemoveMember in Msvm_CollectionManagementService Class
                                            inParams["Member"] = vmToRemove;
                                            inParams["Collection"] = collection;

                                            Logging.LogCreate().Debug(string.Format("Calling WMI API 'RemoveMember' to remove VM '{0}' from VMGroup '{1}'", vmToRemove["ElementName"].ToString(), groupName));

                                            //Collecting method invocation options
                                            InvokeMethodOptions options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                                            //Invoke method and grab return value
                                            try
                                            {
                                                using (ManagementBaseObject outParams = CollectionManagementService.InvokeMethod("RemoveMember", inParams, options))
                                                {
                                                    //Validating output from method 'RemoveMember'
                                                    if (WmiUtilities.ValidateOutput(scope, outParams))
                                                    {
                                                        Logging.LogCreate().Debug(string.Format("VM '{0}' Removed from group '{1}' ", vmId, groupName));
                                                    }
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                status = false;
                                                if (!displayLogOnce)
                                                {
                                                    Logging.LogCreate().Info(e.ToString());
                                                }
                                                displayLogOnce = true;
                                                Logging.LogCreate().Error(string.Format("WMI API RemoveMember returned Error! Exception in removing VMGroup Memeber '{0}' from VM Group {1} and error message is '{2}'.", vmToRemove["ElementName"].ToString(), groupName, e.Message));
                                                throw e;
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    status = false;
                                    if (!displayLogOnce)
                                    {
                                        Logging.LogCreate().Info(e.ToString());
                                    }
                                    displayLogOnce = true;
                                    Logging.LogCreate().Error(string.Format("Exception in Removing VM '{0}' from group '{1}' with error '{2}'.", vmId, groupName, e.Message));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reached for failures outside the per-member handlers, such as a missing group,
                // an empty member path or a null VMList. Any remaining removals are abandoned.
                status = false;
                if (!displayLogOnce)
                {
                    Logging.LogCreate().Info(e.ToString());
                }
                displayLogOnce = true;
                Logging.LogCreate().Error(string.Format("Exception in Remove VMGroupMember : '{0}'.", e.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== RemoveVMGroupMember."));
            
            //Finally the result.
            return status;
        }


        /// <summary>
        /// This function creates a snapshot for a vm collection
        /// </summary>
        /// <param name="scope">WMI Scope</param>
        /// <param name="GroupName">VM  Name</param>
        /// <param name="backupLevel">backup Level</param>
        /// <param name="consistencyLevel"> consistencyLevel</param>
        /// <param name="failedids">out list of vmguids for which the snapshots could not be performed. The ids are coma serparted </param>
        /// <param name="vmIdSnapId">out list of vm guid and snapshot guid pair </param>
        /// <param name="groupCollectionId">out id of group collection id</param>
        /// <returns>result of the operation</returns>
        internal static ManagementObjectCollection RCTCreatesnapshotforvmcollection(ManagementScope scope, string GroupName, int backupLevel, int consistencyLevel, out HashSet<string> failedids, out Dictionary<string, string> vmIdSnapId, out string groupCollectionId)
        {
            // Takes one recovery checkpoint of the whole group. It builds a snapshot-settings
            // instance and calls CreateSnapshot on each collection-snapshot service, with up to
            // three attempts. It then reads the resulting snapshot collection and each VM's
            // setting data from the finished job. The returned collection is null on failure, and
            // failedids may then name the VMs that failed. Only ManagementException is absorbed
            // here; other exceptions reach the caller.
            ConnectionOptions options = new ConnectionOptions();
            options.Authentication = AuthenticationLevel.PacketPrivacy;
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.Timeout = TimeSpan.MaxValue;

            ManagementOperationObserver observer = new ManagementOperationObserver();

            ManagementObjectCollection jobResultCollection = null;
            ManagementObjectCollection settingsCollection = null;

            // failedids stays null unless the checkpoint still fails after its retries and
            // GetFailedVMs fills it. vmIdSnapId starts empty, so callers get a dictionary even on
            // failure.
            failedids = null;
            groupCollectionId = string.Empty;
            vmIdSnapId = new Dictionary<string, string>();
            bool displayLogOnce = false;

            // Here the name check runs before the scope check, the reverse of the group methods.
            // Both throw to the caller because they precede the try.
            if (GroupName == string.Empty)
            {
                throw new Exception(string.Format("Group Name is empty"));
            }

            if (scope == null)
            {
                throw new Exception(string.Format("scope is NULL for creating snapshot '{0}'", GroupName));
            }

            try
            {
                // The group and the snapshot service are looked up inside the try. A lookup that
                // raises ManagementException ends as a null return, while other exception types
                // escape to the caller.
                using (ManagementObject collection = WmiUtilities.GetVmObjectcollection(GroupName, "Msvm_VirtualSystemCollection", scope))
                using (ManagementObjectCollection CollectionSnapshotServices = WmiUtilities.GetCollectionSnapshotService("Msvm_CollectionSnapshotService", scope))
                {
                    if (collection == null)
                    {
                        throw new ManagementException(string.Format("Could not find VM Group '{0}'", GroupName));
                    }

                    Logging.LogCreate().Debug(string.Format("Constructing 'Msvm_VirtualSystemSnapshotSettingData' path string."));
                    // A fresh Msvm_VirtualSystemSnapshotSettingData instance is created from the
                    // class definition in this scope. It is never saved to WMI; it is only filled
                    // in and serialised as method input.
                    ManagementPath path = new ManagementPath("Msvm_VirtualSystemSnapshotSettingData");

                    Logging.LogCreate().Debug(string.Format("Bind the path to new ManagementClass instance."));
                    ManagementClass vmSnapshotSettingDataClass = new ManagementClass(scope, path, null);

                    Logging.LogCreate().Debug(string.Format("Create an instance for 'Msvm_VirtualSystemSnapshotSettingData' class."));
                    ManagementObject virtualSystemsnapshotSettingData = vmSnapshotSettingDataClass.CreateInstance();

                    //Input parameters which are passed to 'CreateSnapshot' method.
                    foreach (ManagementObject CollectionSnapshotService in CollectionSnapshotServices)
                    {
                        //Loading the input parameters in an object and use it to modify the parameters before 
                        using (ManagementBaseObject inParams = CollectionSnapshotService.GetMethodParameters("CreateSnapshot"))
                        {
                            if (inParams == null)
                            {
                                throw new ManagementException("Could not found input parameters for method CreateSnapshot ");
                            }

                            // ConsistencyLevel and GuestBackupType come straight from the caller's
                            // arguments, and IgnoreNonSnapshottableDisks is set to true on every
                            // call.
                            if (virtualSystemsnapshotSettingData != null)
                            {
                                virtualSystemsnapshotSettingData["ConsistencyLevel"] = consistencyLevel; // application consistent
                                virtualSystemsnapshotSettingData["IgnoreNonSnapshottableDisks"] = true;
                                // SnapshotSettings is passed as the instance's WMI DTD 2.0 text
                                // rather than as an object. Every property therefore has to be set
                                // before GetText serialises it.
                                virtualSystemsnapshotSettingData["GuestBackupType"] = backupLevel;
                                //Populate input parameters for method CreateSnapshot in VMGroup Class, with values for Collection and SnapshotSettings parameter
                                inParams["Collection"] = collection;
                                //Passing a string representation of virtual system snapshot setting data object
                                inParams["SnapshotSettings"] = virtualSystemsnapshotSettingData.GetText(TextFormat.WmiDtd20);
                                //Snapshot Type = 32768
                                //VssEnabledRecovery 32768 0x8000 Specifies a recovery checkpoint.
                                inParams["SnapshotType"] = 0x8000; //Specify a recovery checkpoint by setting the SnapshotType parameter to the VssEnabledRecovery (0x8000) value. 
                            }
                            else
                            {
                                throw new ManagementException("WMI API Error! Could not found Msvm_VirtualSystemSnapshotSettingData data for method CreateSnapshot ");
                            }

                            Logging.LogCreate().Debug(string.Format("Calling WMI API 'CreateSnapshot' for VMGroup '{0}', where ConsistencyLevel is '{1}' and backuplevel is '{2}'", GroupName, consistencyLevel, backupLevel));

                            //Collecting method invocation options
                            InvokeMethodOptions options1 = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                            //Invoke method and grab return value
                            
                            bool jobRes = false;
                            // Declared outside the retry loop so the last attempt's output
                            // survives the loop. It supplies the job path on success and the input
                            // to GetFailedVMs on failure, and is disposed only after that.
                            ManagementBaseObject outParams = null;
                            
                            try
                            {
                                //Retry 3 times incase if another opeation is pending on the hyper-v status.
                                for (int retryCount = 0; retryCount < 3; retryCount++)
                                {
                                    // The out parameters of a failed attempt are not needed any more.
                                    if (outParams != null)
                                    {
                                        outParams.Dispose();
                                    }
                                    outParams = CollectionSnapshotService.InvokeMethod("CreateSnapshot", inParams, options1);

                                    //Validating return status of CreateSnapshot
                                    jobRes = WmiUtilities.ValidateOutput(scope, outParams, false, false);

                                    // Example: attempts one and two fail and the third validates,
                                    // giving two 3-second waits and then a break. If all three
                                    // fail, the loop also waits after the last attempt. Up to 9
                                    // seconds then pass before jobRes is found false and the
                                    // failure branch runs.
                                    if (jobRes == true)
                                    {
                                        break;
                                    }
                                    System.Threading.Thread.Sleep(3 * 1000);
                                    Logging.LogCreate().Debug(string.Format("Retry '{0}', WMI API 'CreateSnapshot' for VMGroup '{1}'", retryCount + 1, GroupName));
                                }

                            }
                            catch (ManagementException exception)
                            {
                                // A ManagementException from an attempt is not retried: the try
                                // encloses the whole loop. After logging, it is rethrown to the
                                // outer handler and becomes a null return.
                                if (!displayLogOnce)
                                {
                                    Logging.LogCreate().Info(exception.ToString());
                                }
                                displayLogOnce = true;
                                Logging.LogCreate().Error(string.Format("WMI API CreateSnapshot returned Error! ManagementException in creating snapshot for VM Group '{0}' and error message is '{1}'.", GroupName, exception.Message));
                                throw exception;
                            }

                            catch (Exception e)
                            {
                                // Any other exception type is logged and rethrown past the outer
                                // handler. That handler catches only ManagementException, so this
                                // one reaches the caller.
                                if (!displayLogOnce)
                                {
                                    Logging.LogCreate().Info(e.ToString());
                                }
                                displayLogOnce = true;
                                Logging.LogCreate().Error(string.Format("WMI API CreateSnapshot returned Error! Exception in creating snapshot for VM Group '{0}' and error message is '{1}'.", GroupName, e.Message));
                                throw e;
                            }

                            // The clustered and non-clustered paths differ in two ways. The
                            // clustered path sets the job's scope before following associations,
                            // and it reads per-VM setting data from the resulting snapshot
                            // collection instead of directly from the job.
                            if (isClustered)
                            {
                                if (jobRes == true)
                                {
                                    //Next step: Connect to the job
                                    using (ManagementObject job = new ManagementObject((string)outParams["Job"]))
                                    {
                                        // The job object is built from the path string alone.
                                        // Assigning the caller's scope before GetRelated makes the
                                        // association queries use that connection.
                                        job.Scope = scope;
                                        Logging.LogCreate().Debug(string.Format("Collectiong resultant Snapshot collection"));
                                        jobResultCollection = job.GetRelated("Msvm_SnapshotCollection");
                                        WmiUtilities.CheckManagementCollection(jobResultCollection, "Msvm_SnapshotCollection", false);
                                        WmiUtilities.GetFirstObjectFromCollection(jobResultCollection);

                                        // Every snapshot collection with an ElementName overwrites
                                        // groupCollectionId and settingsCollection, so with
                                        // several such entries the last one wins. If none has one,
                                        // settingsCollection is still null when the loop below
                                        // enumerates it.
                                        foreach (ManagementObject jobResult in jobResultCollection)
                                        {
                                            if (jobResult["ElementName"] != null)
                                            {
                                                groupCollectionId = jobResult.Properties["CollectionID"].Value.ToString();
                                                Logging.LogCreate().Debug(string.Format("VM Group: {0} Group Collection ID :{1}", GroupName, groupCollectionId));
                                                settingsCollection = jobResult.GetRelated("Msvm_VirtualSystemSettingData");
                                                WmiUtilities.CheckManagementCollection(settingsCollection, "Msvm_VirtualSystemSettingData", false);
                                            }
                                        }
                                        
                                        
                                        Logging.LogCreate().Debug(string.Format("Getting the checkpoint configuration IDs for targets in vm group {0}", GroupName.ToString()));
                                        // vmIdSnapId maps each VM's VirtualSystemIdentifier,
                                        // upper-cased, to the checkpoint's ConfigurationID; for
                                        // example, an identifier ab-12 becomes the key AB-12.
                                        // Dictionary.Add throws ArgumentException on a repeated
                                        // key, and since that is not a ManagementException it
                                        // reaches the caller.
                                        foreach (ManagementObject setting in settingsCollection)
                                        {
                                            string vmName = setting.Properties["VirtualSystemIdentifier"].Value.ToString();
                                            string ConfigurationID = setting.Properties["ConfigurationID"].Value.ToString();

                                            Logging.LogCreate().Debug(string.Format("Virtual System Identifier :{0}", vmName));
                                            Logging.LogCreate().Debug(string.Format("Configuration ID :{0}", ConfigurationID));
                                            vmIdSnapId.Add(vmName.ToUpper(), ConfigurationID);
                                        }
                                    }
                                }
                                else
                                {
                                    //Get the fail VMIds
                                    string message;
                                    // On failure the last attempt's output goes to GetFailedVMs,
                                    // which sets failedids and the message. The
                                    // ManagementException thrown here is caught by the outer
                                    // handler, so the caller sees a null collection with failedids
                                    // filled.
                                    WmiUtilities.GetFailedVMs(outParams, scope, out message, out failedids);
                                    throw new ManagementException(message);
                                }
                            }
                            else
                            {
                                // Non-clustered: both the snapshot collection and the per-VM
                                // setting data are associations of the job itself, and no scope is
                                // assigned to the job.
                                if (jobRes == true)
                                {
                                    //Next step: Connect to the job
                                    using (ManagementObject job = new ManagementObject((string)outParams["Job"]))
                                    {
                                        Logging.LogCreate().Debug(string.Format("Collectiong resultant Snapshot collection"));
                                        jobResultCollection = job.GetRelated("Msvm_SnapshotCollection");
                                        settingsCollection = job.GetRelated("Msvm_VirtualSystemSettingData");

                                        WmiUtilities.CheckManagementCollection(jobResultCollection, "Msvm_SnapshotCollection", false);
                                        WmiUtilities.CheckManagementCollection(settingsCollection, "Msvm_VirtualSystemSettingData", false);
                                        
                                        WmiUtilities.GetFirstObjectFromCollection(jobResultCollection);
                                        // Only groupCollectionId is taken from the snapshot
                                        // collection here. With several named entries, the last
                                        // one's CollectionID is kept.
                                        foreach (ManagementObject jobResult in jobResultCollection)
                                        {
                                            if (jobResult["ElementName"] != null)
                                            {
                                                groupCollectionId = jobResult.Properties["CollectionID"].Value.ToString();
                                                Logging.LogCreate().Debug(string.Format("VM Group: {0} Group Collection ID :{1}", GroupName, groupCollectionId));
                                            }
                                        }

                                        Logging.LogCreate().Debug(string.Format("Getting the checkpoint configuration IDs for targets in vm group {0}", GroupName.ToString()));
                                        // Same upper-cased mapping as in the clustered branch, but
                                        // over setting data related directly to the job.
                                        foreach (ManagementObject setting in settingsCollection)
                                        {
                                            string vmName = setting.Properties["VirtualSystemIdentifier"].Value.ToString();
                                            string ConfigurationID = setting.Properties["ConfigurationID"].Value.ToString();

                                            Logging.LogCreate().Debug(string.Format("Virtual System Identifier :{0}", vmName));
                                            Logging.LogCreate().Debug(string.Format("Configuration ID :{0}", ConfigurationID));
                                            vmIdSnapId.Add(vmName.ToUpper(), ConfigurationID);
                                        }
                                    }
                                }
                                else
                                {
                                    //Get the fail VMIds
                                    string message;
                                    WmiUtilities.GetFailedVMs(outParams, scope, out message, out failedids);
                                    throw new ManagementException(message);
                                }
                            }
                            // Disposal happens only after a successful pass. The failure paths
                            // throw before reaching it.
                            outParams.Dispose();
                        }
                    }
                }
            }
            catch (ManagementException e)
            {
                // Absorbs ManagementExceptions from anywhere in the method, including the ones
                // thrown on purpose for a missing group or a failed checkpoint. It then falls
                // through to return jobResultCollection, which is null if the failure came before
                // the job's results were read.
                if (!displayLogOnce)
                {
                    Logging.LogCreate().Info(e.ToString());
                }
                displayLogOnce = true;
                Logging.LogCreate().Error(string.Format("Failed to execute CreateSnapshot method: {0}.", e.Message));
            }

            return jobResultCollection;

        }
        
        /// <summary>
        /// this function creates a reference point for a vmcollection
        /// </summary>
        /// <param name="scope">WMI Scope</param>
        /// <param name="groupName">VM Group Name</param>
        /// <param name="snapshotPath">snapshotpath</param>
        /// <param name="vmIdRctId">out of list of vm guid and rct id pair<List<StringToStringMapEntry>> </param>
        /// <returns> refence point</returns>
        internal static ManagementObjectCollection RCTConvertToReferencePoinforvmcollection(ManagementScope scope, string groupName, ManagementPath snapshotPath, out Dictionary<string, List<StringToStringMapEntry>> vmIdRctId)
        {
            // Turns an existing group checkpoint, named by snapshotPath, into a reference point
            // and collects, for each VM, the pairs of virtual disk id and change-tracking id. It
            // returns the reference-point collection from the job, or null when conversion fails
            // or does not validate; vmIdRctId then holds only what was read before the failure.
            // Only ManagementException is absorbed here.
            ManagementOperationObserver observer = new ManagementOperationObserver();

            ManagementObjectCollection refpointcol = null;
            ManagementObjectCollection settingsCollection = null;
            ManagementObjectCollection snapshotCollection = null;
            ManagementObjectCollection jobResultCollection = null;
            
            vmIdRctId = new Dictionary<string, List<StringToStringMapEntry>>();
            bool displayLogOnce = false;
            
            // scope and snapshotPath are checked before the try, so failures here reach the caller
            // as exceptions. A null snapshotPath fails on ToString with NullReferenceException.
            // groupName is not checked and is only used on the clustered path and in log lines.
            if (scope == null)
            {
                throw new Exception(string.Format("scope is NULL for creating reference point '{0}'", groupName));
            }
            
            if (snapshotPath.ToString() == string.Empty)
            {
                throw new Exception(string.Format("snapshotPath is empty for creating reference point '{0}'", groupName));
            }

            try
            {   //Get Msvm_CollectionSnapshotService pertaining to the Virtualization Subsystem.
                using (ManagementObjectCollection CollectionSnapshotServices = WmiUtilities.GetCollectionSnapshotService("Msvm_CollectionSnapshotService", scope))
                {
                    //MUST construct the path string in the right format
                    Logging.LogCreate().Debug(string.Format("Constructing 'Msvm_VirtualSystemSnapshotSettingData' path string."));
                    ManagementPath path = new ManagementPath("Msvm_VirtualSystemSnapshotSettingData");

                    Logging.LogCreate().Debug(string.Format("Bind the path to new ManagementClass instance."));
                    ManagementClass vmSnapshotSettingDataClass = new ManagementClass(scope, path, null);
                    //now instantiate an instance for that class
                    Logging.LogCreate().Debug(string.Format("Create an instance for 'Msvm_VirtualSystemSnapshotSettingData' class."));
                    ManagementObject virtualSystemsnapshotSettingData = vmSnapshotSettingDataClass.CreateInstance();

                    //Input parameters which are passed to 'ConvertToReferencePoint' method.
                    foreach (ManagementObject CollectionSnapshotService in CollectionSnapshotServices)
                    {
                        // Clustered path: the per-VM setting data is taken from the snapshot
                        // collection of the group that snapshotPath names, read before conversion.
                        // It is later used to locate each VM's reference point by InstanceID.
                        if (isClustered)
                        {
                            //Getting the snapshot collection from vm collection
                            using (ManagementObject vmCollection = WmiUtilities.GetVmObjectcollection(groupName, "Msvm_VirtualSystemCollection", scope))
                            {
                                // Queried once per service instance, before
                                // ConvertToReferencePoint is called. A missing group leaves
                                // vmCollection null, and this call then throws
                                // NullReferenceException, which escapes the ManagementException
                                // handler.
                                snapshotCollection = vmCollection.GetRelated("Msvm_SnapshotCollection");
                            }

                            //the element that snapshotPath names gives the setting of the collection; the vm referencepoint property is read from that.
                            // The group may still hold older checkpoints, e.g. of an earlier failed backup.
                            ManagementObject groupSnapshot = null;
                            // Matching compares the full WMI path against snapshotPath.Path,
                            // ignoring case; if several entries matched, the last one would be
                            // kept. The loop needs a match, because groupSnapshot is dereferenced
                            // right after it.
                            foreach (ManagementObject candidate in snapshotCollection)
                            {
                                if (string.Equals(candidate.Path.Path, snapshotPath.Path, StringComparison.OrdinalIgnoreCase))
                                {
                                    groupSnapshot = candidate;
                                }
                            }
                            settingsCollection = groupSnapshot.GetRelated("Msvm_VirtualSystemSettingData");
                        }
                        //Loading the input parameters in an object and use it to modify the parameters before 
                        using (ManagementBaseObject inParams = CollectionSnapshotService.GetMethodParameters("ConvertToReferencePoint"))
                        {
                            if (inParams == null)
                            {
                                throw new ManagementException("Could not found input parameters for method ConvertToReferencePoint ");
                            }

                            if (virtualSystemsnapshotSettingData != null)
                            {
                                //Populate input parameters for method ConvertToReferencePoint in VMGroup Class, with values for Collection and SnapshotSettings parameter
                                inParams["AffectedSnapshotCollection"] = snapshotPath;
                            }

                            Logging.LogCreate().Debug(string.Format("Calling WMI API 'ConvertToReferencePoint' for snapshotpath '{0}', where VMGroup is {1}", snapshotPath.ToString(), groupName));

                            //Collecting method invocation options
                            InvokeMethodOptions options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                            //Invoke method and grab return value

                            bool jobRes = false;
                            ManagementBaseObject outParams = null;

                            try
                            {
                                // Called once, with no retry loop unlike CreateSnapshot.
                                // Validation uses the default ValidateOutput overload.
                                outParams = CollectionSnapshotService.InvokeMethod("ConvertToReferencePoint", inParams, options);

                                //Validating return status of ConvertToReferencePoint
                                jobRes = WmiUtilities.ValidateOutput(scope, outParams);

                            }
                            catch (ManagementException e)
                            {
                                // ManagementExceptions are logged as warnings, rethrown and
                                // absorbed by the outer handler into a null return. Other
                                // exception types are rethrown through to the caller.
                                if (!displayLogOnce)
                                {
                                    Logging.LogCreate().Info(e.ToString());
                                }
                                displayLogOnce = true;
                                Logging.LogCreate().Warn(string.Format("WMI API ConvertToReferencePoint returned Error! ManagementException in creating Reference point from group {0} and error message is '{1}'.", groupName, e.Message));
                                throw e;
                            }
                            catch (Exception e)
                            {
                                if (!displayLogOnce)
                                {
                                    Logging.LogCreate().Info(e.ToString());
                                }
                                displayLogOnce = true;
                                Logging.LogCreate().Warn(string.Format("WMI API ConvertToReferencePoint returned Error! Exception in creating Reference point from group {0} and error message is '{1}'.", groupName, e.Message));
                                throw e;
                            }

                            if (isClustered)
                            {
                                // When validation returns false, neither branch does anything
                                // further. refpointcol stays null and vmIdRctId stays empty, with
                                // no exception raised.
                                if (jobRes == true)
                                {
                                    //Next step: Connect to the job
                                    using (ManagementObject job = new ManagementObject((string)outParams["Job"]))
                                    {
                                        job.Scope = scope;
                                        refpointcol = job.GetRelated("Msvm_ReferencePointCollection");
                                        WmiUtilities.CheckManagementCollection(refpointcol, "Msvm_ReferencePointCollection", false);

                                        List<HypervVm> changedVms = new List<HypervVm>();

                                        // For each VM setting captured before conversion, the
                                        // matching reference point is fetched. The VM id and both
                                        // identifier arrays are then read from that reference
                                        // point, not from the setting itself.
                                        foreach (ManagementObject setting in settingsCollection)
                                        {

                                            ManagementObject reference = WmiUtilities.GetVirtualSystemReferencePoint(setting.Properties["InstanceID"].Value.ToString(), "Msvm_VirtualSystemReferencePoint", scope);
                                            List<StringToStringMapEntry> IdPair = new List<StringToStringMapEntry>();

                                            string vmid = reference.Properties["VirtualSystemIdentifier"].Value.ToString();
                                            // Both arrays are cast straight to string[]. A null
                                            // rctids value makes the loop below fail on
                                            // rctids.Length.
                                            string[] rctids = (string[])reference.Properties["ResilientChangeTrackingIdentifiers"].Value;
                                            string[] diskIds = (string[])reference.Properties["VirtualDiskIdentifiers"].Value;
                                            HypervVm vm = new HypervVm();
                                            vm.VmGuidName = vmid;
                                            changedVms.Add(vm);

                                            // rctids and diskIds are paired by index: the disk
                                            // identifier at position i is tracked by the
                                            // change-tracking id at position i. A shorter disk-id
                                            // array throws IndexOutOfRangeException.
                                            for (int i = 0; i < rctids.Length; i++)
                                            {
                                                Logging.LogCreate().Debug(string.Format("ResilientChangeTrackingIdentifiers rctid :{0}", rctids[i]));
                                                Logging.LogCreate().Debug(string.Format("VirtualDiskIdentifiers vmid :{0}", diskIds[i]));
                                                StringToStringMapEntry entry = new StringToStringMapEntry();
                                                entry.Key = diskIds[i];
                                                entry.Value = rctids[i];

                                                // Duplicate filtering depends on how
                                                // StringToStringMapEntry defines equality.
                                                // List.Contains is a linear scan, so each disk adds
                                                // a pass over the pairs collected so far.
                                                if (!IdPair.Contains(entry))
                                                {
                                                    IdPair.Add(entry);
                                                }
                                                else 
                                                {
                                                    Logging.LogCreate().Debug(string.Format("Entry with Disk {0} and RCT ID {1} already present", entry.Key, entry.Value));
                                                }
                                            }


                                            // The first list stored for a VM id is kept; a later
                                            // setting with the same id is logged and its pairs
                                            // dropped. These keys keep the case WMI returned,
                                            // unlike vmIdSnapId, which upper-cases them.
                                            if (!vmIdRctId.ContainsKey(vmid))
                                            {
                                                vmIdRctId[vmid] = IdPair;
                                            }
                                            else 
                                            {
                                                Logging.LogCreate().Debug(string.Format("Entry for VM {0} already present ", vmid));
                                            }
                                            // validateTargetMergeStatus runs inside the loop on
                                            // the growing changedVms list, so earlier VMs are
                                            // passed again on each pass. With three settings it is
                                            // called with one, two and then three VMs.
                                            HypervDataProvider provider = new HypervDataProvider();
                                            provider.scope = scope;
                                            provider.validateTargetMergeStatus(changedVms);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (jobRes == true)
                                {
                                    //Next step: Connect to the job
                                    using (ManagementObject job = new ManagementObject((string)outParams["Job"]))
                                    {
                                        // Non-clustered: the per-VM reference points are
                                        // associations of the job itself, so no lookup by
                                        // InstanceID is needed.
                                        snapshotCollection = job.GetRelated("Msvm_VirtualSystemReferencePoint");
                                        refpointcol = job.GetRelated("Msvm_ReferencePointCollection");
                                        WmiUtilities.CheckManagementCollection(snapshotCollection, "Msvm_VirtualSystemReferencePoint", false);
                                        WmiUtilities.CheckManagementCollection(refpointcol, "Msvm_ReferencePointCollection", false);

                                        WmiUtilities.GetFirstObjectFromCollection(snapshotCollection);

                                        List<HypervVm> changedVms = new List<HypervVm>();

                                        foreach (ManagementObject setting in snapshotCollection)
                                        {
                                            List<StringToStringMapEntry> IdPair = new List<StringToStringMapEntry>();

                                            string vmid = setting.Properties["VirtualSystemIdentifier"].Value.ToString();
                                            string[] rctids = (string[])setting.Properties["ResilientChangeTrackingIdentifiers"].Value;
                                            string[] diskIds = (string[])setting.Properties["VirtualDiskIdentifiers"].Value;
                                            HypervVm vm = new HypervVm();
                                            vm.VmGuidName = vmid;
                                            changedVms.Add(vm);
                                            
                                            // Same index pairing as in the clustered branch:
                                            // diskIds[i] becomes the key and rctids[i] the value.
                                            // Example: disks D1 and D2 with ids R1 and R2 give the
                                            // entries D1 to R1 and D2 to R2.
                                            for (int i = 0; i < rctids.Length; i++)
                                            {
                                                Logging.LogCreate().Debug(string.Format("ResilientChangeTrackingIdentifiers rctid :{0}", rctids[i]));
                                                Logging.LogCreate().Debug(string.Format("VirtualDiskIdentifiers vmid :{0}", diskIds[i]));
                                                StringToStringMapEntry entry = new StringToStringMapEntry();
                                                entry.Key = diskIds[i];
                                                entry.Value = rctids[i];

                                                if (!IdPair.Contains(entry))
                                                {
                                                    IdPair.Add(entry);
                                                }
                                                else 
                                                {
                                                    Logging.LogCreate().Debug(string.Format("Entry with Disk {0} and RCT ID {1} already present", entry.Key, entry.Value));
                                                }
                                            }


                                            if (!vmIdRctId.ContainsKey(vmid))
                                            {
                                                vmIdRctId[vmid] = IdPair;
                                            }
                                            else 
                                            {
                                                Logging.LogCreate().Debug(string.Format("Entry for VM {0} already present ", vmid));
                                            }
                                            // As above, the merge-status check is repeated for
                                            // each reference point, with all VMs seen so far.
                                            HypervDataProvider provider = new HypervDataProvider();
                                            provider.scope = scope;
                                            provider.validateTargetMergeStatus(changedVms);
                                            
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (ManagementException e)
            {
                // Failures become a warning and a null return. The dictionary keeps any entries
                // added before the failure.
                if (!displayLogOnce)
                {
                    Logging.LogCreate().Info(e.ToString());
                }
                displayLogOnce = true;
                Logging.LogCreate().Warn(string.Format("Failed to execute ConvertToReferencePoint method for VM Group '{0}': error message is :{1}.", groupName, e.Message));
            }
            return refpointcol;
        }

        /// <summary>
        /// This function destroys the reference point created
        /// </summary>
        /// <param name="scope">WMI Scope</param>
        /// <param name="groupName">VM Group Name</param>
        /// <param name="refPointPath">Reference point path</param>
        internal static void RCTDestroyReferencePointforvmcollection(ManagementScope scope, string groupName, ManagementPath refPointPath)
        {
            // Calls DestroyReferencePoint on each collection reference-point service with the
            // given reference-point collection path. A null scope or an empty path is only logged
            // as a warning, and the call still goes ahead. A null refPointPath throws
            // NullReferenceException at its check. The method is void, so it reports failure only
            // through the log, and exceptions other than ManagementException reach the caller.
            bool displayLogOnce = false;
            if (scope == null)
            {
                Logging.LogCreate().Warn(string.Format("scope is NULL for RCTDestroyReferencePointforvmcollection for group'{0}'", groupName));
            }
            if (refPointPath.ToString() == string.Empty)
            {
                Logging.LogCreate().Warn(string.Format("reference Point Path is empty for RCTDestroyReferencePointforvmcollection for group '{0}'", groupName));
            }

            ManagementOperationObserver observer = new ManagementOperationObserver();

            try
            {
                // If the returned service collection is empty, no DestroyReferencePoint call is
                // made and nothing is logged.
                using (ManagementObjectCollection CollectionReferencePointServices = WmiUtilities.GetCollectionReferencePointService("Msvm_CollectionReferencePointService", scope))
                {
                    //Input parameters which are passed to 'DestroyReferencePoint' method.

                    foreach (ManagementObject CollectionReferencePointService in CollectionReferencePointServices)
                    {
                        //Loading the input parameters in an object and use it to modify the parameters before 
                        using (ManagementBaseObject inParams = CollectionReferencePointService.GetMethodParameters("DestroyReferencePoint"))
                        {
                            if (inParams == null)
                            {
                                throw new ManagementException("Could not found input parameters for method DestroyReferencePoint ");
                            }
                            //Populate input parameters for method DestroyReferencePoint in Msvm_CollectionReferencePointService Class, with values for AffectedReferencePointCollection parameter
                            inParams["AffectedReferencePointCollection"] = refPointPath;

                            Logging.LogCreate().Debug(string.Format("Calling WMI API 'DestroyReferencePoint' to destroy reference point path '{0}' for group {1}.", refPointPath.ToString(), groupName));

                            //Collecting method invocation options
                            InvokeMethodOptions options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                            //Invoke method and grab return value
                            try
                            {
                                // Uses the no-timeout options, unlike RCTDestroyReferencePoint
                                // below, which passes null options.
                                using (ManagementBaseObject outParams = CollectionReferencePointService.InvokeMethod("DestroyReferencePoint", inParams, options))
                                {
                                    // A null result is turned into a ManagementException so it
                                    // takes the same logged and absorbed path as a WMI failure.
                                    if (outParams == null)
                                    {
                                        throw new ManagementException("DestroyReferencePoint returned null");
                                    }

                                    if (WmiUtilities.ValidateOutput(scope, outParams))
                                    {
                                        // The job object is only bound from its path and then
                                        // disposed; nothing is read from it before the success
                                        // message is logged.
                                        using (ManagementObject job = new ManagementObject((string)outParams["Job"]))
                                        {
                                            Logging.LogCreate().Info(string.Format("DestroyReferencePoint for executed sucessful"));
                                        }
                                    }
                                }

                            }
                            catch (ManagementException exception)
                            {
                                if (!displayLogOnce)
                                {
                                    Logging.LogCreate().Info(exception.ToString());
                                }
                                displayLogOnce = true;
                                Logging.LogCreate().Warn(string.Format("WMI API DestroyReferencePoint returned Error! ManagementException in Destroy ReferencePoint for VM Collection with path '{0}' for group '{1}'and error message is: '{2}'", refPointPath.ToString(), groupName, exception.Message));
                                throw exception;

                            }
                            catch (Exception e)
                            {
                                if (!displayLogOnce)
                                {
                                    Logging.LogCreate().Info(e.ToString());
                                }
                                displayLogOnce = true;
                                Logging.LogCreate().Warn(string.Format("WMI API DestroyReferencePoint returned Error! Exception in Destroy ReferencePoint for VM Collection with path '{0}' for group '{1}'and error message is: '{2}'", refPointPath.ToString(), groupName, e.Message));
                                throw e;
                            }
                        }
                    }
                }
            }
            catch (ManagementException e)
            {
                if (!displayLogOnce)
                {
                    Logging.LogCreate().Info(e.ToString());
                }
                displayLogOnce = true;
                Logging.LogCreate().Warn(string.Format("Failed to execute DestroyReferencePoint method: {0}.", e.Message));
                
            }
        }      

        /// <summary>
        /// This function destroys the snapshot created
        /// </summary>
        /// <param name="scope">WMI Scope</param>
        /// <param name="snapshotPath">snapshot path</param>
        internal static void RCTDestroySnapshotforvmcollection(ManagementScope scope, ManagementPath snapshotPath)
       {
           // Mirrors the reference-point teardown for a checkpoint: each collection snapshot
           // service gets a DestroySnapshot call with the given snapshot-collection path. Warnings
           // for a null scope or an empty path do not stop the call. Only ManagementExceptions are
           // logged and absorbed; any other exception reaches the caller, and the method returns
           // nothing.
           bool displayLogOnce = false;
           if (scope == null)
           {
               Logging.LogCreate().Warn(string.Format("scope is NULL for Destroy Snapshot"));
           }
           if (snapshotPath.ToString() == string.Empty)
           {
               Logging.LogCreate().Warn(string.Format("snapshotPath is empty for Destroy Snapshot"));
           }

           ManagementOperationObserver observer = new ManagementOperationObserver();

           try
           {
               using (ManagementObjectCollection CollectionServices = WmiUtilities.GetCollectionSnapshotService("Msvm_CollectionSnapshotService", scope))
               {

                   // The caller's path is passed unchanged as AffectedSnapshotCollection, so an
                   // empty path, already warned about, still goes to WMI.
                   foreach (ManagementObject CollectionService in CollectionServices)
                   {

                       //Loading the input parameters in an object and use it to modify the parameters before 
                       using (ManagementBaseObject inParams = CollectionService.GetMethodParameters("DestroySnapshot"))
                       {
                           if (inParams == null)
                           {
                               throw new ManagementException("Could not found input parameters for method DestroyCollection ");
                           }
                          //Populate input parameters for method DestroySnapshot in Msvm_CollectionSnapshotService Class, with values for AffectedSnapshotCollection parameter
                           inParams["AffectedSnapshotCollection"] = snapshotPath;


                           Logging.LogCreate().Debug(string.Format("Calling WMI API 'DestroySnapshot' to destroy SnapshotCollection path '{0}'.", snapshotPath.ToString()));

                           //Collecting method invocation options
                           InvokeMethodOptions options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                           //Invoke method and grab return value
                           try
                           {
                               using (ManagementBaseObject outParams = CollectionService.InvokeMethod("DestroySnapshot", inParams, options))
                               {

                                   if (outParams == null)
                                   {
                                       throw new ManagementException("DestroySnapshot returned null");
                                   }

                                   if (WmiUtilities.ValidateOutput(scope, outParams))
                                   {
                                       using (ManagementObject job = new ManagementObject((string)outParams["Job"]))
                                       {
                                           Logging.LogCreate().Info(string.Format("DestroySnapshot executed successfully"));
                                       }
                                   }
                               }
                           }
                           catch (ManagementException exception)
                           {
                               if (!displayLogOnce)
                               {
                                   Logging.LogCreate().Info(exception.ToString());
                               }
                               displayLogOnce = true;
                               Logging.LogCreate().Warn(string.Format("WMI API DestroySnapshot returned Error! ManagementException in Destroying snapshot with path {0}, error message is '{1}'.", snapshotPath.ToString(), exception.Message));
                               throw exception;

                           }
                           catch (Exception e)
                           {
                               if (!displayLogOnce)
                               {
                                   Logging.LogCreate().Info(e.ToString());
                               }
                               displayLogOnce = true;
                               Logging.LogCreate().Warn(string.Format("WMI API DestroySnapshot returned Error! Exception in Destroying snapshot with path {0}, error message is '{1}'.", snapshotPath.ToString(), e.Message));
                               throw e;
                           }
                       }
                   }
               }
           }
           catch (ManagementException e)
           {
               if (!displayLogOnce)
               {
                   Logging.LogCreate().Info(e.ToString());
               }
               displayLogOnce = true;
               Logging.LogCreate().Warn(string.Format("Failed to execute DestroySnapshot method: {0}.", e.Message));
           }
        }

        /// <summary>
        /// This function destroys the reference point created
        /// </summary>
        /// <param name="scope">WMI Scope</param>
        /// <param name="refpoint">Reference point path</param>
        internal static bool RCTDestroyReferencePoint(ManagementScope scope, ManagementObject refpoint)
        {
            // Destroys one VM's reference point through the per-VM service, passing the object's
            // Path. status starts true and drops to false only on a ManagementException, so it is
            // also true when no service instance is found or when the output does not validate. A
            // null refpoint is only warned about; once a service is found it fails at
            // refpoint.Path with NullReferenceException, which escapes the handler.
            bool status = true;
            bool displayLogOnce = false;
            if (scope == null)
            {
                Logging.LogCreate().Warn(string.Format("scope is NULL for DestroyReferencePoint"));
            }
            if (refpoint == null)
            {
                Logging.LogCreate().Warn(string.Format("reference point path object is null for DestroyReferencePoint"));
            }

            try
            {
                // This teardown targets a single VM's reference point, so it uses
                // Msvm_VirtualSystemReferencePointService rather than the collection service.
                using (ManagementObjectCollection VirtualSystemReferencePointServices = WmiUtilities.GetCollectionReferencePointService("Msvm_VirtualSystemReferencePointService", scope))
                {
                    //Input parameters which are passed to 'DestroyReferencePoint' method.

                    foreach (ManagementObject VirtualSystemReferencePointService in VirtualSystemReferencePointServices)
                    {
                        //Loading the input parameters in an object and use it to modify the parameters before 
                        using (ManagementBaseObject inParams = VirtualSystemReferencePointService.GetMethodParameters("DestroyReferencePoint"))
                        {
                            if (inParams == null)
                            {
                                throw new ManagementException("Could not found input parameters for method DestroyReferencePoint ");
                            }
                            //Populate input parameters for method DestroyReferencePoint in Msvm_VirtualSystemReferencePointService Class, with values for AffectedReferencePoint parameter
                            inParams["AffectedReferencePoint"] = refpoint.Path;

                            Logging.LogCreate().Debug(string.Format("Calling WMI API 'DestroyReferencePoint' to destroy reference point path '{0}'.", refpoint.Path.ToString()));

                            //Collecting method invocation options
                            InvokeMethodOptions options = new InvokeMethodOptions(null, TimeSpan.MaxValue);

                            //Invoke method and grab return value
                            try
                            {
                                // Passes null options, so the library's default invocation options
                                // apply here instead of the explicit TimeSpan.MaxValue options
                                // used in the other calls.
                                using (ManagementBaseObject outParams = VirtualSystemReferencePointService.InvokeMethod("DestroyReferencePoint", inParams, null))
                                {
                                    if (outParams == null)
                                    {
                                        throw new ManagementException("DestroyReferencePoint returned null");
                                    }

                                    if (WmiUtilities.ValidateOutput(scope, outParams))
                                    {
                                        using (ManagementObject job = new ManagementObject((string)outParams["Job"]))
                                        {
                                            Logging.LogCreate().Info(string.Format("DestroyReferencePoint executed sucessfully"));

                                        }
                                    }
                                }
                            }
                            catch (ManagementException exception)
                            {
                                if (!displayLogOnce)
                                {
                                    Logging.LogCreate().Info(exception.ToString());
                                }
                                displayLogOnce = true;
                                Logging.LogCreate().Warn(string.Format("WMI API DestroyReferencePoint returned Error! ManagementException in destroy referencePoint with path '{0}' and error message is: '{1}'", refpoint.Path.ToString(), exception.Message));
                                throw exception;

                            }
                            catch (Exception e)
                            {
                                if (!displayLogOnce)
                                {
                                    Logging.LogCreate().Info(e.ToString());
                                }
                                displayLogOnce = true;
                                Logging.LogCreate().Warn(string.Format("WMI API DestroyReferencePoint returned Error! Exception in destroy referencePoint with path '{0}' and error message is: '{1}'", refpoint.Path.ToString(), e.Message));
                                throw e;
                            }
                        }
                    }
                }
            }
            catch (ManagementException e)
            {
                status = false;
                if (!displayLogOnce)
                {
                    Logging.LogCreate().Info(e.ToString());
                }
                displayLogOnce = true;
                Logging.LogCreate().Warn(string.Format("Failed to execute DestroyReferencePoint method: {0}.", e.Message));
                               
            }
            return status;
        }
        
        /// <summary>
        /// This function gets the snapshot changes associated with the rct id between the RP and snapshot 
        /// </summary>
        /// <param name="scope">WMI Scope</param>
        /// <param name="vmvhdpath">vm vhd path</param>
        /// <param name="rctid">rct id</param>
        /// <param name="b_bytesoffset">byte offset</param>
        /// <param name="b_byteslength">byte length</param>      
        internal static void GetVirtualDiskChanges(ManagementScope scope, string vmvhdpath, string rctid, UInt64 b_bytesoffset, UInt64 b_byteslength, out UInt64[] b_ChangedByteOffsets, out UInt64[] b_ChangedByteLengths)
        { 
            // A failed call or job (e.g. a stale change-tracking id) throws, so the placeholder
            // one-element arrays below are never returned as changed ranges.
            b_ChangedByteOffsets = new UInt64[1];
            b_ChangedByteLengths = new UInt64[1];

            // There is no try block here: lookup, invocation and validation errors all reach the
            // caller. The disposals at the end run only when the method completes normally.
            ManagementObject service = WmiUtilities.GetVirtualMachineImageManagementService(scope);

            // Obtain in-parameters for the method
            ManagementBaseObject inParams = service.GetMethodParameters("GetVirtualDiskChanges");

            // Add the input parameters.            
            inParams["Path"] = vmvhdpath;
            // The caller's rctid is passed as LimitId, and TargetSnapshotId is set explicitly to
            // null. ByteOffset and ByteLength bound the queried range; for example, offset 0 with
            // length 1073741824 covers the first GiB of the disk.
            inParams["LimitId"] = rctid;
            inParams["TargetSnapshotId"] = null;
            inParams["ByteOffset"] = b_bytesoffset;
            inParams["ByteLength"] = b_byteslength;

            // Execute the method and obtain the return values.
            ManagementBaseObject outParams = service.InvokeMethod("GetVirtualDiskChanges", inParams, null);

            if (outParams == null)
            {
                throw new Exception("GetVirtualDiskChanges returned null");
            }

            // This is the only call in the class that passes true as ValidateOutput's third
            // argument. The arrays are read from the method's output parameters, not from the job,
            // which is bound and disposed without being used.
            if (WmiUtilities.ValidateOutput(scope, outParams, true))
            {
                using (ManagementObject job = new ManagementObject((string)outParams["Job"]))
                {
                    // Each array is replaced wholesale, so the lengths returned come from WMI and
                    // not from the one-element placeholders.
                    b_ChangedByteOffsets = ((UInt64[])outParams["ChangedByteOffsets"]);
                    b_ChangedByteLengths = ((UInt64[])outParams["ChangedByteLengths"]);
                }
            }
            // The success message is logged whether or not validation returned true.
            Logging.LogCreate().Info(string.Format("GetVirtualDiskChanges executed successful"));
            inParams.Dispose();
            outParams.Dispose();
            service.Dispose();
        }

        /// <summary>
        /// Returns one VM's recovery-checkpoint associations as live ManagementObjects. The VM is
        /// looked up by name, its Msvm_SnapshotOfVirtualSystem relationships are enumerated, and
        /// those whose Dependent path contains the recovery marker are kept. The caller owns the
        /// returned objects and must dispose them. A VM that is not found gives an empty list, and
        /// errors are not caught.
        /// </summary>
        internal static IList<ManagementObject> GetAllSnapshotAssociationsOfVM(ManagementScope scope, string vmName)
        {
            Logging.LogCreate().Debug(string.Format("===> GetAllSnapshotAssociationsOfVM "));
            List<ManagementObject> snapshotAssociationscollection = new List<ManagementObject>();
            //Getting the VM.
            //Getting the relation of the vm looking at the object. Defintion of the object is inside the mof file.
            using (ManagementObject vmSelf = WmiUtilities.GetVirtualMachine(vmName, scope))
            {
                if (vmSelf != null)
                {
                    using (ManagementObjectCollection virtualsystemsnapshotAssociation = vmSelf.GetRelationships("Msvm_SnapshotOfVirtualSystem"))
                    {
                        foreach (ManagementObject snapshotAssocation in virtualsystemsnapshotAssociation)
                        {
                            // Matching is by substring of the dependent path, which is how
                            // recovery checkpoints are told apart from standard ones. Only the
                            // associations not returned are disposed here.
                            if (snapshotAssocation["Dependent"].ToString().Contains("Microsoft:Hyper-V:Snapshot:Recovery"))
                            {
                                snapshotAssociationscollection.Add(snapshotAssocation);
                            }
                            else
                            {
                                snapshotAssocation.Dispose();
                            }
                        }
                    }
                }
            }
            Logging.LogCreate().Debug(string.Format("<=== GetAllReferencePointOfVM "));
            return snapshotAssociationscollection;
        }
        
        /// <summary>
        /// Collects, as strings, the Dependent paths of the named group's
        /// Msvm_SnapshotOfVirtualSystemCollection relationships, with no filtering by checkpoint
        /// type. A missing group is logged as an error and any exception is logged, so the caller
        /// gets a list, empty or partly filled, rather than an exception.
        /// </summary>
        internal static List<string> GetAllSnapshotAssociationsOfVMGroup(ManagementScope scope, string groupName)
        {
            Logging.LogCreate().Debug(string.Format("===> GetAllSnapshotAssociationsOfVMGroup "));
            List<string> snapshotAssociationscollection = new List<string>();
            //Getting the VM.
            //Getting the relation of the vm looking at the object. Defintion of the object is inside the mof file.
            try
            {
                using (ManagementObject vmGroup = WmiUtilities.GetVirtualMachineGroup(groupName, scope))
                {
                    if (vmGroup != null)
                    {
                        using (ManagementObjectCollection SnapshotAssociationCollection = vmGroup.GetRelationships("Msvm_SnapshotOfVirtualSystemCollection"))
                        {

                            String actualString;
                            foreach (ManagementObject snapshotAssocation in SnapshotAssociationCollection)
                            {
                                // The Dependent value is read with ToString, so a relationship
                                // without one throws NullReferenceException. The catch below logs
                                // it and keeps the paths read so far.
                                actualString = snapshotAssocation["Dependent"].ToString();
                                snapshotAssociationscollection.Add(actualString);
                            }
                        }
                        
                    }
                    else 
                    {
                        Logging.LogCreate().Error(string.Format("Could not find VM Group '{0}'", groupName));
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Info(e.ToString());
                Logging.LogCreate().Error(string.Format("Exception in get all snapshotAssociations Of VMGroup '{0}' and error message is : {1}", groupName, e.Message));
            }
            Logging.LogCreate().Debug(string.Format("<=== GetAllSnapshotAssociationsOfVMGroup "));
            return snapshotAssociationscollection;
        }
        #endregion
    }
}
