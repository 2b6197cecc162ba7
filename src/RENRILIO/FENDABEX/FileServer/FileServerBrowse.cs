/*
 * Lists the folders and files under a path and gathers the file servers of a cluster or host, each
 * with its shares, as XML-serializable objects. The cluster and CIMv2 data providers return the
 * raw file server and share data. FileServerBrowse merges the two, matching each server name
 * against the keys of a name-to-shares map. Every public method logs any exception, then rethrows
 * it as a plain Exception whose message is the method name, " : " and the original message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.WMI.MSCluster;
using RENRILIO.FENDABEX.WMI.CIMv2;
using System.Reflection;
using System.Xml.Serialization;

namespace RENRILIO.FENDABEX.FileServer
{
    [XmlRoot(ElementName = "FileOrFolder", IsNullable = false)]
    public class FileOrFolder
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public bool IsFolder { get; set; }

        /// <summary>
        /// Size of the file
        /// </summary>
        [XmlAttribute]
        public long Size { get; set; }

        /// <summary>
        /// The parameterless constructor lets XmlSerializer create the object, which it needs to
        /// read FileOrFolder from XML; it starts with an empty name, a file flag and a zero size.
        /// </summary>
        public FileOrFolder()
        {
            Name = String.Empty;
            IsFolder = false;
            Size = 0;
        }

        /// <summary>
        /// Used for folders, so Size stays 0; folder sizes are never measured.
        /// </summary>
        public FileOrFolder(String name, Boolean isFolder)
        {
            Name = name;
            IsFolder = isFolder;
            Size = 0;
        }

        /// <summary>
        /// size is the file length in bytes.
        /// </summary>
        public FileOrFolder(String name, Boolean isFolder, long size)
        {
            Name = name;
            IsFolder = isFolder;
            Size = size;
        }
    }

    /// <summary>
    /// Inside this namespace the name FileShare binds to this class rather than
    /// System.IO.FileShare, because types declared in the enclosing namespace take precedence over
    /// those imported by using directives.
    /// </summary>
    [XmlRoot(ElementName = "FileShare", IsNullable = false)]
    public class FileShare
    {
        private string name = String.Empty;
        [XmlAttribute]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private string path = String.Empty;
        [XmlAttribute]
        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        private string description = String.Empty;
        [XmlAttribute]
        public string Description
        {
            get { return description; }
            set { description = value; }
        }
    }



    [XmlRoot(ElementName = "FileServer", IsNullable = false)]
    public class ClusterFileServer
    {
        private string name = String.Empty;
        [XmlAttribute]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private string dnsName = String.Empty;
        [XmlAttribute]
        public string DnsName
        {
            get { return dnsName; }
            set { dnsName = value; }
        }

        private string ownerNode = String.Empty;
        [XmlAttribute]
        public string OwnerNode
        {
            get { return ownerNode; }
            set { ownerNode = value; }
        }

        /// <summary>
        /// Starts as null with no initializer, so a server stays share-less until a browse method
        /// assigns a list.
        /// </summary>
        private List<FileShare> shares;

        /// <summary>
        /// Each share is written as its own Shares element directly inside FileServer, with no
        /// wrapping list element; a null list writes nothing.
        /// </summary>
        [XmlElement]
        public List<FileShare> Shares
        {
            get { return shares; }
            set { shares = value; }
        }


        /// <summary>
        /// Held as text but read as a number: GetFileServersByCluster runs Int32.Parse on it, so an
        /// empty or non-numeric value makes that whole call fail.
        /// </summary>
        private String type = String.Empty;
        [XmlAttribute]
        public String Type
        {
            get { return type; }
            set { type = value; }
        }
    }


    /// <summary>
    /// Functions that are related to browse windows.
    /// </summary>
    public static class FileServerBrowse
    {
        /// <summary>
        /// Get the names of the folders and files under a share
        /// </summary>
        /// <param name="shareName">Name of the share</param>
        /// <returns>Path and name of the folder and file</returns>
        public static List<FileOrFolder> GetFilesOrFoldersByShare(String shareName)
        {
            // Folders are added before files, so callers see every folder ahead of every file in
            // the result.
            var retValue = new List<FileOrFolder>();

            Logging.LogCreate().Info(String.Format("Get the files and folders under the share or path {0}", shareName));

            // Backslash and forward slash both separate the parts of a listed path.
            char[] delimiter = new char[] { '\\', '/' };
            try
            {
                Logging.LogCreate().Debug("Start getting directories.");
                // Directory.GetDirectories throws on a missing, inaccessible or malformed path;
                // the catch below turns that into the method's single error path.
                string[] dirs = Directory.GetDirectories(shareName);
                Logging.LogCreate().Debug("Finished getting directories");
                foreach (string s in dirs)
                {
                    // The last non-empty segment after splitting on the separators is the bare name;
                    // for "\\srv\share\dir" this gives "dir".
                    string[] folder = s.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                    // The check skips an entry whose path is made only of separators, since
                    // splitting it leaves no segments.
                    if (folder.Length > 0)
                    {
                        string foldername = folder[folder.Length - 1];
                        Logging.LogCreate().Debug(String.Format("Got the folder {0}", foldername));
                        retValue.Add(new FileOrFolder(folder[folder.Length - 1], true));
                    }
                }
                Logging.LogCreate().Debug("Start getting files.");
                String[] files = Directory.GetFiles(shareName);
                Logging.LogCreate().Debug("Finished getting files.");
                foreach (String s in files)
                {
                    // "C:/data/a.txt" splits into "C:", "data" and "a.txt", so the stored name is
                    // "a.txt".
                    string[] file = s.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                    if (file.Length > 0)
                    {
                        string filename = file[file.Length - 1];
                        Logging.LogCreate().Debug(String.Format("Got the file {0}", filename));
                        // The size comes from a fresh FileInfo for each file, which is one more
                        // file system query per entry.
                        retValue.Add(new FileOrFolder(file[file.Length - 1], false, new FileInfo(s).Length));
                    }
                }
            }
            catch (Exception ex)
            {
                String errorMessage = MethodBase.GetCurrentMethod().Name + " : " + ex.Message;
                Logging.LogCreate().Error(String.Format("Failed to get the files and folders of the path {0} : {1}", shareName, errorMessage));
                // The new exception keeps only the method name and the message text of the
                // original.
                throw new Exception(errorMessage);
            }

            return retValue;
        }

        /// <summary>
        /// Get the file servers in a cluster. Only get the configuration of the fileserver, no shares included
        /// </summary>
        /// <param name="clusterName">Name of the cluster to get the file servers.</param>
        /// <returns>all the file servers in the cluster</returns>
        public static List<ClusterFileServer> GetOnlyFileServers(String  clusterName)
        {
            // Returns the provider's list unchanged, so no Shares are filled in, unlike
            // GetFileServersByCluster.
            ClusterDataProvider cluster = new ClusterDataProvider();

            try
            {
                return cluster.GetFileServerByCluster(clusterName);
            }
            catch (Exception ex)
            {
                String errorMessage = MethodBase.GetCurrentMethod().Name + " : " + ex.Message;
                Logging.LogCreate().Error(String.Format("Failed to get file servers : {0}", errorMessage));
                throw new Exception(errorMessage);
            }
        }

        /// <summary>
        /// Get the file servers for a cluster.
        /// </summary>
        /// <param name="clusterName">Name of the cluster to get the file servers.</param>
        /// <returns>all the file servers in the cluster</returns>
        public static List<ClusterFileServer> GetFileServersByCluster(String  clusterName)
        {
            ClusterDataProvider cluster = new ClusterDataProvider();
            Cimv2DataProvider cimv2 = new Cimv2DataProvider();
            List<ClusterFileServer> retValue = new List<ClusterFileServer>();

            try
            {
                //
                // Get the File Server configuration
                //
                Logging.LogCreate().Info("Get the file servers");

                // Servers whose Type parses to 100 are grouped by owner node for a per-node share
                // lookup; every other server goes to the scale-out list, whose shares are read
                // once from the local machine.
                List<ClusterFileServer> fileservers = cluster.GetFileServerByCluster(clusterName);
                List<ClusterFileServer> scaleoutFileServers = new List<ClusterFileServer>();
                // Keys compare case-insensitively, so "NODE1" and "node1" share one entry and one
                // share query.
                Dictionary<String, List<String>> generalNameServers = new Dictionary<string, List<string>>(StringComparer.InvariantCultureIgnoreCase);
                foreach (ClusterFileServer fs in fileservers)
                {
                    // A Type that is not a whole number makes Int32.Parse throw, and the catch
                    // below then fails the whole call.
                    if (Int32.Parse(fs.Type) == 100)
                    {
                        if (generalNameServers.ContainsKey(fs.OwnerNode))
                        {
                            generalNameServers[fs.OwnerNode].Add(fs.Name);
                        }
                        else
                        {
                            List<String> names = new List<string>();
                            names.Add(fs.Name);
                            generalNameServers.Add(fs.OwnerNode, names);
                        }
                    }
                    else
                    {
                        scaleoutFileServers.Add(fs);
                    }
                }

                // 
                // Get the File Shares that owned by the Cluster Node directly.
                //
                if (generalNameServers.Count > 0)
                {
                    Logging.LogCreate().Info("Get the file shares for the general file servers");
                    // One CIMv2 share query runs per distinct owner node, not one per server.
                    foreach (String node in generalNameServers.Keys)
                    {
                        Dictionary<String, List<FileShare>> shares = cimv2.GetFileShares(node);
                        foreach (String ns in generalNameServers[node])
                        {
                            // A new object is built rather than reusing fs from the provider, so
                            // only Name, OwnerNode, Type and Shares are set; DnsName keeps its
                            // empty default.
                            ClusterFileServer fs = new ClusterFileServer();
                            fs.Name = ns;
                            fs.OwnerNode = node;
                            fs.Type = "100";

                            // The lookup uses the upper-cased server name, so it only finds share
                            // keys stored in upper case.
                            String nameTemp = ns.ToUpper();
                            if (shares.ContainsKey(nameTemp))
                            {
                                fs.Shares = shares[nameTemp];
                                retValue.Add(fs);
                            }
                            else
                            {
                                // A server with no shares is logged and left out of the result, so
                                // the result can hold fewer servers than the cluster reports.
                                Logging.LogCreate().Error(String.Format("File Server {0} does not have any shares", ns));
                            }
                        }
                    }
                }

                // 
                // Get the File Shares for the scale out file servers.
                //
                if (scaleoutFileServers.Count > 0)
                {
                    Logging.LogCreate().Info("Get the file shares for the scale out file servers.");
                    // "." names the local machine, so scale-out shares are read from the machine
                    // running this code rather than from an owner node.
                    Dictionary<String, List<FileShare>> shares = cimv2.GetFileShares(".");
                    foreach (String rsName in shares.Keys)
                    {
                        foreach (ClusterFileServer fs in scaleoutFileServers)
                        {
                            // A scale-out server whose name matches no share key gets no Shares
                            // and is left out of the result without any log entry.
                            if (fs.Name.Equals(rsName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                fs.Shares = shares[rsName];
                                // Scale-out servers are appended after all type-100 servers, in
                                // the order of the share map's keys.
                                retValue.Add(fs);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                String errorMessage = MethodBase.GetCurrentMethod().Name + " : " + ex.Message;
                Logging.LogCreate().Error(String.Format("Failed to get the file servers : {0}", errorMessage));
                throw new Exception(errorMessage);
            }

            return retValue;
        }

        /// <summary>
        /// Unlike GetFileServersByCluster, every server the cluster provider returns for the host
        /// is kept, with or without shares, and share names are matched against the host's own
        /// share map.
        /// </summary>
        public static List<ClusterFileServer> GetFileServersByHost(String hostName)
        {
            ClusterDataProvider cluster = new ClusterDataProvider();
            Cimv2DataProvider cimv2 = new Cimv2DataProvider();
            // Stays null only if the provider call throws, and the catch then rethrows, so a
            // normal return gives the provider's list.
            List<ClusterFileServer> RetValue = null;

            try
            {
                RetValue = cluster.GetFileServers(hostName);
                Dictionary<String, List<FileShare>> shares = cimv2.GetFileShares(hostName);
                foreach (ClusterFileServer csfs in RetValue)
                {
                    String fileServerName = csfs.Name.ToUpper();
                    // A server with no matching key keeps Shares as null, so callers of this
                    // method must handle a null share list.
                    if (shares.ContainsKey(fileServerName))
                    {
                        csfs.Shares = shares[fileServerName];
                    }
                    else
                    {
                        Logging.LogCreate().Warn(String.Format("No file shares for the file server {0}", fileServerName));
                    }
                }
            }
            catch (Exception ex)
            {
                String errorMessage = MethodBase.GetCurrentMethod().Name + " : " + ex.Message;
                Logging.LogCreate().Error(String.Format("Failed to get the file servers : {0}", errorMessage));
                throw new Exception(errorMessage);
            }

            return RetValue;
        }

        /// <summary>
        /// Get the file shares for the file server.
        /// </summary>
        /// <param name="fileServerName">Name of the file server.</param>
        /// <returns></returns>
        public static List<FileShare> GetFileShares(String  fileServerName, String hostName)
        {
            try
            {
                // This rebuilds the host's full server and share list on every call, so each
                // lookup costs one cluster query and one CIMv2 query.
                List<ClusterFileServer> FileServers = GetFileServersByHost(hostName);
                foreach (ClusterFileServer fs in FileServers)
                {
                    if (fs.Name.Equals(fileServerName, StringComparison.InvariantCultureIgnoreCase)
                        || fs.DnsName.Equals(fileServerName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // This can return null when the matched server had no shares, because
                        // GetFileServersByHost leaves its Shares unset.
                        return fs.Shares;
                    }
                }
            }
            catch (Exception ex)
            {
                String errorMessage = MethodBase.GetCurrentMethod().Name + " : " + ex.Message;
                Logging.LogCreate().Error(String.Format("Failed to get the file shares : {0}", errorMessage));
                throw new Exception(errorMessage);
            }

            // Null here means no server on the host matched by name or DNS name, which is a
            // different case from a matched server with no shares.
            return null;
        }


        /// <summary>
        /// Get the file shares for the file server.
        /// </summary>
        /// <param name="fileServerName">Name of the file server.</param>
        /// <returns></returns>
        public static List<FileShare> GetFileShares(String fileServerName)
        {
            Cimv2DataProvider cimv2 = new Cimv2DataProvider();

            try
            {
                return cimv2.GetFileSharesByFileServer(fileServerName);
            }
            catch (Exception ex)
            {
                String errorMessage = MethodBase.GetCurrentMethod().Name + " : " + ex.Message;
                Logging.LogCreate().Error(String.Format("Failed to get the file shares of the file server {0} : {1}", fileServerName, errorMessage));
                throw new Exception(errorMessage);
            }
        }
    }
}
