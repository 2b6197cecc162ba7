using System.Collections.Generic;

namespace RENRILIO.FENDABEX.WMI.MSCluster
{
    /// <summary>
    /// Kind of storage whose cluster volumes are listed.
    /// </summary>
    public enum ClusterStorageType
    {
        Unknown,
        CSV
    }

    /// <summary>
    /// MSCluster_Node.State values.
    /// </summary>
    public enum ClusterNodeState
    {
        Up = 0
    }

    /// <summary>
    /// MSCluster_Network.State values.
    /// </summary>
    public enum ClusterNetworkState
    {
    }

    /// <summary>
    /// MSCluster_Network.Role values.
    /// </summary>
    public enum ClusterNetworkRole
    {
        None = 0
    }

    /// <summary>
    /// A cluster (MSCluster_Cluster).
    /// </summary>
    public class MSCluster
    {
        public string Name { get; set; }
        public string Status { get; set; }
        /// <summary>0 is a cluster without an administrative access point (IP-less).</summary>
        public uint AdminAccessPoint { get; set; }
        /// <summary>False on systems whose MSCluster_Cluster has no AdminAccessPoint.</summary>
        public bool AccessPointSupported { get; set; } = true;
    }

    /// <summary>
    /// A cluster node (MSCluster_Node).
    /// </summary>
    public class MSClusterNode
    {
        /// <summary>
        /// The node states that callers compare State with; ONLINE is ClusterNodeState.Up.
        /// </summary>
        public enum NodeState
        {
            ONLINE = (int)ClusterNodeState.Up
        }

        public uint MajorVersion { get; set; }
        public uint MinorVersion { get; set; }
        public string Name { get; set; }
        public ClusterNodeState State { get; set; }
    }

    /// <summary>
    /// A cluster network (MSCluster_Network).
    /// </summary>
    public class MSClusterNetwork
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string AddressMask { get; set; }
        public ClusterNetworkState State { get; set; }
        public ClusterNetworkRole Role { get; set; }
        public List<string> Ipv4PrefixLengths { get; } = new List<string>();
        public List<string> Ipv6PrefixLengths { get; } = new List<string>();
        public List<string> Ipv4Addresses { get; set; }
        public List<string> Ipv6Addresses { get; set; }
    }

    /// <summary>
    /// A network interface of a cluster node (MSCluster_NetworkInterface).
    /// </summary>
    public class MSClusterNetworkInterface
    {
        public string Adapter { get; set; }
        public string Address { get; set; }
        public string DeviceId { get; set; }
        public string Name { get; set; }
        public string Network { get; set; }
        public string AdapterId { get; set; }
        public string Node { get; set; }
        public string[] IPv4AddressArray { get; set; }
        public string[] IPv6AddressArray { get; set; }
    }

    /// <summary>
    /// A cluster shared volume (MSCluster_ClusterSharedVolume) and its owner node.
    /// </summary>
    public class MSClusterCSV
    {
        public string Name { get; set; }
        public string VolumeName { get; set; }
        public int BackupState { get; set; }
        public string OwnerNode { get; set; }
    }

    /// <summary>
    /// A clustered disk and the drive letters or mount points of its partitions.
    /// </summary>
    public class ShareDisk
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public string DriveLetter { get; set; }
        public List<string> DriveLetters { get; } = new List<string>();
    }

    /// <summary>
    /// A private property of a cluster resource to write: Type is "string" or "int".
    /// </summary>
    public class MSClusterParameters
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
