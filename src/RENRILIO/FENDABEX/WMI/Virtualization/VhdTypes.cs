using System;
using System.Collections.Generic;

namespace RENRILIO.FENDABEX.WMI.Virtualization
{
    /// <summary>
    /// One virtual hard disk of a VM with the controller slot it sits on.
    /// </summary>
    public class VhdInfo
    {
        public string VhdFilePath { get; set; }
        public ulong Size { get; set; }
        public string Id { get; set; }
        public string UniqueID { get; set; }
        public string SnapId { get; set; }
        public bool IsUserSnap { get; set; }
        public string VhdControllerNumber { get; set; }
        /// <summary>Holds the controller's description (its ElementName).</summary>
        public string VhdControllerType { get; set; }
        public string VhdControllerAddress { get; set; }

        public VhdInfo()
        {
        }

        public VhdInfo(string vhdFilePath, ulong size, string id, string uniqueId)
        {
            VhdFilePath = vhdFilePath;
            Size = size;
            Id = id;
            UniqueID = uniqueId;
        }

        public void SetVhdControllerInfo(string controllerNumber, string controllerType, string controllerAddress)
        {
            VhdControllerNumber = controllerNumber;
            VhdControllerType = controllerType;
            VhdControllerAddress = controllerAddress;
        }
    }

    /// <summary>
    /// One disk of a VM's disk chain: the file (Child), its parent file (null at the base) and
    /// the changed extents found for it.
    /// </summary>
    public class VhdMap
    {
        public string Child { get; set; }
        public string Id { get; set; }
        public string UniqueID { get; set; }
        public ulong Size { get; set; }
        public string Parent { get; set; }
        public string DiskInstanceId { get; set; }
        public string SnapId { get; set; }
        public bool IsUserSnap { get; set; }
        public string VhdControllerNumber { get; set; }
        /// <summary>Holds the controller's description (its ElementName).</summary>
        public string VhdControllerType { get; set; }
        public string VhdControllerAddress { get; set; }
        public List<RCTExtents> RCTExtentsList { get; set; }
        public string RCTExtentsFile { get; set; }

        public VhdMap()
        {
        }

        public VhdMap(string child, string id, string uniqueId, ulong size, string parent, string diskInstanceId)
        {
            Child = child;
            Id = id;
            UniqueID = uniqueId;
            Size = size;
            Parent = parent;
            DiskInstanceId = diskInstanceId;
        }

        public void SetControllerInfo(string controllerNumber, string controllerType, string controllerAddress)
        {
            VhdControllerNumber = controllerNumber;
            VhdControllerType = controllerType;
            VhdControllerAddress = controllerAddress;
        }
    }

    /// <summary>
    /// One changed byte range of a disk, as resilient change tracking reports it.
    /// </summary>
    public class RCTExtents
    {
        public ulong Offset { get; set; }
        public ulong Length { get; set; }
    }

    /// <summary>
    /// A configuration or runtime file of a VM.
    /// </summary>
    public class FilePath
    {
        public string FilePathName { get; set; }
    }

    /// <summary>
    /// A key/value pair that XML serialization can write (a dictionary cannot). Two entries with
    /// the same key and value are equal.
    /// </summary>
    public class StringToStringMapEntry
    {
        public string Key { get; set; }
        public string Value { get; set; }

        public override bool Equals(object obj)
        {
            StringToStringMapEntry other = obj as StringToStringMapEntry;
            return other != null && Key == other.Key && Value == other.Value;
        }

        public override int GetHashCode()
        {
            return (Key ?? String.Empty).GetHashCode() ^ (Value ?? String.Empty).GetHashCode();
        }
    }

    /// <summary>
    /// The checkpoint a disk belongs to.
    /// </summary>
    public class VmInstance
    {
        public string SnapId { get; set; }
        public bool IsUserSnap { get; set; }
    }
}
