// TEMP: stands in for ManagementObject.Delete until the WMI stand-in (stubs/System.Management) has it; the
// instance method takes over as soon as it exists, and this file goes.
namespace System.Management.Automation
{
    internal static class PendingDelete
    {
        internal static void Delete(this ManagementObject instance)
        {
            throw new NotSupportedException(string.Format("Deleting {0} needs ManagementObject.Delete, which the WMI stand-in lacks so far.", instance.Path.Path));
        }
    }
}
