// Stand-in for Windows PowerShell (System.Management.Automation): the WMI access that the commands share,
// and Get-WmiObject. Every command reads and changes the WMI repository through System.Management.
using System.Collections.Generic;
using System.Linq;

namespace System.Management.Automation
{
    internal static partial class Engine
    {
        private const string VirtualizationNamespace = @"root\virtualization\v2";
        private const string ClusterNamespace = @"root\MSCluster";

        static Engine()
        {
            Add("Get-WmiObject", "Class,Namespace,Property,Filter,ComputerName", c =>
                Query(Connect(c["ComputerName"], c["Namespace"] ?? @"root\cimv2"),
                      "SELECT " + (c["Property"] ?? "*") + " FROM " + c["Class"] + (c.Has("Filter") ? " WHERE " + c["Filter"] : string.Empty))
                .Select(m => new PSObject(m)));
            AddClusterCommands();
        }

        /// <summary>A namespace on a computer; an empty computer name is this one.</summary>
        private static ManagementScope Connect(string computer, string nameSpace)
        {
            ManagementScope scope = new ManagementScope(string.IsNullOrEmpty(computer) ? nameSpace : @"\\" + computer + @"\" + nameSpace);
            scope.Connect();
            return scope;
        }

        private static List<ManagementObject> Query(ManagementScope scope, string wql)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql)))
            {
                return searcher.Get().Cast<ManagementObject>().ToList();
            }
        }

        private static bool Same(object a, string b)
        {
            return string.Equals(Convert.ToString(a), b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
