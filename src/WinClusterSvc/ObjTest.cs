using System.Runtime.InteropServices;

namespace WinClusterSvc
{
    /// <summary>
    /// A COM object that a client can create from the service, with no methods of its own.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None), Guid(ClassId)]
    public class ObjTest
    {
        internal const string ClassId = "AAAEE876-296D-4B92-85E5-02481A5864AC";
    }
}
