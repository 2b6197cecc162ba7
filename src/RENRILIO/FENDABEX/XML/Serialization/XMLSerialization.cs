/*
 * Turns HypervVm lists, the Hyper-V interop object, string maps, VHD lists and file-server, share
 * and file lists into XML text and back. Each conversion goes through one generic Serialize or
 * Deserialize helper built on XmlSerializer. SerializeHypervVMList adds a pass after plain
 * serialization: it loads the text into an XmlDocument and strips from each VM element the child
 * elements and unqualified attributes that the VM's SerialisedAttributes does not name.
 * Deserializing does no filtering.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.FileServer;
using RENRILIO.FENDABEX.WMI.Virtualization;
using FileShare = RENRILIO.FENDABEX.FileServer.FileShare;

namespace RENRILIO.FENDABEX.XML.Serialization
{
    /// <summary>
    /// Converts the objects that the COM methods take and return to and from XML text.
    /// </summary>
    public static class XMLSerialization
    {
        /// <summary>
        /// A VM whose SerialisedAttributes is set is written with only the properties it names.
        /// </summary>
        public static string SerializeHypervVMList(List<HypervVm> vms)
        {
            // The whole list is serialized first and filtered afterwards, so XmlSerializer still
            // decides the element names and their order.
            string xml = Serialize(vms);
            // A null list, or one where no VM sets SerialisedAttributes, returns the serializer's
            // text untouched. TrueForAll is true on an empty list, so an empty list is never
            // parsed.
            if (vms == null || vms.TrueForAll(vm => vm.SerialisedAttributes == null))
            {
                return xml;
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // The VM elements are the root's children, in the order of the list.
            XmlNodeList vmNodes = doc.DocumentElement.ChildNodes;
            for (int i = 0; i < vms.Count; i++)
            {
                if (vms[i].SerialisedAttributes == null)
                {
                    continue;
                }
                // The i-th VM of the list is matched to the i-th child of the root element.
                XmlElement vmNode = (XmlElement)vmNodes[i];
                // The XPath selects child elements and attributes with no namespace, so xmlns and
                // xsi declarations stay. ToList takes a snapshot so that removing nodes does not
                // disturb the loop. Names are compared case-sensitively by LocalName: with
                // {"VmName","VmGuidName"}, only those two elements survive, and list elements such
                // as VhdList are dropped.
                foreach (XmlNode property in vmNode.SelectNodes("*|@*[namespace-uri()='']").Cast<XmlNode>().ToList())
                {
                    if (!vms[i].SerialisedAttributes.Contains(property.LocalName))
                    {
                        if (property is XmlAttribute)
                        {
                            vmNode.RemoveAttributeNode((XmlAttribute)property);
                        }
                        else
                        {
                            vmNode.RemoveChild(property);
                        }
                    }
                }
            }
            return doc.OuterXml;
        }

        public static List<HypervVm> DeserializeHyperVVms(string xml)
        {
            return Deserialize<List<HypervVm>>(xml);
        }

        public static string SerializeHypervInterop(HypervSvcInterop svcInterop)
        {
            return Serialize(svcInterop);
        }

        public static HypervSvcInterop DeserializeHyperVInteropInfo(string xml)
        {
            return Deserialize<HypervSvcInterop>(xml);
        }

        public static List<StringToStringMapEntry> DeserializeStringToStringMap(string xml)
        {
            return Deserialize<List<StringToStringMapEntry>>(xml);
        }

        public static List<VhdInfo> DeserializeVhdInfoList(string xml)
        {
            return Deserialize<List<VhdInfo>>(xml);
        }

        public static string SerializeFileServerList(List<ClusterFileServer> fileServers)
        {
            return Serialize(fileServers);
        }

        public static string SerializeFileShareList(List<FileShare> fileShares)
        {
            return Serialize(fileShares);
        }

        public static string SerializeFileOrFolderList(List<FileOrFolder> filesOrFolders)
        {
            return Serialize(filesOrFolders);
        }

        private static string Serialize<T>(T value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Malformed XML, or a root element that does not match T, makes XmlSerializer throw
        /// InvalidOperationException, which reaches the caller.
        /// </summary>
        private static T Deserialize<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
