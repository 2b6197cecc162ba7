using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.HypervProxy.Common;
using RENRILIO.FENDABEX.PowerShell.HypervProxy;
using RENRILIO.FENDABEX.WMI.Virtualization;
using System.Management;
using System.Management.Automation;

namespace RENRILIO.FENDABEX.HypervProxy
{
    internal static class HypervAdvanceImportRestore
    {

        /// <summary>
        /// Returns the planned VM created by ImportSystemDefinition, or null on failure, because
        /// every exception here is caught and only logged, including the duplicate-ID one thrown
        /// below. With useNewId true Hyper-V is asked to generate a new system identifier and the
        /// duplicate check is skipped; with it false, currentId is looked up first.
        /// </summary>
        internal static ManagementObject ImportVm( ManagementScope scope , string vmDefinitionPath , string snapshotFolderPath , bool useNewId , string currentId )
        {
            Logging.LogCreate().Debug( string.Format( "===> ImportVm {0}", vmDefinitionPath ) );

            ManagementObject pvm = null;
            try
            {
                //If we are not using new ID, check if VM with same ID already exists. IF yes, throw error
                if( ! useNewId)
                {
                    HypervPSRestore hypervPsInterface = new HypervPSRestore();
                    hypervPsInterface.HypervPSInterface();
                    string errorDetail = string.Empty;
                    // Get-VM -Id yields one object per VM with that ID, so any result means the ID
                    // is already in use. The ID is quoted so that quote characters in currentId
                    // cannot end the argument early.
                    Collection<PSObject> psObjects = hypervPsInterface.ExecutePowerShellCommandString( string.Format( "Get-VM -Id {0}", QuotePowerShellArgument( currentId ) ) , out errorDetail );
                    foreach( PSObject psObject in psObjects )
                    {
                        string name = psObject.Properties["VMName"].Value.ToString();
                        // The loop never reaches a second item: the first match throws, the catch
                        // below logs the message, and the caller gets null.
                        errorDetail = string.Format( "A Virtual Machine {0} already exists with same GUID {1}. Please set the flag '--use-new-guid' to true"  , name , currentId );
                        throw new Exception( errorDetail );
                    }
                }

                using( ManagementObject vmms = WmiUtilities.GetVirtualMachineManagementService( scope ) )
                {
                    using( ManagementBaseObject inParams = vmms.GetMethodParameters( "ImportSystemDefinition" ) )
                    {
                        // The definition file, the folder holding its snapshots and the new-ID
                        // flag are the three inputs ImportSystemDefinition takes here; the
                        // snapshot folder may hold nothing, but it is passed as given.
                        inParams["SystemDefinitionFile"] = vmDefinitionPath;
                        inParams["SnapshotFolder"] = snapshotFolderPath;
                        inParams["GenerateNewSystemIdentifier"] = useNewId;
                        using( ManagementBaseObject outParams = vmms.InvokeMethod( "ImportSystemDefinition" , inParams , null ) )
                        {
                            // outParams is read here, before its using block disposes it, since
                            // GetImportedPvm needs both the return code and the job or system path
                            // it holds.
                            pvm = GetImportedPvm( scope , outParams );
                        }
                    }
                }
            }
            catch( Exception exc )
            {
                Logging.LogCreate().Error( string.Format( "Failed to Import the Virtual Machine. Exception: {0}" , exc.Message ) );
            }
            Logging.LogCreate().Debug( string.Format( "<=== ImportVm {0}" , vmDefinitionPath ) );
            return pvm;
        }

