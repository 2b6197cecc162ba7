using System;
using System.Security.Principal;

namespace WinClusterSvc
{
    /// <summary>
    /// Checks the caller of a COM method.
    /// </summary>
    public static class Security
    {
        /// <summary>
        /// The caller (the identity of the calling thread) must be an administrator and belong to
        /// the domain this process runs under. A rejected caller throws UnauthorizedAccessException.
        /// An account name without a "DOMAIN\" part is a local account of this machine.
        /// </summary>
        public static bool IsCallerValid()
        {
            using (WindowsIdentity caller = WindowsIdentity.GetCurrent())
            {
                int slash = caller.Name.IndexOf('\\');
                string callerDomain = (slash < 0) ? Environment.MachineName : caller.Name.Substring(0, slash);

                if (!new WindowsPrincipal(caller).IsInRole(WindowsBuiltInRole.Administrator))
                {
                    throw new UnauthorizedAccessException(String.Format("The caller {0} is not an administrator.", caller.Name));
                }
                if (!String.Equals(callerDomain, Environment.UserDomainName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UnauthorizedAccessException(String.Format("The caller {0} is not in the domain {1}.", caller.Name, Environment.UserDomainName));
                }
            }
            return true;
        }
    }
}
