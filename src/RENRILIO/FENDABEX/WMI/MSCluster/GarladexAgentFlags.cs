/*
 * Module Description: This Module provides the various agent flags and values associated
 * with them.
 */
using System;
using System.IO;
using RENRILIO.FENDABEX.Common;

namespace RENRILIO.FENDABEX.WMI.MSCluster {
    /// <summary>
    /// This class is used for getting individual flags associated with an agent flag string.
    /// </summary>
    class GarladexAgentFlags {
        /// <summary>
        /// Flags that are supported by the file agent.
        /// </summary>
        public static readonly string flagMcsAddr = ClusterConstants.mcsAddressParameter.TrimStart(new char[] { '-' });
        /// <summary>
        /// Each flag is the ClusterConstants parameter with all of its leading '-' characters
        /// removed. Both --x and -x become x, so the flag can be compared regardless of the dash
        /// prefix.
        /// </summary>
        public static readonly string flagMcsPort = ClusterConstants.mcsPortParemter.TrimStart(new char[] { '-' });
        public static readonly string flagLocalPort = ClusterConstants.agentLocalPortParameter.TrimStart(new char[] { '-' });
        public static readonly string flagDpnDomain = ClusterConstants.dpnDomainParameter.TrimStart(new char[] { '-' });
        public static readonly string flagVarDir = ClusterConstants.varDirParameter.TrimStart(new char[] { '-' });
        public static readonly string flagSysDir = ClusterConstants.sysDirParameter.TrimStart(new char[] { '-' });
        public static readonly string flagHostName = ClusterConstants.hostNameParameter.TrimStart(new char[] { '-' });
        public static readonly string flagAgentBindIP = ClusterConstants.netBindParameter.TrimStart(new char[] { '-' });

        /// <summary>
        /// Garladex Client Pin File.
        /// </summary>
        public string PinFile {
            get {
                return pinFile;
            }
            set {
                pinFile = value;
            }
        }
        private string pinFile = string.Empty;

        /// <summary>
        /// Without an argument, PinFile starts as ClusterConstants.NotAvailableStringConst rather
        /// than an empty string. That lets callers tell "not available" apart from "not set".
        /// </summary>
        public GarladexAgentFlags() {
            PinFile = ClusterConstants.NotAvailableStringConst;
        }

        /// <summary>
        /// The given value is stored as is, including null or empty.
        /// </summary>
        public GarladexAgentFlags(string pinFile) {
            PinFile = pinFile;
        }
    }
}