        /// <summary>
        /// Builds a single-quoted PowerShell string literal, in which nothing is expanded. Each
        /// quote character inside is doubled, which PowerShell reads as one literal quote, so
        /// "it's" becomes 'it''s'. Null and the empty string both give '', an empty literal.
        /// </summary>
        internal static string QuotePowerShellArgument( string value )
        {
            if( value == null )
            {
                return "''";
            }
            StringBuilder quoted = new StringBuilder( "'" );
            foreach( char c in value )
            {
                quoted.Append( c );
                // PowerShell also treats the typographic single quotes U+2018 to U+201B as
                // single-quote delimiters, so they are doubled too; leaving one single would close
                // the literal and let the remaining text run as command syntax.
                if( c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B' )
                {
                    quoted.Append( c );
                }
            }
            quoted.Append( '\'' );
            return quoted.ToString();
        }

        /// <summary>
        /// Reads the result of ImportSystemDefinition. The output must first pass ValidateOutput;
        /// then the return code decides how to find the planned VM. Any other code, or a failed
        /// validation, gives null.
        /// </summary>
        internal static ManagementObject GetImportedPvm( ManagementScope scope , ManagementBaseObject outputParameters )
        {
            Logging.LogCreate().Debug( string.Format( "===> GetImportedPvm " ) );

            ManagementObject pvm = null;
            if(WmiUtilities.ValidateOutput( scope , outputParameters ))
            {
                if((uint) outputParameters["ReturnValue"] == (uint) WmiReturnCode.completedWithNoError)
                {
                    // Completed synchronously: the output carries the planned system's WMI path
                    // directly in ImportedSystem.
                    pvm = new ManagementObject( (string) outputParameters["ImportedSystem"] );
                }
                if((uint) outputParameters["ReturnValue"] == (uint) WmiReturnCode.started)
                {
                    // Started as a job: the planned system is reached from the job through the
                    // Msvm_AffectedJobElement association, and the first related
                    // Msvm_PlannedComputerSystem is taken.
                    using( ManagementObject job = new ManagementObject( (string) outputParameters["Job"] ) )
                    {
                        using( ManagementObjectCollection collection = job.GetRelated( "Msvm_PlannedComputerSystem" , "Msvm_AffectedJobElement" , null , null , null , null , false , null ) )
                        {
                            pvm = WmiUtilities.GetFirstObjectFromCollection( collection );
                        }
                    }
                }
            }
            Logging.LogCreate().Debug( string.Format( "<=== GetImportedPvm " ) );
            return pvm;
        }

        /// <summary>
        /// Destroys every snapshot tied to the planned VM. Returns false when an exception is
        /// thrown or a DestroySnapshot result fails ValidateOutput; the other snapshots are still
        /// destroyed.
        /// </summary>
        internal static bool RemovePlannedSnapshots( ManagementScope scope , string pvmName )
        {
            bool result = true;
            Logging.LogCreate().Debug( string.Format( "===> RemovePlannedSnapshots") );
            try
            {
                using( ManagementObject pvm = WmiUtilities.GetPlannedVirtualMachine( pvmName , scope ) )
                {
                    using( ManagementObject snapShotService = WmiUtilities.GetVirtualMachineSnapshotService( scope ) )
                    {
                        // Each Msvm_SnapshotOfVirtualSystem instance links the planned VM to one
                        // snapshot; its Dependent property is the snapshot reference that
                        // DestroySnapshot needs as AffectedSnapshot.
                        using( ManagementObjectCollection collection = pvm.GetRelationships( "Msvm_SnapshotOfVirtualSystem" ) )
                        {
                            foreach( ManagementObject objectRelated in collection )
                            {
                                using( ManagementObject virtualMachineSnapshotSetting = objectRelated )
                                {
                                    using( ManagementBaseObject inParams = snapShotService.GetMethodParameters( "DestroySnapshot" ) )
                                    {
                                        inParams["AffectedSnapshot"] = objectRelated["Dependent"];
                                        ManagementBaseObject outParams = snapShotService.InvokeMethod( "DestroySnapshot" , inParams , null );
                                        // A failed snapshot only sets result to false; the loop
                                        // goes on with the remaining snapshots.
                                        if( !WmiUtilities.ValidateOutput( scope , outParams ) )
                                        {
                                            result = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // On success the method returns here, so the exit log line below is written only
                // after a caught exception.
                return result;
            }
            catch(Exception exc)
            {
                result = false;
                Logging.LogCreate().Error( string.Format( "Cannot Remove the planned Snapshots {0}. Exception: {1}" , pvmName, exc.Message) );
            }
            Logging.LogCreate().Debug( string.Format( "<=== RemovePlannedSnapshots" ) );
            return result;
        }

        /// <summary>
        /// Points each virtual hard disk of the planned VM at its restored file. The match is by
        /// controller type, number and address, not by file name, so the restored layout must keep
        /// the same controller numbering as GetVhdInfo builds. Every disk is tried; result is false
        /// when any ModifyResourceSettings call fails or a disk is missing from that numbering.
        /// </summary>
        internal static bool ModifyVmDiskPath( ManagementScope scope , ManagementObject pvm , HypervVm vm , List<VhdInfo> vhdInfoList )
        {
            bool result = true;
            Logging.LogCreate().Debug( string.Format( "===> ModifyVmDiskPath vm={0}" , vm.VmName) );
            try
            {

                //Get the top level VM setting
                string pvmPath = pvm["__PATH"].ToString( );
                
                // First step: the planned VM's top-level Msvm_VirtualSystemSettingData, reached
                // through Msvm_SettingsDefineState. Only the first result is kept, and its path
                // replaces pvmPath for the disk query.
                string query_str = "ASSOCIATORS OF {" + pvmPath + "}"
                    + " WHERE ResultClass = Msvm_VirtualSystemSettingData"
                    + " AssocClass=Msvm_SettingsDefineState";

                ObjectQuery query = new ObjectQuery(query_str);

                ManagementObjectSearcher querySearcher = new ManagementObjectSearcher(scope, query);
                ManagementObjectCollection querySearcherCollection = querySearcher.Get();

                foreach (ManagementObject queryObj in querySearcherCollection)
                {
                    pvmPath = queryObj["__PATH"].ToString();
                    break;
                }
                querySearcherCollection.Dispose();
                querySearcher.Dispose();

                //Get the hard disk device items
                query_str = "ASSOCIATORS OF {" + pvmPath + "}"
                    + " WHERE ResultClass = Msvm_StorageAllocationSettingData "
                    + " AssocClass=Msvm_VirtualSystemSettingDataComponent";

                // Second step: the Msvm_StorageAllocationSettingData items under that setting, one
                // per attached storage resource. Their HostResource holds the file path that gets
                // rewritten.
                query = new ObjectQuery(query_str);
               
                querySearcher = new ManagementObjectSearcher(scope, query);

                ManagementObjectCollection hdCollection = querySearcher.Get();
                if( hdCollection != null )
                {
                    // GetVhdInfo fills vm.VmVhdMapList from this same collection, giving every
                    // disk its controller number, description and address; the loop below then
                    // looks each disk up in that list.
                    GetVhdInfo( vm , scope , hdCollection );

                    foreach( ManagementObject hardDisk in hdCollection )
                    {
                        // Some storage devices return a null resource sub type; they are no virtual hard disks.
                        if( hardDisk["ResourceSubType"] != null && hardDisk["ResourceSubType"].ToString( ).Contains( "Microsoft:Hyper-V:Virtual Hard Disk" ) )
                        {
                            // Only the first HostResource entry is used to find the disk's map
                            // and, if no slot matches, as its unchanged path.
                            string oldPath = ( (string[]) hardDisk["HostResource"] )[0];
                            VhdMap vhdMap = vm.VmVhdMapList.Find( delegate( VhdMap vhdInfo )
                            {
                                // Paths are compared after ToLower, so a different letter case in
                                // the stored path still finds the disk.
                                return vhdInfo.Child.ToLower( ) == oldPath.ToLower( );
                            } );
                            // A disk that GetVhdInfo did not list has no controller slot to match;
                            // it fails and the other disks are still changed.
                            if( vhdMap == null )
                            {
                                result = false;
                                continue;
                            }

                            string newPath = string.Empty;
                            foreach( VhdInfo v in vhdInfoList )
                            {
                                // A restored file matches when its controller number, type and
                                // address all equal the disk's. Example: a disk on controller
                                // number "1" at address "0" of a given type takes the VhdFilePath
                                // of the VhdInfo with those same three values.
                                if( v.VhdControllerNumber == vhdMap.VhdControllerNumber &&
                                    v.VhdControllerType == vhdMap.VhdControllerType &&
                                    v.VhdControllerAddress == vhdMap.VhdControllerAddress )
                                {
                                    newPath = v.VhdFilePath;
                                    break;
                                }
                            }
                            // With no matching slot the disk keeps its old path, so
                            // ModifyResourceSettings is still called, with HostResource set to the
                            // value it already had.
                            if( newPath == string.Empty ) { newPath = oldPath; }

                            Logging.LogCreate().Debug( string.Format( "ModifyVmDisksPath: vm={0} old VHD path={1} new VHD path={2}" , vm.VmName , oldPath , newPath ) );
                            if( newPath != string.Empty )
                            {
                                // HostResource is replaced with a one-element array holding the
                                // new path before the setting is serialized below.
                                hardDisk["HostResource"] = new[] { newPath };
                                using( ManagementObject vmms = WmiUtilities.GetVirtualMachineManagementService( scope ) )
                                {
                                    using( ManagementBaseObject methodParams = vmms.GetMethodParameters( "ModifyResourceSettings" ) )
                                    {
                                        // ModifyResourceSettings takes each changed setting as an
                                        // embedded-instance string, so the modified object is sent
                                        // as CIM DTD 2.0 text instead of as a reference.
                                        string[] resourceSettings = { hardDisk.GetText( TextFormat.CimDtd20 ) };
                                        methodParams["ResourceSettings"] = resourceSettings;
                                        using( ManagementBaseObject outParams = vmms.InvokeMethod( "ModifyResourceSettings" , methodParams , null ) )
                                        {
                                            // A failed disk keeps result false; a later success does not clear it.
                                            if( !WmiUtilities.ValidateOutput( scope , outParams ) )
                                            {
                                                result = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    hdCollection.Dispose();
                }
                querySearcher.Dispose();
                
            }
            catch( Exception exc )
            {
                result = false;
                Logging.LogCreate().Error( string.Format( "Cannot ModifyVmDiskPath for planned VM {0}. Exception: {1}" , vm.VmName , exc.Message ) );
            }
            Logging.LogCreate().Debug( string.Format( "<=== ModifyVmDiskPath" ) );
            return result;
        }

        /// <summary>
        /// Sets snapshot, configuration and swap roots to the folder above "Virtual Machines" in
        /// the config path. Example: D:\R\VM1\Virtual Machines\x.vmcx gives D:\R\VM1. The path must
        /// contain "Virtual Machines" preceded by a separator; if it is missing, LastIndexOf gives
        /// -1 and Substring throws. Returns whether ModifySystemSettings succeeded, and exceptions
        /// reach the caller.
        /// </summary>
        internal static bool FixVirtualSystemSettingData( ManagementScope scope , ManagementObject pvm , string configFile )
        {
            Logging.LogCreate().Debug( string.Format( "FixVirtualSystemSettingData ===>" ) );
            bool result = false;

            using( ManagementObject vmSettings = WmiUtilities.GetVirtualMachineSettings( pvm ) )
            {
                int location = configFile.LastIndexOf( "Virtual Machines" );
                string rootFolderPath = configFile.Substring( 0 , location - 1 );

                vmSettings["SnapshotDataRoot"] = rootFolderPath;
                vmSettings["ConfigurationDataRoot"] = rootFolderPath;
                vmSettings["SwapFileDataRoot"] = rootFolderPath;

                using( ManagementObject vmms = WmiUtilities.GetVirtualMachineManagementService( scope ) )
                {
                    using( ManagementBaseObject inParams = vmms.GetMethodParameters( "ModifySystemSettings" ) )
                    {
                        // The changed settings object is sent as CIM DTD 2.0 text; the three data
                        // roots only take effect once ModifySystemSettings accepts it.
                        inParams["SystemSettings"] = vmSettings.GetText( TextFormat.CimDtd20 );
                        using( ManagementBaseObject outParams = vmms.InvokeMethod( "ModifySystemSettings" , inParams , null ) )
                        {
                            result = WmiUtilities.ValidateOutput( scope , outParams );
                        }
                    }
                }
            }
            Logging.LogCreate().Debug( string.Format( "<=== FixVirtualSystemSettingData" ) );
            return result;
        }

        /// <summary>
        /// Returns true or throws; it never returns false. A failed ValidatePlannedSystem becomes
        /// an exception naming the VM, and WMI errors from the calls also reach the caller.
        /// </summary>
        public static bool ValidatePlannedVirtualMachineEx( ManagementObject pvm , ManagementScope scope )
        {

            using( ManagementObject vmms = WmiUtilities.GetVirtualMachineManagementService( scope ) )
            {
                using( ManagementBaseObject inParams = vmms.GetMethodParameters( "ValidatePlannedSystem" ) )
                {
                    inParams["PlannedSystem"] = pvm.Path;
                    //Validate.

                    Logging.LogCreate().Info( string.Format( "Validating Planned Virtual Machine \"{0}\" ({1})..." , pvm["ElementName"] , pvm["Name"] ) );
                    using( ManagementBaseObject outParams = vmms.InvokeMethod( "ValidatePlannedSystem" , inParams , null ) )
                    {
                        if( ! WmiUtilities.ValidateOutput( scope , outParams ) )
                            throw new Exception( string.Format( "Failed to validate planned VM {0}" , pvm["ElementName"] ) );
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Asks RealizePlannedSystem to turn the planned VM into a real one and returns that
        /// Msvm_ComputerSystem, or null when ValidateOutput rejects the result. Exceptions reach
        /// the caller.
        /// </summary>
        internal static ManagementObject RealizePvm( ManagementScope scope , ManagementObject pvm )
        {
            Logging.LogCreate().Debug( string.Format( "===> RealizePvm " ) );

            ManagementObject vm = null;
            using( ManagementObject vmms = WmiUtilities.GetVirtualMachineManagementService(scope))
            {
                using (ManagementBaseObject inParams = vmms.GetMethodParameters("RealizePlannedSystem"))
	            {
                    inParams["PlannedSystem"] = pvm.Path;

                    Logging.LogCreate().Info(string.Format("Realizing Planned Virtual Machine \"{0}\" ({1})...", pvm["ElementName"], pvm["Name"]));
                    using (ManagementBaseObject outParams = vmms.InvokeMethod("RealizePlannedSystem", inParams, null))
	                {
                        if( WmiUtilities.ValidateOutput( scope , outParams , true , true ) )
                        {
                            using( ManagementObject job = new ManagementObject( (string) outParams["Job"] ) )
                            {
                                // The realized VM is found from the job through
                                // Msvm_AffectedJobElement; only the first related
                                // Msvm_ComputerSystem is returned.
                                using( ManagementObjectCollection collection = job.GetRelated( "Msvm_ComputerSystem" , "Msvm_AffectedJobElement" , null , null , null , null , false , null ) )
                                {
                                    vm = WmiUtilities.GetFirstObjectFromCollection( collection );
                                }
                            }
                        }
	                }
	            }
            }
            Logging.LogCreate().Debug( string.Format( "<=== RealizePvm " ) );
            return vm;
        }
        
        /// <summary>
        /// Returns true unless an exception is thrown; groupCreated is true only when this call
        /// created the group, which tells the caller whether the group is its own to remove. An
        /// existing group leaves groupCreated false and still returns true.
        /// </summary>
        internal static bool CreateVMGroup( string vmGroupName , string vmGroupId, out bool groupCreated , string ownerNode)
        {
            groupCreated = false;
            bool result = true;
            Logging.LogCreate().Debug( string.Format( "===> CreateVMGroup" ) );

            try
            {
                HypervPSRestore hypervPsInterface = new HypervPSRestore();
                hypervPsInterface.HypervPSInterface();
                string errorDetail = string.Empty;
                //First. See if the group already exists

                Collection<PSObject> psObjects = hypervPsInterface.ExecutePowerShellCommandString( string.Format( "Get-VMGroup -Id {0}" , QuotePowerShellArgument( vmGroupId ) ) , out errorDetail );
                // The existence check looks up the ID with no -ComputerName, while New-VMGroup
                // names ownerNode; creation runs only when nothing was found.
                if(psObjects.Count == 0)
                {
                    psObjects = hypervPsInterface.ExecutePowerShellCommandString( string.Format( "New-VMGroup -Name {0} -GroupType VMCollectionType -Id {1} -ComputerName {2}" , QuotePowerShellArgument( vmGroupName ) , QuotePowerShellArgument( vmGroupId ), QuotePowerShellArgument( ownerNode ) ) , out errorDetail );
                    // New-VMGroup output other than exactly one object leaves groupCreated false,
                    // but result stays true.
                    if(psObjects.Count == 1)
                    {
                        Logging.LogCreate().Debug( string.Format( "Successfully created vm group {0} {1}" , vmGroupName , vmGroupId ) );
                        groupCreated = true;
                    }
                }
                result = true;
            }
            catch( Exception exc )
            {
                result = false;
                Logging.LogCreate().Error( string.Format( "Failed to create VM group {0}. Exception: {1}" , vmGroupName , exc.Message ) );

            }
            Logging.LogCreate().Debug( string.Format( "<=== CreateVMGroup" ) );
            return result;
        }

        /// <summary>
        /// Removes the VM from the group if a GUID is given, then removes the group itself with
        /// -Force. Only an exception makes it return false; the cmdlets' outputs and errorDetail
        /// are not checked.
        /// </summary>
        internal static bool RemoveVMGroup( string vmGroupName , string vmGroupId , string vmGuid, string ownerNode )
        {
            bool result = true;
            Logging.LogCreate().Debug( string.Format( "===> RemoveVMGroup" ) );

            try
            {
                HypervPSRestore hypervPsInterface = new HypervPSRestore();
                hypervPsInterface.HypervPSInterface();
                string errorDetail = string.Empty;

                //Make sure that the vm group already exists

                Collection<PSObject> psObjects = hypervPsInterface.ExecutePowerShellCommandString( string.Format( "Get-VMGroup -Id {0} -ComputerName {1}" , QuotePowerShellArgument( vmGroupId ) , QuotePowerShellArgument( ownerNode ) ) , out errorDetail );
                // An empty vmGuid skips the member removal and goes straight to deleting the
                // group.
                if(vmGuid.Length != 0)
                {
                    // {1} appears twice, so both Remove-VMGroupMember and the nested Get-VM that
                    // selects the member run against ownerNode.
                    psObjects = hypervPsInterface.ExecutePowerShellCommandString( string.Format( "Remove-VMGroupMember -Id {0} -ComputerName {1} -VM (Get-VM -ComputerName {1} -Id {2})" , QuotePowerShellArgument( vmGroupId ) , QuotePowerShellArgument( ownerNode ), QuotePowerShellArgument( vmGuid ) ) , out errorDetail );
                }
                psObjects = hypervPsInterface.ExecutePowerShellCommandString( string.Format( "Remove-VMGroup -Id {0} -ComputerName {1} -Force" , QuotePowerShellArgument( vmGroupId ), QuotePowerShellArgument( ownerNode ) ) , out errorDetail );
                Logging.LogCreate().Debug( string.Format( "Successfully removed vm group {0} {1}" , vmGroupName , vmGroupId ) );
                result = true;
            }
            catch( Exception exc )
            {
                result = false;
                Logging.LogCreate().Error( string.Format( "Failed to remove VM group {0}. Exception: {1}" , vmGroupName , exc.Message ) );

            }
            Logging.LogCreate().Debug( string.Format( "<=== RemoveVMGroup" ) );
            return result;
        }

        /// <summary>
        /// Renames the configuration file and its saved-state and guest-state files in the same
        /// folder to vmGuid plus each extension. inputConfigFile is updated to the new name; the
        /// out values stay empty for files that do not exist. A failure part way keeps the moves
        /// already done and returns false.
        /// </summary>
        internal static bool RenameSnapshotFiles( string vmGuid, ref string inputConfigFile, out string renamedVmrsFile, out string renamedVmgsFile)
        {
            bool result = false;
            renamedVmrsFile = string.Empty;
            renamedVmgsFile = string.Empty;
            Logging.LogCreate().Debug( string.Format( "===> RenameSnapshotFiles" ) );
            try
            {
                string filePath =  inputConfigFile;
                string folderPath = Path.GetDirectoryName( inputConfigFile );
                if(File.Exists(filePath))
                {
                    // Example: folder\A.vmcx becomes folder\<vmGuid>.vmcx, provided the vmcx
                    // constant holds the dot; the file keeps its folder, only its name changes.
                    string newFileName = Path.Combine(folderPath, vmGuid + ClusterConstants.vmcxExtension);
                    File.Move(filePath, newFileName);
                    inputConfigFile = newFileName;
                }
                // filePath still holds the original name, not the moved one, so the companion
                // files are looked for next to it under their own extensions, for example
                // folder\A.vmrs.
                filePath = Path.ChangeExtension( filePath , ClusterConstants.vmrsExtension );
                if( File.Exists( filePath ) )
                {
                    string newFileName = Path.Combine(folderPath, vmGuid + ClusterConstants.vmrsExtension);
                    File.Move( filePath , newFileName );
                    renamedVmrsFile = newFileName;
                }
                filePath = Path.ChangeExtension( filePath , ClusterConstants.vmgsExtension );
                if( File.Exists( filePath ) )
                {
                    string newFileName = Path.Combine(folderPath , vmGuid + ClusterConstants.vmgsExtension );
                    // File.Move throws when the target already exists, which lands in the catch
                    // and returns false.
                    File.Move( filePath , newFileName );
                    renamedVmgsFile = newFileName;
                }
               
                result = true;
            }
            catch( Exception exc )
            {
                result = false;
                Logging.LogCreate().Error( string.Format( "Failed to rename the snapshot files. Exception: {0}" , exc.Message ) );
            }
            Logging.LogCreate().Debug( string.Format( "<=== RenameSnapshotFiles" ) );
            return result;
        }

        /// <summary>
        /// Sets the planned VM's display name (ElementName) on its settings object and applies it
        /// with ModifySystemSettings; returns that call's validated result, or false after any
        /// exception.
        /// </summary>
        internal static bool RenameVm( ManagementScope scope , string vmName , ManagementObject pvm )
        {
            bool result = false;
            Logging.LogCreate().Debug( string.Format( "===> RenameVm" ) );
            try
            {

                ManagementObject settingPvm = null;
                // The settings object is reached through Msvm_SettingsDefineState with the planned
                // VM in the ManagedElement role and the setting in the SettingData role; only the
                // first one is used.
                ManagementObjectCollection collection = pvm.GetRelated("Msvm_VirtualSystemSettingData","Msvm_SettingsDefineState", null, null,"SettingData","ManagedElement", false, null);
                foreach(ManagementObject related in collection)
                {
                    settingPvm = related;
                    break;
                }
                // With no related settings object, settingPvm is still null here, the assignment
                // throws, and the catch returns false.
                settingPvm["ElementName"] = vmName;
                using (ManagementObject vmms = WmiUtilities.GetVirtualMachineManagementService(scope))
                {
                    using (ManagementBaseObject inParams = vmms.GetMethodParameters("ModifySystemSettings"))
                    {
                        inParams["SystemSettings"] = settingPvm.GetText(TextFormat.CimDtd20);
                        using (ManagementBaseObject outParams = vmms.InvokeMethod("ModifySystemSettings", inParams, null))
                        {
                            result = WmiUtilities.ValidateOutput(scope, outParams);
                        }
                    }

                }
            }
            catch(Exception exc)
            {
                result = false;
                Logging.LogCreate( ).Error( string.Format( "Failed to rename the planned VM. Exception: {0}" , exc.Message ) );
            }
            Logging.LogCreate().Debug( string.Format( "<=== RenameVm" ) );
            return result;

        }

        /// <summary>
        /// Removes the folder named like the config file without ".xml", with what it holds, and
        /// then the file itself. An error is only logged, and the file is then left in place
        /// because both deletes share one try.
        /// </summary>
        public static  void cleanupConfigInfo(string configFile)
        {
            try
            {
                // Example: C:\cfg\X.xml gives the folder C:\cfg\X. Without ".xml", LastIndexOf
                // returns -1, Substring throws, and nothing is deleted.
                int location = configFile.LastIndexOf(".xml");
                string configDataRoot = configFile.Substring(0, location);

                if (Directory.Exists(configDataRoot))
                {
                    Directory.Delete(configDataRoot, true);
                }

                if (File.Exists(configFile))
                {
                    File.Delete(configFile);
                }
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error( string.Format("Failed to delete the old config file {0}: Exception- {1}", configFile, e.Message) );
            }
        }

        /// <summary>
        /// Destroys the planned VM found by name. Failures are only logged and the method returns
        /// nothing, so the caller cannot tell whether DestroySystem succeeded.
        /// </summary>
        internal static void RemovePvm( ManagementScope scope , string pvmName )
        {
            Logging.LogCreate().Debug( string.Format( "===> RemovePvm " ) );
            try
            {
                using( ManagementObject pvm = WmiUtilities.GetPlannedVirtualMachine( pvmName , scope ) )
                {
                    using( ManagementObject vmms = WmiUtilities.GetVirtualMachineManagementService( scope ) )
                    {
                        using( ManagementBaseObject inParams = vmms.GetMethodParameters( "DestroySystem" ) )
                        {
                            inParams["AffectedSystem"] = pvm.Path;

                            Logging.LogCreate().Info( string.Format( "Removing Planned Virtual Machine \"{0}\" ({1})..." , pvm["ElementName"] , pvm["Name"] ) );
                            using( ManagementBaseObject outParams = vmms.InvokeMethod( "DestroySystem" , inParams , null ) )
                            {
                                WmiUtilities.ValidateOutput( scope , outParams );
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logging.LogCreate().Error( string.Format( "Cannot Remove the planned VM {0}. Exception: {1}" , pvmName , exc.Message ) );
            }
            Logging.LogCreate().Debug( string.Format( "<=== RemovePvm " ) );
        }
        /// <summary>
        /// Follows one disk drive's settings to its controller. The drive's Parent gives the
        /// controller slot and AddressOnParent its place on it; the controller supplies its
        /// resource type, name and InstanceID.
        /// </summary>
        internal static void GetVhdControllerInfo( ManagementScope scope , string disk_path , out string controller_path , out ushort controller_type , out string controller_desc , out string addr_on_controller )
        {
            try
            {
                using( ManagementObject summary_info = new ManagementObject( scope , new ManagementPath( disk_path ) , null ) )
                {
                    summary_info.Get( );
                    string controller_slot = summary_info["Parent"].ToString( );
                    addr_on_controller = summary_info["AddressOnParent"].ToString( );

                    using( ManagementObject controller = new ManagementObject( scope , new ManagementPath( controller_slot ) , null ) )
                    {
                        controller.Get( );
                        controller_type = Convert.ToUInt16( controller["ResourceType"].ToString( ) );
                        controller_desc = controller["ElementName"].ToString( );
                        // The InstanceID is lowercased so that GetVhdInfo can use it as a stable
                        // key for grouping disks on the same controller.
                        controller_path = controller["InstanceID"].ToString( ).ToLower( );
                    }
                }
            }
            catch( Exception e )
            {
                Logging.LogCreate().Error( string.Format( "Failed to get component controller information: Exception: {0}" , e.Message ) );
                // The error is logged and rethrown, so GetVhdInfo's catch ends its whole scan at
                // this disk.
                throw;
            }
        }

        /// <summary>
        /// Rebuilds vm.VmVhdMapList from the storage settings, one VhdMap per host file, each
        /// tagged with a controller number that is unique within its controller type. An exception
        /// is only logged, leaving the list with whatever disks were added before it.
        /// </summary>
        internal static void GetVhdInfo( HypervVm vm , ManagementScope scope , ManagementObjectCollection hardDiskCollection )
        {
            vm.VmVhdMapList = new List<VhdMap>( );
            try
            {
                // Maps each controller type to its controller paths and the number given to each,
                // in the order first seen.
                Dictionary<ushort , Dictionary<string , ushort>> controller_info = new Dictionary<ushort , Dictionary<string , ushort>>( );
                string resSubType = null;

                Logging.LogCreate( ).Info( string.Format( "Get the VHD list for the VM {0}" , vm.VmName ) );

                foreach( ManagementObject hardDisk in hardDiskCollection )
                {
                    // Some storage devices return null resource sub type (like NetApp storage)
                    if( hardDisk["ResourceSubType"] != null )
                    {
                        resSubType = hardDisk["ResourceSubType"].ToString( );
                    }

                    // Only virtual hard disks are mapped; other storage resources such as optical
                    // media are passed over.
                    if( resSubType == "Microsoft:Hyper-V:Virtual Hard Disk" )
                    {
                        // Parent here is the path of the drive that holds this disk, which
                        // GetVhdControllerInfo reads to reach the controller.
                        string hard_disk_full_path = hardDisk["Parent"].ToString( );

                        // This function returns 
                        // controller_path (underlying device which has all disk_path sharing it)
                        // controller_type (SCSI/IDE)
                        // controller_desc (Optical drive or hard disk)
                        // addr_on_controller, Hyper-V depends on this to find vhd file if controller_type is IDE. 
                        //                      This is duplicate but we need to keep it.
                        string controller_path , controller_desc , addr_on_controller;
                        ushort controller_type;

                        // we should handle controller group by controller_type;
                        GetVhdControllerInfo( scope , hard_disk_full_path , out controller_path , out controller_type , out controller_desc , out addr_on_controller );
                        string controller_number = "0"; // We need to create a new controller group for each controller_path in controller_type

                        if( controller_info.ContainsKey( controller_type ) )
                        {
                            if( controller_info[controller_type].ContainsKey( controller_path ) )
                            {
                                controller_number = controller_info[controller_type][controller_path].ToString( );
                            }
                            else
                            {
                                // A new controller of a known type gets the next number, equal to
                                // how many were already seen. Example: within one type,
                                // controllers first seen as A, B, A get numbers 0, 1, 0.
                                int count = controller_info[controller_type].Count;
                                controller_info[controller_type].Add( controller_path , (ushort)count );
                                controller_number = count.ToString( );
                            }
                        }
                        else
                        {
                            // The first controller of a type starts a new group numbered from 0;
                            // its keys ignore letter case.
                            Dictionary<string , ushort> keys = new Dictionary<string , ushort>( StringComparer.InvariantCultureIgnoreCase );
                            keys.Add( controller_path , 0 );
                            controller_info.Add( controller_type , keys );
                            controller_number = "0";
                        }

                        // Each host file of the disk gets its own VhdMap, and all of them share
                        // the same controller number, description and address.
                        string[] disk_path_list = (string[] )hardDisk["HostResource"];
                        foreach( string disk_path in disk_path_list )
                        {
                            // Four pieces of information needed for vhd.
                            // Vhd GUID file path
                            // Vhd controller type - IDE/SCSI
                            // Vhd controller number - for building same controller
                            // Vhd controller address - for IDE disk identification
                            Logging.LogCreate( ).Info(string.Format("Get the size of the VHD {0} of the VM {1}", disk_path, vm.VmName ));
                            string name = string.Empty;
                            string mount_point = string.Empty;
                            string guid = string.Empty;
                            ulong size = 0;
                            // Only the path and controller data are filled in; mount point, GUID
                            // and name stay empty and size is 0.
                            VhdMap vhd = new VhdMap( disk_path , mount_point , guid , size, name , "" );
                            ///Pass the controller info
                            vhd.SetControllerInfo( controller_number , controller_desc , addr_on_controller );
                            vm.VmVhdMapList.Add( vhd );
                        }
                    }
                }
            }
            catch( Exception exc )
            {
                Logging.LogCreate( ).Error( string.Format( "Error in getting the VHD list for the VM {0} : Exception {1}" , vm.VmName, exc.Message ) );
            }
        }
    }
}
