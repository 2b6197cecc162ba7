using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using RENRILIO.FENDABEX.Common;

namespace RENRILIO.FENDABEX.PowerShell.HypervProxy
{
    /// <summary>
    /// Runs Hyper-V and FailoverClusters cmdlets in a PowerShell runspace of its own. Each method
    /// builds one command line, with every value quoted as a literal, and reports success as an
    /// empty error text.
    /// </summary>
    public class HypervPSRestore
    {
        private Runspace runspace;

        /// <summary>
        /// Opens the runspace with the Hyper-V and FailoverClusters modules loaded. Commands run
        /// before this call run in a default runspace.
        /// </summary>
        public void HypervPSInterface()
        {
            Logging.LogCreate().Debug(string.Format("===> HypervPSInterface."));
            InitialSessionState sessionState = InitialSessionState.CreateDefault();
            sessionState.ImportPSModule(new string[] { "Hyper-V", "FailoverClusters" });
            runspace = RunspaceFactory.CreateRunspace(sessionState);
            runspace.Open();
            Logging.LogCreate().Debug(string.Format("<=== HypervPSInterface."));
        }

        /// <summary>
        /// Runs one command line. The error records are joined into errorText, which stays empty
        /// when the command succeeded. The output is returned in both cases, never null.
        /// </summary>
        public Collection<PSObject> ExecutePowerShellCommandString(string command, out string errorText)
        {
            Logging.LogCreate().Debug(string.Format("Executing PS: {0}", command));
            errorText = string.Empty;
            using (System.Management.Automation.PowerShell powerShell = System.Management.Automation.PowerShell.Create())
            {
                powerShell.Runspace = runspace;
                powerShell.AddScript(command);
                Collection<PSObject> results = powerShell.Invoke();
                foreach (ErrorRecord error in powerShell.Streams.Error)
                {
                    errorText += (errorText.Length > 0 ? Environment.NewLine : string.Empty) + error.ToString();
                }
                if (errorText.Length > 0)
                {
                    Logging.LogCreate().Debug(string.Format("PS error: {0}", errorText));
                }
                return results;
            }
        }

        /// <summary>
        /// Asks for the failover cluster that hostName belongs to (the cluster's own name, one of
        /// its nodes or this computer). Returns false, with an empty name, when there is none.
        /// </summary>
        public bool GetClusterName(string hostName, out string clusterName)
        {
            Logging.LogCreate().Debug(string.Format("===> GetClusterName {0}.", hostName));
            clusterName = string.Empty;
            string errorText;
            foreach (PSObject cluster in ExecutePowerShellCommandString("Get-Cluster -Name " + QuoteArgument(hostName), out errorText))
            {
                clusterName = cluster.Properties["Name"].Value.ToString();
            }
            bool isClustered = errorText.Length == 0 && clusterName.Length > 0;
            Logging.LogCreate().Debug(string.Format("<=== GetClusterName. isClustered={0} clusterName={1}", isClustered, clusterName));
            return isClustered;
        }

        /// <summary>
        /// Wraps a value in single quotes so that it binds as one literal argument. Each single
        /// quote, including the curly ones (U+2018 to U+201B) that PowerShell reads as quotes, is
        /// doubled. Null becomes ''.
        /// </summary>
        internal static string QuoteArgument(string value)
        {
            StringBuilder quoted = new StringBuilder("'");
            foreach (char c in value ?? string.Empty)
            {
                quoted.Append(c);
                if ("'\u2018\u2019\u201A\u201B".IndexOf(c) >= 0)
                {
                    quoted.Append(c);
                }
            }
            return quoted.Append('\'').ToString();
        }
    }
}
