// Stand-in for the Hyper-V WMI provider's methods (root\virtualization\v2): Msvm_ImageManagementService
// GetVirtualHardDiskSettingData, which gives the setting data that the repository holds for a VHD file
// (Msvm_VirtualHardDiskSettingData, found by Path). (Msvm_VirtualSystemManagementService: Methods.Vsms.cs.)
namespace System.Management
{
    internal static partial class Methods
    {
        /// <summary>SettingData: the CIM-XML of the VHD's setting data; 0, or 32779 (file not found) for an unknown Path.</summary>
        [WmiMethod("Msvm_ImageManagementService", "GetVirtualHardDiskSettingData")]
        static uint ImageManagementGetVirtualHardDiskSettingData(MethodCall call)
        {
            ManagementBaseObject vhd = Vhd(call, (string)call["Path"]);
            if (vhd == null)
                return 32779;
            call.Out["SettingData"] = vhd.GetText(TextFormat.CimDtd20);
            return 0;
        }
    }
}
