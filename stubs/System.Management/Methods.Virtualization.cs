// Stand-in for the Hyper-V WMI provider's methods (root\virtualization\v2): Msvm_VirtualSystemManagementService
// ModifySystemSettings, which writes a VM's changed setting data back, and Msvm_ImageManagementService
// GetVirtualHardDiskSettingData, which gives the setting data that the repository holds for a VHD file
// (Msvm_VirtualHardDiskSettingData, found by Path).
using System.Linq;

namespace System.Management
{
    internal static partial class Methods
    {
        /// <summary>Replaces the existing setting data that SystemSettings (CIM-XML) names: 0, or 32773 (invalid parameter) when it names none.</summary>
        [WmiMethod("Msvm_VirtualSystemManagementService", "ModifySystemSettings")]
        static uint VirtualSystemManagementModifySystemSettings(MethodCall call)
        {
            ManagementObject settings = call.Parse((string)call["SystemSettings"]);
            if (!call.Query("SELECT * FROM " + settings.ClassName).Cast<ManagementBaseObject>().Any(s => Cim.Same(s.ToString(), settings.ToString())))
                return 32773;
            settings.Put();
            return 0;
        }

        /// <summary>SettingData: the CIM-XML of the VHD's setting data; 0, or 32779 (file not found) for an unknown Path.</summary>
        [WmiMethod("Msvm_ImageManagementService", "GetVirtualHardDiskSettingData")]
        static uint ImageManagementGetVirtualHardDiskSettingData(MethodCall call)
        {
            ManagementBaseObject vhd = call.Query("SELECT * FROM Msvm_VirtualHardDiskSettingData").Cast<ManagementBaseObject>()
                .FirstOrDefault(v => Cim.Same((string)v["Path"], (string)call["Path"]));
            if (vhd == null)
                return 32779;
            call.Out["SettingData"] = vhd.GetText(TextFormat.CimDtd20);
            return 0;
        }
    }
}
