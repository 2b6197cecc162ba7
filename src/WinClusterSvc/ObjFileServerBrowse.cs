/*
 * Serves file-server browsing over COM. Each interface method wraps a FileServerBrowse call and
 * its XMLSerialization in a lambda and hands it to CallComMethod. CallComMethod brackets that work
 * with ObjHypervBrowse.EnterComMethod and ExitComMethod and logs the result or the exception. The
 * static Register and Unregister hooks run under regasm and rewrite the class's registration, so
 * COM starts it from the service named by the AppId instead of in process.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using RENRILIO.FENDABEX.Common;
using RENRILIO.FENDABEX.FileServer;
using RENRILIO.FENDABEX.XML.Serialization;

namespace WinClusterSvc
{
    /// <summary>
    /// COM object through which a client browses cluster file servers, their shares and the files in a share.
    /// Each method returns false on any error, with its XML left empty.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None), Guid(ClassId)]
    public class ObjFileServerBrowse : IObjFileServerBrowse
    {
        #region IDs

        /// <summary>
        /// ClassId goes into the class's Guid attribute and InterfaceId into the interface's. AppId
        /// links the CLSID registry key to the service name.
        /// </summary>
        internal const string ClassId = "A6AEE876-296D-4B92-85E5-02481A586481";
        internal const string InterfaceId = "A6AEE876-296D-4B92-85E5-02481A586482";
        internal const string AppId = "A6AEE876-296D-4B92-85E5-02481A586484";
        /// <summary>
        /// Written as the AppID's LocalService value, so it must match the name of the installed
        /// service for COM to start it.
        /// </summary>
        internal const string ServiceName = "WinClusterSvc";
        #endregion

        #region class members

        /// <summary>
        /// Regasm calls this with the class type during registration. The exception is logged and
        /// rethrown so that regasm itself reports the failure.
        /// </summary>
        [ComRegisterFunction, EditorBrowsable(EditorBrowsableState.Never)]
        public static void Register(Type t)
        {
            try
            {
                WinClusterCom.RegasmRegisterLocalService(t, new Guid(AppId), ServiceName);
            }
            catch (Exception exception)
            {
                Logging.LogCreate().Error(string.Format("Exception in Register {0}.", exception.Message));
                throw;
            }
        }

        /// <summary>
        /// Regasm calls this during unregistration, with the same log-and-rethrow handling as
        /// Register.
        /// </summary>
        [ComUnregisterFunction, EditorBrowsable(EditorBrowsableState.Never)]
        public static void Unregister(Type t)
        {
            try
            {
                WinClusterCom.RegasmUnregisterLocalService(t, new Guid(AppId));
            }
            catch (Exception exception)
            {
                Logging.LogCreate().Error(string.Format("Exception in UnRegister {0}.", exception.Message));
                throw;
            }
        }
        #endregion

        #region IObjFileServerBrowse Members

        public bool GetFilesOrFoldersByShare(string shareName, string logFileName, out string filesOrFolders, bool debug)
        {
            // The lambda defers both the browse and the serialization, so CallComMethod catches a
            // failure from either one.
            return CallComMethod("GetFilesOrFoldersByShare", logFileName, debug, out filesOrFolders,
                () => XMLSerialization.SerializeFileOrFolderList(FileServerBrowse.GetFilesOrFoldersByShare(shareName)));
        }

        public bool GetOnlyFileServers(string clusterName, string logFileName, out string fileServers, bool debug)
        {
            return CallComMethod("GetOnlyFileServers", logFileName, debug, out fileServers,
                () => XMLSerialization.SerializeFileServerList(FileServerBrowse.GetOnlyFileServers(clusterName)));
        }

        public bool GetFileServersByCluster(string clusterName, string logFileName, out string fileServers, bool debug)
        {
            return CallComMethod("GetFileServersByCluster", logFileName, debug, out fileServers,
                () => XMLSerialization.SerializeFileServerList(FileServerBrowse.GetFileServersByCluster(clusterName)));
        }

        public bool GetFileServersByHost(string hostName, string logFileName, out string fileServers, bool debug)
        {
            return CallComMethod("GetFileServersByHost", logFileName, debug, out fileServers,
                () => XMLSerialization.SerializeFileServerList(FileServerBrowse.GetFileServersByHost(hostName)));
        }

        /// <summary>
        /// FileServerBrowse.GetFileShares(fileServerName, hostName): the shares of a file server owned by the given node.
        /// </summary>
        public bool GetFileSharesByHost(string fileServerName, string hostName, string logFileName, out string fileShares, bool debug)
        {
            return CallComMethod("GetFileSharesByHost", logFileName, debug, out fileShares,
                () => XMLSerialization.SerializeFileShareList(FileServerBrowse.GetFileShares(fileServerName, hostName)));
        }

        public bool GetFileShares(string fileServerName, string logFileName, out string fileShares, bool debug)
        {
            return CallComMethod("GetFileShares", logFileName, debug, out fileShares,
                () => XMLSerialization.SerializeFileShareList(FileServerBrowse.GetFileShares(fileServerName)));
        }
        #endregion

        #region Private methods
        /// <summary>
        /// The frame of every COM method: per-call logging, the work (which returns the XML), and false on any failure.
        /// </summary>
        private bool CallComMethod(string methodName, string logFileName, bool debug, out string xml, Func<string> work)
        {
            bool retVal = true;
            // The out value starts empty, so a refused entry or a thrown exception leaves the
            // caller an empty string, not null.
            xml = string.Empty;

            // When EnterComMethod refuses, the method returns false at once and ExitComMethod is
            // not called, so an exit happens only after a successful enter.
            if (false == ObjHypervBrowse.EnterComMethod(logFileName, methodName, debug))
            {
                return false;
            }

            try
            {
                xml = work();
                // On success the whole XML result is logged at Info level.
                Logging.LogCreate().Info(string.Format("{0} : {1}", methodName, xml));
            }
            catch (Exception e)
            {
                // Any exception, including one from serialization, turns into a false return, and
                // only its message is logged.
                retVal = false;

                Logging.LogCreate().Error(string.Format("Exception in {0} {1}", methodName, e.Message));
            }

            // ExitComMethod runs on both the success and the failure path, after the try/catch.
            ObjHypervBrowse.ExitComMethod(methodName);

            return retVal;
        }
        #endregion
    }
}
