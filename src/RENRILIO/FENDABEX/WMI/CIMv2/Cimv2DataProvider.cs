/*
 * Module Description: Cimv2DataProvider class implements WMI queries related to Cimv2 class
 */ 

using System;
using System.Management;
using System.ServiceProcess ;
using System.Management.Automation ;
using System.Collections.Generic ;
using RENRILIO.FENDABEX.Common ;
using RENRILIO.FENDABEX.FileServer ;
using RENRILIO.FENDABEX.WMI.MSCluster ;

namespace RENRILIO.FENDABEX.WMI.CIMv2 {
    public class Cimv2DataProvider : WmiBase {

        #region Private Data Members

        /// <summary>
        /// WMI namespace passed to GetWmiConnection by each service, product, OS and feature
        /// method. GetFileShares builds its own path string instead and does not use this constant.
        /// </summary>
        const string wmi_cimv2_name_space = @"root\CIMV2";

        #endregion

        /// <summary>
        /// Escape a value so it can be placed inside a quoted WQL string or object path.
        /// </summary>
        internal static String EscapeWqlString(String value) {
            // A null value is returned unchanged, so callers still have to cope with a null
            // product or service name themselves.
            if (value == null)
                return value;
            // Backslashes are doubled before quotes are escaped. The other order would double the
            // backslash that was just added for each quote. For example, a'b\c becomes a\'b\\c.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        #region File Share Information
        /// <summary>
        /// Get all the file shares defined in host
        /// </summary>
        /// <param name="hostName">host name</param>
        /// <returns>the file shares collection dictionary, whose key is the file server name.</returns>
        public Dictionary<String, List<FileShare>> GetFileShares(String hostName) {
            // An empty fileServerName makes the overload below run the unfiltered query, so every
            // disk share on the host is grouped by server.
            return GetFileShares(hostName, String.Empty);
        }

        /// <summary>
        /// Get all the file shares defined in host
        /// </summary>
        /// <param name="hostName">host name</param>
        /// <param name="fileServerName">File server name</param>
        /// <returns>the file shares collection dictionary, whose key is the file server name.</returns>
        public Dictionary<String, List<FileShare>> GetFileShares(String hostName, String fileServerName) {
            // Keys ignore case, so shares reported under FS1 and fs1 land in one list. The lookup
            // by cluster file server name in GetFileSharesByFileServer also ignores case.
            Dictionary<String, List<FileShare>> fileshares = new Dictionary<String, List<FileShare>>(StringComparer.InvariantCultureIgnoreCase);

            // The searcher and collection are declared outside the try so the finally block can
            // dispose whichever of them was created before a failure.
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection col = null;

            String connectionParam = String.Empty;
            // An empty host name selects the local root\cimv2 namespace. Any other value forms a
            // path such as \\NODE1\root\cimv2.
            if (hostName != String.Empty) {
                connectionParam = @"\\" + hostName + @"\root\cimv2";
            } else {
                connectionParam = @"root\cimv2";
            }

            try {
                Logging.LogCreate().Info(String.Format("Get the file shares under the host {0}", hostName));
                ManagementScope mgmtScope = new ManagementScope(connectionParam, null);
                // Connecting here, inside the try, means an unreachable host or a denied
                // connection fails at this point. The catch below then rethrows it with the method
                // name prefixed.
                mgmtScope.Connect();
                Logging.LogCreate().Info(String.Format("Connected with management scope. Start query execution."));

                String queryString = null;
                // Only an exactly empty fileServerName skips the filter. Any other value, even
                // whitespace, is used as a substring filter.
                if (fileServerName == String.Empty) {
                    queryString = "Select Name, Path, Description, Type from Win32_Share";
                } else {
                    // With % on both sides, LIKE keeps every share whose Name contains the filter
                    // anywhere. For example, FS1 also matches \\FS10\Docs. Such extra shares go
                    // under their own dictionary key, and GetFileSharesByFileServer reads only the
                    // key it needs.
                    queryString = String.Format("Select Name, Path, Description, Type from Win32_Share where name like '%{0}%'", EscapeWqlString(fileServerName)) ;
                }

                ObjectQuery oq = new ObjectQuery(queryString);
                searcher = new ManagementObjectSearcher(mgmtScope, oq);
                // Get runs the query. The loop below enumerates the returned collection.
                col = searcher.Get();
                Logging.LogCreate().Info(String.Format("Finished executing the query {0}.", queryString));

                Logging.LogCreate().Debug(String.Format("Start iterating the query collection got executing the query."));

                foreach (ManagementObject obj in col) {
                    Logging.LogCreate().Info(String.Format("Retrieve the share info"));
                    // Only share names starting with a backslash are considered. These are
                    // expected in the form \\server\share, and names without a leading backslash
                    // are skipped without logging.
                    String name = obj["Name"].ToString();
                    if (name.Length > 0 && name[0] == '\\') {
                        // The starting value is nonzero, so a share whose Type cannot be read
                        // fails the type == 0 test below and is skipped instead of being taken as
                        // a disk share.
                        uint type = 0x80000000;
                        try {
                            // Unboxing to uint throws if Type is null or is not stored as a uint.
                            // The catch logs at debug level and leaves the nonzero default.
                            type = (uint)obj["Type"];
                        } catch (Exception e) {
                            Logging.LogCreate().Debug(String.Format("Failed to get the type for the file share- {0}. Exception- {1}",
                                                               name, e.Message));
                            type = 0x80000000;
                        }

                        // Shares of any type other than 0 are ignored without a log entry.
                        if (type == 0x0) {  //Type of disk drive
                            Logging.LogCreate().Info(String.Format("Start parsing the file share {0}", name));
                            FileShare fs = new FileShare();
                            // The last backslash splits server from share. For \\FS1\Docs, s is 5,
                            // so Name is Docs and the server is Substring(2, 3), which is FS1. A
                            // name such as \\FS1 with no second separator gives s = 1 and a
                            // negative length. That throws, and the outer catch rethrows it as a
                            // plain Exception.
                            int s = name.LastIndexOf('\\');

                            fs.Name = name.Substring(s+1);
                            // ToString on a null Path or Description throws. The whole call then
                            // fails through the outer catch, not just this share.
                            fs.Path = obj["Path"].ToString();
                            fs.Description = obj["Description"].ToString();

                            //2 is the start index after '\\'.
                            String fileServer = name.Substring(2, s - 2);  //file server name
                            // Shares are grouped per server. The first share seen for a server
                            // creates its list, and later ones are appended in query order.
                            if (fileshares.ContainsKey(fileServer)) {
                                fileshares[fileServer].Add(fs);
                            } else {
                                List<FileShare> fileshareList = new List<FileShare>();
                                fileshareList.Add(fs);

                                fileshares.Add(fileServer, fileshareList);
                            }
                            Logging.LogCreate().Info(String.Format("Got the file share: Name {0} path {1} description {2}", 
                                                                   fs.Name, fs.Path, fs.Description));
                        }
                    }
                }
                Logging.LogCreate().Debug(String.Format("Finished iterating the query collection got executing the query."));
            } catch (Exception e) {
                // The message becomes the method name plus the original text, for example
                // "GetFileShares : Access is denied.". A plain Exception is thrown, so callers
                // keep the text but not the original exception type.
                String msg = System.Reflection.MethodBase.GetCurrentMethod().Name
                                                        + " : " + e.Message;
                Logging.LogCreate().Error(String.Format("Failed to get the file shares on the host {0} : {1}",
                                                        hostName, msg));
                throw new Exception(msg);
            } finally {
                // The finally block runs on success and failure alike, so the WMI searcher and
                // result collection are released even when parsing a share throws.
                if (searcher != null)
                    searcher.Dispose();
                if (col != null)
                    col.Dispose();
            }

            Logging.LogCreate().Info(String.Format("Finished getting the file shares."));

            // On success the result is never null. It is an empty dictionary when the host has no
            // matching disk shares.
            return fileshares;
        }

        /// <summary>
        /// Get file shares by file server 
        /// </summary>
        /// <param name="serverName">file server name</param>
        /// <returns>file share collections</returns>
        public List<FileShare> GetFileSharesByFileServer(String serverName) {
            Logging.LogCreate().Debug(String.Format("====>GetFileSharesByFileServer for server {0}", serverName));

            // A new ClusterDataProvider is created on every call. It supplies the cluster's view
            // of the file server, which decides where the share query runs.
            ClusterDataProvider clusterData = new ClusterDataProvider();
            List<FileShare> shareCol = null;

            try {
                Logging.LogCreate().Debug(String.Format("Get the file server info"));
                // A null result leads to the "File Server Not Found!" throw below. That throw is
                // caught and rewrapped like any other failure.
                ClusterFileServer fileServ = clusterData.GetFileServerInfo(serverName);
                Logging.LogCreate().Debug(String.Format("Finished getting the file server info."));
                if (fileServ != null) {
                    String host = null;

                    // Type is a string parsed as an int. A non-numeric value throws
                    // FormatException, which goes to the catch below. When the value equals 114,
                    // the shares are read from the local machine through an empty host. Otherwise
                    // they are read from the node that currently owns the file server.
                    if((int.Parse(fileServ.Type)) == 114) {
                        host = String.Empty;
                    } else {
                        host = fileServ.OwnerNode;
                    }

                    Logging.LogCreate().Debug(String.Format("Start getting the shares."));
                    // serverName doubles as the LIKE filter, so only shares whose names contain it
                    // are fetched from that host.
                    Dictionary<String, List<FileShare>> shares = GetFileShares(host, serverName);
                    Logging.LogCreate().Debug(String.Format("Finished getting the file shares by file server {0}",
                                                             serverName));
                    // The lookup uses fileServ.Name, the name reported by the cluster, not the
                    // caller's serverName. Matching ignores case because of the dictionary's
                    // comparer.
                    if (shares != null && shares.ContainsKey(fileServ.Name)) {
                        // The list is handed back directly from the dictionary built by
                        // GetFileShares; no new list is created here.
                        shareCol = shares[fileServ.Name];
                        foreach (FileShare fs in shareCol) {
                            Logging.LogCreate().Debug(String.Format("The share {0} is found.", fs.Name));
                        }
                    } else {
                        Logging.LogCreate().Warn(String.Format("Did not get any file shares for the file server '{0}'", serverName));
                        // Callers get null, not an empty list, when the server has no disk shares.
                        // They must check for it before iterating.
                        shareCol = null;
                    }
                } else {
                    throw new Exception("File Server Not Found!");
                }
            } catch (Exception e) {
                // Messages nest when GetFileShares fails. For example, the caller sees
                // "GetFileSharesByFileServer : GetFileShares : Access is denied.".
                String msg = System.Reflection.MethodBase.GetCurrentMethod().Name
                                                        + " : " + e.Message;
                Logging.LogCreate().Error(String.Format("Failed to get the file servers and shares : {0}", msg));
                throw new Exception(msg);
            }
            Logging.LogCreate().Debug("<====GetFileSharesByFileServer");
            return shareCol;
        }

        #endregion

        #region Cluster Registry

        /// <summary>
        /// Create windows service on given node.
        /// </summary>
        /// <param name="nodename">name of the node where the service needs to be created.</param>
        /// <param name="svcname">name of the service.</param>
        /// <param name="binpath">path to the service binary.</param>
        /// <param name="displayName">friendly name of the service.</param>
        public bool AddWindowsServiceOnNode(String nodename, String svcname, String binpath,
                String displayName, String startMode = "Manual") {
            // Success is assumed, and res flips to false on a nonzero ReturnValue or on any
            // exception. The method reports failure only through the return value and the log,
            // never by throwing.
            bool res = true;
            try {
                // GetWmiConnection comes from WmiBase and yields the scope for the given node in
                // root\CIMV2.
                ManagementScope mgmtScope = GetWmiConnection(nodename, wmi_cimv2_name_space);

                String managementPath = "Win32_Service";
                ObjectGetOptions options = new ObjectGetOptions();
                ManagementPath classInstancePath = new ManagementPath(managementPath);
                // The class, not an instance, is bound because Win32_Service creates services
                // through a static method on the class.
                ManagementClass classInstance = new ManagementClass(mgmtScope, classInstancePath,
                        options);

                // GetMethodParameters returns an empty input object for create. The properties
                // below fill it by parameter name before the call.
                ManagementBaseObject inParams = classInstance.GetMethodParameters("create");
                // The new service is registered to run in its own process.
                ServiceType type = ServiceType.Win32OwnProcess;

                inParams["Name"] = svcname;
                inParams["DisplayName"] = displayName;
                inParams["PathName"] = binpath;
                inParams["ServiceType"] = type;
                // startMode defaults to Manual and is passed through as given. WMI judges the
                // value and reports a bad one through ReturnValue or an exception.
                inParams["StartMode"] = startMode;

                ManagementBaseObject outparams = classInstance.InvokeMethod("create", inParams, null);
                // A ReturnValue of 0 means the service was created. Any other code is logged as a
                // number and turns the result to false. If ReturnValue is missing, the unboxing
                // cast throws and the catch also gives false.
                uint returnType = (uint)outparams.Properties["ReturnValue"].Value;
                if (returnType != 0) {
                    Logging.LogCreate().Error(String.Format(
                            "Failed to add the windows service '{0}' on node '{1}' : error code '{2}'",
                            svcname, nodename, returnType));
                    res = false;
                }
            } catch (Exception exp) {
                Logging.LogCreate().Error(String.Format(
                        "Failed to Add windows service {0}  on node {1} Message from Windows was : {2}",
                        svcname, nodename, exp.Message));
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Create windows service on given node with service accounts.
        /// </summary>
        /// <param name="nodename">name of the node where the service needs to be created.</param>
        /// <param name="svcname">name of the service.</param>
        /// <param name="binpath">path to the service binary.</param>
        /// <param name="displayName">friendly name of the service.</param>
        /// <param name="username">username to run the service.</param>
        /// <param name="password">password of the username</param>
        public bool AddWindowsServiceOnNode(String nodename, String svcname, String binpath,
                String displayName, String username, String password, String startMode = "Manual") {
            // Works like the overload above, but the service is created to run under the given
            // account instead of WMI's default.
            bool res = true;
            try {
                ManagementScope mgmtScope = GetWmiConnection(nodename, wmi_cimv2_name_space);

                String managementPath = "Win32_Service";
                ObjectGetOptions options = new ObjectGetOptions();
                ManagementPath classInstancePath = new ManagementPath(managementPath);
                ManagementClass classInstance = new ManagementClass(mgmtScope, classInstancePath,
                        options);

                ManagementBaseObject inParams = classInstance.GetMethodParameters("create");
                ServiceType type = ServiceType.Win32OwnProcess;

                inParams["Name"] = svcname;
                inParams["DisplayName"] = displayName;
                inParams["PathName"] = binpath;
                inParams["ServiceType"] = type;
                inParams["StartMode"] = startMode;
                // StartName and StartPassword set the account the service logs on as. The password
                // is written to none of this method's log messages.
                inParams["StartName"] = username;
                inParams["StartPassword"] = password;

                // The output object is not kept. Only its ReturnValue is read, with the same rule:
                // 0 means success and anything else gives false.
                uint returnType = (uint)classInstance.InvokeMethod("create", inParams, null).Properties["ReturnValue"].Value;
                if (returnType != 0) {
                    Logging.LogCreate().Error(String.Format("Failed to add the windows service '{0}' with its account on node '{1}' : error code '{2}'", svcname, nodename, returnType));
                    res = false;
                }
            } catch (Exception exp) {
                Logging.LogCreate().Error(String
                        .Format("Failed to Add windows service {0}  on node {1} Message from Windows was : {2}", svcname, nodename, exp.Message));
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Change service credentials for given windows service.
        /// </summary>
        /// <param name="nodename">name of the node where the service needs to be changed.</param>
        /// <param name="svcname">name of the service.</param>
        /// <param name="username">username to run the service.</param>
        /// <param name="password">password of the username</param>
        public bool ChangeServiceCredentials(String nodename, String svcname, String username, String password) {
            // Success is assumed until Change returns nonzero or an exception is caught.
            bool res = true;
            try {
                ManagementScope mgmtScope = GetWmiConnection(nodename, wmi_cimv2_name_space);

                // The object path selects the existing service by its key, Name. Quotes and
                // backslashes in the name are escaped; for example, a'b gives
                // Win32_Service.Name='a\'b'.
                String managementPath = String.Format("Win32_Service.Name='{0}'", EscapeWqlString(svcname));
                // The full object path is logged before binding, so a failure can be matched to
                // the exact service that was addressed.
                Logging.LogCreate().Info(managementPath);

                ObjectGetOptions options = new ObjectGetOptions();
                ManagementPath classInstancePath = new ManagementPath(managementPath);
                // The object binds to one existing instance. A service name that does not exist
                // makes the calls below throw, and that ends as false.
                ManagementObject classInstance = new ManagementObject(mgmtScope, classInstancePath, options);

                // Only the account and password inputs of Change are filled in. The other Change
                // inputs stay unset.
                ManagementBaseObject inParams = classInstance.GetMethodParameters("Change");
                inParams["StartName"] = username;
                inParams["StartPassword"] = password;
                // A nonzero ReturnValue of Change, or an exception, gives false.
                uint returnType = (uint)classInstance.InvokeMethod("Change", inParams, null).Properties["ReturnValue"].Value;
                if (returnType != 0) {
                    Logging.LogCreate().Error(String.Format("Failed to change credentials for windows service '{0}' on node '{1}' : error code '{2}'", svcname, nodename, returnType));
                    res = false;
                }
            } catch (Exception exp) {
                Logging.LogCreate().Error(
                        String.Format("Failed to change credentials for  windows service {0}  on node {1} Message from Windows was : {2}",
                                            svcname, nodename, exp.Message));
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Delete windows service on given node
        /// </summary>
        /// <param name="nodename">name of the node where the service needs to be deleted.</param>
        /// <param name="svcname">name of the service.</param>        
        public void DeleteServiceOnNode(String nodename, String svcname) {
            try {
                // Like the other service methods, this targets root\CIMV2 on the named node.
                ManagementScope mgmtScope = GetWmiConnection(nodename, wmi_cimv2_name_space);

                String managementPath = String.Format("Win32_Service.Name='{0}'", EscapeWqlString(svcname));
                ObjectGetOptions options = new ObjectGetOptions();
                ManagementPath classInstancePath = new ManagementPath(managementPath);
                ManagementObject classInstance = new ManagementObject(mgmtScope, classInstancePath,
                        options);
                // delete takes no input. Its output is not examined, and the method returns
                // nothing, so the caller learns of a failure only through the error log.
                classInstance.InvokeMethod("delete", null, null);
            } catch (Exception exp) {
                Logging.LogCreate().Error(
                        String.Format("Failed to delete Service {0}  on node {1}. Message from Windows was : {2}",
                                            svcname, nodename, exp.Message));
            }
        }

        public bool IsVirtualMachine(String nodeName) {
            bool isVM = false;

            // Two separate WMI queries are made, one per property. If either comes back empty, the
            // machine is reported as not virtual and an error is logged.
            String manufacturer  = GetComputerSystemProperty(nodeName, "Manufacturer");
            if (string.IsNullOrWhiteSpace(manufacturer)) {
                Logging.LogCreate().Error(String.Format("Unable to determine if '{0}' is a virtual machine or not because the WMI property of 'Manufacturer' is empty. We will assume it is not.", nodeName));
                return false;
            }
            String model = GetComputerSystemProperty(nodeName, "Model");
            if (string.IsNullOrWhiteSpace(model)) {
                Logging.LogCreate().Error(String.Format("Unable to determine if '{0}' is a virtual machine or not because the WMI property of 'Model' is empty. We will assume it is not.", nodeName));
                return false;
            }

            // Only two exact pairs count, compared without regard to case: Microsoft Corporation
            // with Virtual Machine, and VMware, Inc. with VMware Virtual Platform. For example,
            // microsoft corporation with VIRTUAL MACHINE gives true. Microsoft Corporation with
            // any other model, or any other manufacturer, gives false.
            if (string.Compare(manufacturer, "Microsoft Corporation", true) == 0) {
                if (string.Compare(model, "Virtual Machine", true) == 0) {
                    isVM = true;
                }
            } else if (string.Compare(manufacturer, "VMware, Inc.", true) == 0) {
                if (string.Compare(model, "VMware Virtual Platform", true) == 0) {
                    isVM = true;
                }
            }

            return isVM;
        }

        /// <summary>
        /// Get  property values for Win32_Computersystem
        /// </summary>
        /// <param name="nodename"> name of the node</param>
        /// <param name="propertyName">property whose value we want</param>
        /// <returns >string  of the property value was found or string.empty</returns>
        public string GetComputerSystemProperty(String nodename, String propertyName) {
            // The empty default is returned when no instance comes back or any step throws.
            // Reading a property whose value is null also throws, on ToString, and therefore ends
            // as the empty string.
            string propertyValue = string.Empty;

            try {
                ManagementScope mgmtScope = GetWmiConnection(nodename, wmi_cimv2_name_space);
                // The requested property name becomes the only selected column, so
                // obj[propertyName] below reads exactly that column.
                String queryString = "select " + propertyName + " from win32_computerSystem";
                ObjectQuery oq = new ObjectQuery(queryString);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(mgmtScope, oq))
                using (ManagementObjectCollection col = searcher.Get())
                foreach (ManagementObject obj in col) {
                    // Only the first Win32_ComputerSystem instance is read. The break leaves the
                    // loop, and the using blocks dispose the searcher and collection.
                    propertyValue = obj[propertyName].ToString();
                    Logging.LogCreate().Info(String.Format("{0}: {1} ", propertyName, propertyValue));
                    break;
                }
            } catch (Exception exp) {
                Logging.LogCreate().Error(String.Format("Failed to get Property {0} on node {1} , Message from Windows was : {2}",
                                   propertyName, nodename, exp.Message));
            }
            return propertyValue;
        }

        /// <summary>
        /// Get a value if a product is installed
        /// </summary>
        /// <param name="nodename">name of the node</param>
        /// <param name="productname">product name</param>
        /// <returns >boolean value</returns>
        public bool IsProductInstalled(String nodename, String productname) {
            // False is the answer for not installed and also for any failure, so the two cannot be
            // told apart from the result.
            bool retValue = false;
            try {
                ManagementScope mgmtScope = GetWmiConnection(nodename, wmi_cimv2_name_space);

                // The escaped name is matched exactly in the WHERE clause, so only products with
                // that Name are enumerated.
                String queryString = "select Name from win32_product where Name='" + EscapeWqlString(productname) + "'";

                ObjectQuery oq = new ObjectQuery(queryString);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(mgmtScope, oq))
                using (ManagementObjectCollection col = searcher.Get())
                foreach (ManagementObject obj in col) {
                    Logging.LogCreate().Info(String.Format("{0}: {1} ", nodename, obj["Name"].ToString()));
                    // Each returned name is compared again with String.Equals, which is ordinal
                    // and case-sensitive. The result is true only for an exact match of the
                    // caller's text.
                    if (productname.Equals(obj["Name"].ToString())) {
                        retValue = true;
                        break;
                    }
                }
            } catch (Exception exp) {
                Logging.LogCreate().Error(String.Format(
                            "WMI could not find a value for the product {0} on node {1}.  Message from Windows was {2}.  : {0}",
                            productname, nodename, exp.Message));
            }
            return retValue;
        }

        public string GetProductPath(String nodename, String productname) {
            // The empty string is returned when no product matches or when any step throws.
            string installlocation = "";
            try {
                ManagementScope mgmtScope = GetWmiConnection(nodename, wmi_cimv2_name_space);
                // Both the name and the install location are selected, so the loop can confirm the
                // name before it reads the location.
                String queryString = "select Name,installlocation  from win32_product where Name='" + EscapeWqlString(productname) + "'";
                ObjectQuery oq = new ObjectQuery(queryString);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(mgmtScope, oq))
                using (ManagementObjectCollection col = searcher.Get())
                foreach (ManagementObject obj in col) {
                    // Only an exact, case-sensitive name match is accepted, and the first such
                    // product ends the loop.
                    if (productname.Equals(obj["Name"].ToString())) {
                        // If the matching product has no install location, ToString throws before
                        // the assignment. The catch logs it, and the empty default remains.
                        installlocation = obj["installlocation"].ToString();
                        Logging.LogCreate().Info(String.Format("{0} Productname: {1}  Location :  {2}", nodename, productname, installlocation));
                        break;
                    }
                }
            } catch (Exception exp) {
                Logging.LogCreate().Error(
                                     String.Format("Failed to get Product path {0} in node {1}. Message from Windows  : {2}",
                                        productname, nodename, exp.Message));
            }
            // The exit line is logged on every path, with an empty location when nothing was found
            // or the query failed.
            Logging.LogCreate().Info(String.Format("Exit {0} Productname: {1}  Location :  {2}", nodename, productname, installlocation));
            return installlocation;
        }

        public string GetOSName(String nodename) {
            // An empty string means the query failed or returned no instance.
            string osName = "";
            try {
                ManagementScope mgmtScope = GetWmiConnection(nodename, wmi_cimv2_name_space);
                // Only the first Win32_OperatingSystem instance is read. The break leaves the loop
                // after one value.
                String queryString = "select Name  from win32_operatingsystem";
                ObjectQuery oq = new ObjectQuery(queryString);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(mgmtScope, oq))
                using (ManagementObjectCollection col = searcher.Get())
                foreach (ManagementObject obj in col) {
                    Logging.LogCreate().Info(String.Format("GetOSVersion {0}: {1} ", nodename, obj["Name"].ToString()));
                    osName = obj["Name"].ToString();
                    break;
                }
            } catch (Exception exp) {
                Logging.LogCreate().Error(String.Format("Failed to get OS name on node {0}   Message from Windows : {1}",
                                                        nodename, exp.Message));
            }
            return osName;
        }

        public string GetOSVersion(String nodename) {
            // An empty string means the query failed or returned no instance.
            string osVersion = "";
            try {
                ManagementScope mgmtScope = GetWmiConnection(nodename, wmi_cimv2_name_space);
                // As in GetOSName, the Version of the first instance is taken, and the loop ends
                // with the break.
                String queryString = "select Version  from win32_operatingsystem";
                ObjectQuery oq = new ObjectQuery(queryString);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(mgmtScope, oq))
                using (ManagementObjectCollection col = searcher.Get())
                foreach (ManagementObject obj in col) {
                    Logging.LogCreate().Info(String.Format("GetOSVersion {0}: {1} ", nodename, obj["Version"].ToString()));
                    osVersion = obj["Version"].ToString();
                    break;
                }
            } catch (Exception exp) {
                Logging.LogCreate().Error(String.Format("Failed to get OS version on node {0}   Message from Windows : {1}",
                                                        nodename, exp.Message));
            }
            return osVersion;
        }

        public bool IsRoleOrFeaturePresent(String nodename, String rolename) {
            // False covers both an absent role or feature and a failed query; the catch only logs
            // the reason.
            bool retValue = false;
            try {
                ManagementScope mgmtScope = GetWmiConnection(nodename, wmi_cimv2_name_space);

                // There is no WHERE clause. Every installed feature name is fetched and compared
                // in the loop, which stops at the first exact, case-sensitive match with rolename.
                String queryString = "select Name  from win32_serverFeature";
                ObjectQuery oq = new ObjectQuery(queryString);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(mgmtScope, oq))
                using (ManagementObjectCollection col = searcher.Get())
                foreach (ManagementObject obj in col) {
                    if (rolename.Equals(obj["Name"].ToString())) {
                        retValue = true;
                        break;
                    }
                }
            } catch (Exception exp) {
                Logging.LogCreate().Error(String.Format("Failed to get Role/Feature {0} on node {1}   Message from Windows : {2}",
                                                        rolename, nodename, exp.Message));
            }
            return retValue;
        }

        #endregion


    }

}
