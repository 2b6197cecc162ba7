using System;
using System.Management;
using RENRILIO.FENDABEX.Common;

namespace RENRILIO.FENDABEX.WMI
{
    /// <summary>
    /// Base of the WMI data providers: connections, the service singletons and the version of
    /// the local operating system.
    /// </summary>
    public class WmiBase
    {
        private OperatingSystem os;

        /// <summary>
        /// The local node's operating system, with the version Win32_OperatingSystem reports.
        /// </summary>
        protected OperatingSystem OS
        {
            get
            {
                if (os == null)
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(GetWmiConnection(@"root\CIMV2"), new ObjectQuery("Select Version From Win32_OperatingSystem")))
                    using (ManagementObjectCollection collection = searcher.Get())
                    {
                        foreach (ManagementObject system in collection)
                        {
                            os = new OperatingSystem(PlatformID.Win32NT, new Version(system["Version"].ToString()));
                        }
                    }
                }
                return os;
            }
        }

        /// <summary>
        /// Connects to a WMI namespace path (local, or \\node\namespace); null when that fails.
        /// </summary>
        public ManagementScope GetWmiConnection(string nameSpacePath)
        {
            try
            {
                ManagementScope scope = new ManagementScope(nameSpacePath);
                scope.Connect();
                return scope;
            }
            catch (Exception e)
            {
                Logging.LogCreate().Error(String.Format("Unable to connect to the WMI namespace {0} : {1}", nameSpacePath, e.Message));
                return null;
            }
        }

        /// <summary>
        /// Connects to a WMI namespace of the given node; throws when that fails.
        /// </summary>
        public ManagementScope GetWmiConnection(string node, string nameSpace)
        {
            ManagementScope scope = new ManagementScope(@"\\" + node + @"\" + nameSpace);
            scope.Connect();
            return scope;
        }

        /// <summary>
        /// The first instance of a class in the scope, e.g. a service singleton; null when there
        /// is none.
        /// </summary>
        protected ManagementObject GetManagementObject(ManagementScope scope, string className)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("Select * From " + className)))
            {
                foreach (ManagementObject instance in searcher.Get())
                {
                    return instance;
                }
            }
            return null;
        }

        /// <summary>
        /// The separator of a cluster name: '/' when the name holds one, '\' otherwise.
        /// </summary>
        protected static char GetSeparator(string name)
        {
            return name != null && name.IndexOf('/') >= 0 ? '/' : '\\';
        }
    }
}
