using System;
using Microsoft.Win32;

/// <summary>
/// COM constants and the regasm registration helpers shared by the COM classes that the
/// service serves as a local server.
/// </summary>
public static class WinClusterCom
{
    public const int S_OK = 0;
    public const int E_NOINTERFACE = unchecked((int)0x80004002);
    public const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);
    public const string IidIUnknown = "00000000-0000-0000-C000-000000000046";

    /// <summary>
    /// Called from a class's regasm register hook. Regasm writes the class as an in-process
    /// server; this turns it into a class served by the local service: the CLSID names the
    /// AppID, and the AppID names the service.
    /// </summary>
    public static void RegasmRegisterLocalService(Type t, Guid appId, string serviceName)
    {
        using (RegistryKey clsidKey = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + t.GUID.ToString("B")))
        {
            clsidKey.SetValue("AppID", appId.ToString("B"));
            clsidKey.DeleteSubKeyTree("InprocServer32", false);
        }
        using (RegistryKey appIdKey = Registry.ClassesRoot.CreateSubKey(@"AppID\" + appId.ToString("B")))
        {
            appIdKey.SetValue("LocalService", serviceName);
        }
    }

    /// <summary>
    /// Called from a class's regasm unregister hook: removes what RegasmRegisterLocalService wrote.
    /// </summary>
    public static void RegasmUnregisterLocalService(Type t, Guid appId)
    {
        using (RegistryKey clsidKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + t.GUID.ToString("B"), true))
        {
            if (clsidKey != null)
            {
                clsidKey.DeleteValue("AppID", false);
            }
        }
        Registry.ClassesRoot.DeleteSubKeyTree(@"AppID\" + appId.ToString("B"), false);
    }
}
