// Stand-in for Windows Management Instrumentation (placeholder while the stand-in is written).
namespace System.Management
{
    public class ManagementScope { }
}
