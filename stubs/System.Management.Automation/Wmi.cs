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
            AddHyperVCommands();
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

        /// <summary>The first instance of a service class in the namespace that holds mo.</summary>
        private static ManagementObject Service(ManagementObject mo, string serviceClass)
        {
            return Query(Connect((string)mo["__SERVER"], (string)mo["__NAMESPACE"]), "SELECT * FROM " + serviceClass).First();
        }

        /// <summary>
        /// Invokes a method; a return value other than 0, or 4096 with a job that did not complete, is an
        /// error.
        /// </summary>
        private static ManagementBaseObject Call(ManagementObject target, string method, params object[] nameValuePairs)
        {
            ManagementBaseObject inParams = target.GetMethodParameters(method);
            for (int i = 0; i < nameValuePairs.Length; i += 2)
            {
                inParams[(string)nameValuePairs[i]] = nameValuePairs[i + 1];
            }
            ManagementBaseObject outParams = target.InvokeMethod(method, inParams, null);
            uint result = Convert.ToUInt32(outParams["ReturnValue"]);
            if (result == 4096)
            {
                ManagementObject job = new ManagementObject((string)outParams["Job"]);
                if (Convert.ToUInt16(job["JobState"]) != 7)
                {
                    throw new InvalidOperationException(string.Format("{0} failed: {1}", method, job["ErrorDescription"]));
                }
            }
            else if (result != 0)
            {
                throw new InvalidOperationException(string.Format("{0} failed with return value {1}.", method, result));
            }
            return outParams;
        }

        /// <summary>The object a method made: its out-parameter, or the job's affected element of that class.</summary>
        private static ManagementObject Produced(ManagementBaseObject outParams, string outName, string resultClass)
        {
            if (Convert.ToUInt32(outParams["ReturnValue"]) == 0)
            {
                return new ManagementObject((string)outParams[outName]);
            }
            return Methods.Related(new ManagementObject((string)outParams["Job"]), resultClass, "Msvm_AffectedJobElement").First();
        }

        /// <summary>Deletes mo and its links of the association class.</summary>
        private static void Remove(ManagementObject mo, string assocClass)
        {
            foreach (ManagementObject link in mo.GetRelationships(assocClass))
            {
                link.Delete();
            }
            mo.Delete();
        }

        private static bool Same(object a, string b)
        {
            return string.Equals(Convert.ToString(a), b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
