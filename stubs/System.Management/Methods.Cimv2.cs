// Stand-in for the WMI CIMv2 provider's methods: Win32_Service Create, Change and Delete, which create, change and
// remove Win32_Service instances in the repository (return codes as Win32_Service gives them).
using System.Linq;

namespace System.Management
{
    internal static partial class Methods
    {
        static readonly string[] StartModes = { "Boot", "System", "Auto", "Manual", "Disabled" };
        static readonly string[] ServiceTypes = { "Kernel Driver", "File System Driver", "Adapter", "Recognizer Driver", "Own Process", "Share Process" };

        /// <summary>A new stopped service: 0, or 21 (invalid parameter) without Name or PathName, 23 when the name is taken.</summary>
        [WmiMethod("Win32_Service", "Create")]
        static uint Win32ServiceCreate(MethodCall call)
        {
            string name = call["Name"] as string;
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(call["PathName"] as string))
                return 21;
            if (call.Query("SELECT Name FROM Win32_Service").Cast<ManagementBaseObject>().Any(s => Cim.Same((string)s["Name"], name)))
                return 23;
            ManagementObject service = call.New("Win32_Service", "Name");
            service["Name"] = name;
            service["DisplayName"] = name;
            service["ServiceType"] = "Own Process";
            service["StartMode"] = "Manual";
            service["StartName"] = "LocalSystem";
            service["State"] = "Stopped";
            service["Started"] = false;
            return ChangeService(call, service);
        }

        /// <summary>Sets the settings given (DisplayName, PathName, ServiceType, StartMode, StartName): 0, or 21 for an unknown mode or type.</summary>
        [WmiMethod("Win32_Service", "Change")]
        static uint Win32ServiceChange(MethodCall call)
        {
            return ChangeService(call, call.Target);
        }

        [WmiMethod("Win32_Service", "Delete")]
        static uint Win32ServiceDelete(MethodCall call)
        {
            call.Delete(call.Target);
            return 0;
        }

        static uint ChangeService(MethodCall call, ManagementObject service)
        {
            foreach (string p in new[] { "DisplayName", "PathName", "StartName" })
                if (call[p] != null)
                    service[p] = call[p];
            if (call["StartMode"] != null)
            {
                string mode = Cim.Same((string)call["StartMode"], "Automatic") ? "Auto" : StartModes.FirstOrDefault(m => Cim.Same(m, (string)call["StartMode"]));
                if (mode == null)
                    return 21;
                service["StartMode"] = mode;
            }
            if (call["ServiceType"] != null)
            {
                int bit = Array.IndexOf(new[] { 1, 2, 4, 8, 16, 32 }, Convert.ToInt32(call["ServiceType"]));
                if (bit < 0)
                    return 21;
                service["ServiceType"] = ServiceTypes[bit];
            }
            service.Put();
            return 0;
        }
    }
}
