// Stand-in for Windows PowerShell's FailoverClusters module: its commands read and change the failover
// cluster's WMI objects (root\MSCluster).
using System.Collections.Generic;
using System.Linq;

namespace System.Management.Automation
{
    internal static partial class Engine
    {
        private static void AddClusterCommands()
        {
            Add("Get-Cluster", "Name", c =>
                Query(ClusterScope(c["Name"]), "SELECT * FROM MSCluster_Cluster").Select(m => new PSObject(m, "Name", m["Name"])));
            Add("Get-ClusterNode", "Cluster", c =>
                Query(ClusterScope(c["Cluster"]), "SELECT * FROM MSCluster_Node").Select(m => new PSObject(m, "Name", m["Name"])));
        }

        /// <summary>
        /// The cluster's namespace: this computer's when the name is empty, ".", its cluster's name or one
        /// of its nodes' names; otherwise the named computer's.
        /// </summary>
        private static ManagementScope ClusterScope(string name)
        {
            if (string.IsNullOrEmpty(name) || name == ".") return Connect(null, ClusterNamespace);
            try
            {
                ManagementScope local = Connect(null, ClusterNamespace);
                if (Query(local, "SELECT * FROM MSCluster_Cluster").Concat(Query(local, "SELECT * FROM MSCluster_Node")).Any(m => Same(m["Name"], name)))
                {
                    return local;
                }
            }
            catch (Exception e) when (e is ManagementException || e is System.Runtime.InteropServices.COMException)
            {
                // This computer is no cluster node: the named computer is asked.
            }
            return Connect(name, ClusterNamespace);
        }
    }
}
