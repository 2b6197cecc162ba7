using System;
using System.Runtime.InteropServices;

namespace WinClusterSvc
{
    /// <summary>
    /// Contexts in which a class object is offered (the COM runtime's CLSCTX values).
    /// </summary>
    [Flags]
    internal enum CLSCTX
    {
        LOCAL_SERVER = 0x4
    }

    /// <summary>
    /// How a class object is registered (the COM runtime's REGCLS values).
    /// </summary>
    [Flags]
    internal enum REGCLS
    {
        MULTIPLEUSE = 1,
        SUSPENDED = 4
    }

    /// <summary>
    /// The COM runtime (ole32) calls through which the service publishes its class objects.
    /// </summary>
    internal static class WinClusterSvcComNative
    {
        [DllImport("ole32.dll")]
        internal static extern int CoRegisterClassObject(ref Guid rclsid, [MarshalAs(UnmanagedType.Interface)] IClassFactory pUnk, CLSCTX dwClsContext, REGCLS flags, out int lpdwRegister);

        [DllImport("ole32.dll")]
        internal static extern int CoResumeClassObjects();

        [DllImport("ole32.dll")]
        internal static extern int CoRevokeClassObject(int dwRegister);
    }
}
