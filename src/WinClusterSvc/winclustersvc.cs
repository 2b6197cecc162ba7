/*
 * Runs a Windows service that acts as an out-of-process COM server, and provides the installer
 * that registers the service. On start it creates the log, registers four class factories in a
 * suspended state and resumes them together, then loads configuration and sets the WMI locale. Any
 * failure in those steps logs the error, revokes what was registered through OnStop, and rethrows
 * so the service fails to start. Each registration cookie is kept in a field, and OnStop revokes
 * every nonzero one before closing the log. The installer sets the service to run as LocalSystem,
 * with its names taken from shared constants.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using RENRILIO.FENDABEX.Common;

namespace WinClusterSvc
{
    /// <summary>
    /// service main class 
    /// </summary>
    public class WinClusterSvc : ServiceBase
    {
        /// <summary>
        /// constructor
        /// </summary>
        public WinClusterSvc()
        {
            // InitializeComponent is empty, so construction does no work and all setup happens in
            // OnStart.
            InitializeComponent();
        }

        /// <summary>
        /// OnStart
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // Creates the log before anything else so the failure path below can write to it;
            // later lines call LogCreate again to obtain the logger.
            Logging.LogCreate();
            try
            {
                // Registration, configuration loading and locale setup run in this order, and an
                // exception from any of them ends in the catch below.
                RegisterComObjects();
                ConfigData.ConfigInit();
                ConfigData.SetWMIStringlocale();
            }
            catch (System.Exception ex)
            {
                Logging.LogCreate().Error(String.Format("Failed to start the service: {0}", ex.Message));
                // Throwing out of OnStart makes the service fail to start, and OnStop is not called
                // then, so the class objects registered so far are revoked here. The status and
                // version lines below are logged only after a successful start.
                OnStop();
                throw new System.Exception(ex.Message);
            }

            // Reached only when all three startup steps returned without throwing.
            Logging.LogCreate().Info(String.Format("Service is started. The Virtual Client type is: {0}",ConfigData.GarladexVirtualClientType));
            Logging.LogCreate().Info(String.Format("--------------------Version {0}--------------------",  Process.GetCurrentProcess().MainModule.FileVersionInfo.ProductVersion));
        }

        /// <summary>
        /// register all com objects
        /// </summary>
        private void RegisterComObjects()
        {
            int hr;
            Guid clsid;

            // One-time registration of class objects
            clsid = new Guid(ObjTest.ClassId);
            // REGCLS.SUSPENDED keeps each class object from answering activation requests until
            // CoResumeClassObjects runs, so all four factories become available together.
            // MULTIPLEUSE lets one factory instance serve every client. Any nonzero HRESULT aborts
            // with an exception whose hex text comes from ToString("X"); for example, hr =
            // -2147467259 is written as "80004005".
            hr = WinClusterSvcComNative.CoRegisterClassObject(
                ref clsid,
                new ObjTestClassFactory(),
                CLSCTX.LOCAL_SERVER,
                REGCLS.MULTIPLEUSE | REGCLS.SUSPENDED,
                out _cookieTestObj);
            if (0 != hr)
                throw new ApplicationException("CoRegisterClassObject ObjTest failed w/err 0x" + hr.ToString("X"));

            // If this or a later registration throws, the cookies already stored stay nonzero, and
            // OnStart's catch calls OnStop to revoke them.
            clsid = new Guid(ObjFileServerBrowse.ClassId);
            hr = WinClusterSvcComNative.CoRegisterClassObject(
                ref clsid,
                new ObjFileServerBrowseClassFactory(),
                CLSCTX.LOCAL_SERVER,
                REGCLS.MULTIPLEUSE | REGCLS.SUSPENDED,
                out _cookieObjFileServerBrowse);
            if (0 != hr)
                throw new ApplicationException("CoRegisterClassObject ObjFileServerBrowse failed w/err 0x" + hr.ToString("X"));

            clsid = new Guid(RENRILIO.FENDABEX.HypervProxy.ObjHypervProxy.ClassId);
            hr = WinClusterSvcComNative.CoRegisterClassObject(
                ref clsid,
                new RENRILIO.FENDABEX.HypervProxy.ObjHypervProxyClassFactory(),
                CLSCTX.LOCAL_SERVER,
                REGCLS.MULTIPLEUSE | REGCLS.SUSPENDED,
                out _cookieObjHypervProxy);
            if (0 != hr)
                throw new ApplicationException("CoRegisterClassObject ObjHypervProxy failed w/err 0x" + hr.ToString("X"));

            clsid = new Guid(ObjHypervBrowse.ClassId);
            hr = WinClusterSvcComNative.CoRegisterClassObject(
                ref clsid,
                new ObjHypervBrowseClassFactory(),
                CLSCTX.LOCAL_SERVER,
                REGCLS.MULTIPLEUSE | REGCLS.SUSPENDED,
                out _cookieObjHypervBrowse);
            if (0 != hr)
                throw new ApplicationException("CoRegisterClassObject ObjHypervBrowse failed w/err 0x" + hr.ToString("X"));


            // Makes all the suspended registrations live at once; on failure each stored cookie is
            // revoked before the exception is thrown.
            hr = WinClusterSvcComNative.CoResumeClassObjects();
            if (0 != hr)
            {
                if (_cookieTestObj != 0)
                    WinClusterSvcComNative.CoRevokeClassObject(_cookieTestObj);
                if (_cookieObjFileServerBrowse != 0)
                    WinClusterSvcComNative.CoRevokeClassObject(_cookieObjFileServerBrowse);
                if (_cookieObjHypervProxy != 0)
                    WinClusterSvcComNative.CoRevokeClassObject(_cookieObjHypervProxy);
                if (_cookieObjHypervBrowse != 0)
                    WinClusterSvcComNative.CoRevokeClassObject(_cookieObjHypervBrowse);
                if (_cookieObjHypervAdvance != 0)
                    WinClusterSvcComNative.CoRevokeClassObject(_cookieObjHypervAdvance);
                throw new ApplicationException("CoResumeClassObjects failed w/err 0x" + hr.ToString("X"));
            }
        }

        /// <summary>
        /// OnStop
        /// </summary>
        protected override void OnStop()
        {
            // A zero cookie means the matching class was never registered, since int fields
            // default to 0, so only registrations that succeeded are revoked.
            if (_cookieTestObj != 0)
                WinClusterSvcComNative.CoRevokeClassObject(_cookieTestObj);
            if (_cookieObjFileServerBrowse != 0)
                WinClusterSvcComNative.CoRevokeClassObject(_cookieObjFileServerBrowse);
            if (_cookieObjHypervProxy != 0)
                WinClusterSvcComNative.CoRevokeClassObject(_cookieObjHypervProxy);
            if (_cookieObjHypervBrowse != 0)
                WinClusterSvcComNative.CoRevokeClassObject(_cookieObjHypervBrowse);
            if (_cookieObjHypervAdvance != 0)
                WinClusterSvcComNative.CoRevokeClassObject(_cookieObjHypervAdvance);
            
            // Close the log file
            Logging.CloseLog();
        }

        /// <summary>
        /// Release resources.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The designer container is disposed only on an explicit Dispose call, not when called
            // from a finalizer.
            if (disposing && (components != null))
                components.Dispose();
            
            // Remember to call the base method at the end.
            base.Dispose(disposing);
        }

        ///
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        ///
        private void InitializeComponent()
        {
        }

        /// <summary>
        /// Cookies returned by CoRegisterClassObject, each needed later to revoke the same
        /// registration; 0 means not registered.
        /// </summary>
        private int _cookieTestObj;
        private int _cookieObjFileServerBrowse;
        private int _cookieObjHypervProxy;
        private int _cookieObjHypervBrowse;
        private int _cookieObjHypervAdvance;

        /// <summary>
        /// container for the components
        /// </summary>
        private System.ComponentModel.IContainer components;
    }

    /// <summary>
    /// Installer
    /// </summary>
    [RunInstaller(true)]
    public class WinClusterSvcInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;

        /// <summary>
        /// constructor
        /// </summary>
        public WinClusterSvcInstaller()
        {
            InitializeComponent();
            // These run after InitializeComponent, so the ClusterConstants values replace the
            // literal names set there; the description reuses the display name.
            serviceInstaller.Description = ClusterConstants.winClusterSvcDisplayName;
            serviceInstaller.DisplayName = ClusterConstants.winClusterSvcDisplayName;
            serviceInstaller.ServiceName = ClusterConstants.winClusterSvcName;
        }

        /// <summary>
        /// Hooked to AfterInstall in InitializeComponent; it does nothing.
        /// </summary>
        private void serviceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        /// <summary>
        /// Release resources.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the two installers that the install utility runs. The process installer selects
        /// the LocalSystem account, so no username or password is set, and the service installer
        /// carries the names. Both are added to Installers so they run together.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            this.serviceProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceProcessInstaller_AfterInstall);

            // this section will always set the description, displayname and servicename to expected values before service is registered and later
            this.serviceInstaller.Description = "Contoso Garladex Plug-in Service for Windows";
            this.serviceInstaller.DisplayName = "Contoso Garladex Plug-in Service for Windows";
            this.serviceInstaller.ServiceName = "WinClusterSvc";
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {this.serviceProcessInstaller, this.serviceInstaller});
        }
    }

}
