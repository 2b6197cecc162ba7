/*
 * Checks the Windows service that hosts the COM classes and one of those classes called directly.
 * The first test starts the service through ComClient.Program and creates each class by its
 * ClassId, then checks that creation stops after the service is stopped. Each test instance copies
 * the repository and removes it in Dispose.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;
using RENRILIO.FENDABEX.HypervProxy;
using Xunit;
using static ComClient.Program;

namespace WinClusterSvc.Tests
{
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// The HRESULT for an unregistered class, expected once the service no longer serves its
        /// classes.
        /// </summary>
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);
        private readonly Repository repository = new Repository();

        public void Dispose()
        {
            repository.Dispose();
        }

        [Fact]
        public void StartedServiceServesItsFourObjectsUntilStopped()
        {
            ServiceBase service = StartService();
            try
            {
                Assert.IsType<ObjTest>(CreateObject(new Guid(ObjTest.ClassId)));
                Assert.IsType<ObjFileServerBrowse>(CreateObject(new Guid(ObjFileServerBrowse.ClassId)));
                Assert.IsType<ObjHypervProxy>(CreateObject(new Guid(ObjHypervProxy.ClassId)));
                Assert.IsType<ObjHypervBrowse>(CreateObject(new Guid(ObjHypervBrowse.ClassId)));
            }
            finally
            {
                // Stopped in finally, so a failed assertion does not leave the service serving
                // classes for later tests.
                StopService(service);
            }

            // After the stop, creating a class fails with REGDB_E_CLASSNOTREG.
            Assert.Equal(REGDB_E_CLASSNOTREG, Assert.Throws<COMException>(() => CreateObject(new Guid(ObjHypervBrowse.ClassId))).ErrorCode);
        }

        [Fact]
        public void FileServerBrowseResultComesBackAsXml()
        {
            string xml;
            // The file server browse for NODE1 must succeed; its log goes into the temporary
            // folder.
            Assert.True(new ObjFileServerBrowse().GetFileServersByHost("NODE1", Path.Combine(repository.Folder, "fs.log"), out xml, false));
            Assert.Contains(@"<ClusterFileServer Name=""FS1"" DnsName="""" OwnerNode=""NODE1"" Type=""100"">", xml);
            Assert.Contains(@"<Shares Name=""Data"" Path=""\srv\fs1\data"" Description=""FS1 data"" />", xml);
            // An unknown host gives false and an empty string rather than null.
            Assert.False(new ObjFileServerBrowse().GetFileServersByHost("NODE9", "", out xml, false));
            Assert.Equal(string.Empty, xml);
        }

        [Fact]
        public void RegasmHooksServeTheClassFromTheServiceAndUndoIt()
        {
            // The CLSID key and the AppID key the class's registration hooks use.
            string clsidKey = @"CLSID\{f678f363-c5a9-3612-a934-367ac966cddc}", appId = @"AppID\{f678f363-c5a9-3612-a934-367ac966cddf}";
            try
            {
                // Register points the CLSID at the AppID and names the service as that AppID's
                // LocalService.
                ObjHypervBrowse.Register(typeof(ObjHypervBrowse));
                using (RegistryKey clsid = Registry.ClassesRoot.OpenSubKey(clsidKey))
                    Assert.Equal("{f678f363-c5a9-3612-a934-367ac966cddf}", clsid.GetValue("AppID"));
                using (RegistryKey service = Registry.ClassesRoot.OpenSubKey(appId))
                    Assert.Equal("WinClusterSvc", service.GetValue("LocalService"));

                // Unregister deletes the AppID key and the CLSID's AppID value but leaves the
                // CLSID key itself.
                ObjHypervBrowse.Unregister(typeof(ObjHypervBrowse));
                Assert.Null(Registry.ClassesRoot.OpenSubKey(appId));
                using (RegistryKey clsid = Registry.ClassesRoot.OpenSubKey(clsidKey))
                    Assert.Null(clsid.GetValue("AppID"));
            }
            finally
            {
                // regasm /u removes the class's CLSID key itself; Mono has no regasm, so the test does.
                Registry.ClassesRoot.DeleteSubKeyTree(clsidKey, false);
                // The false argument keeps DeleteSubKeyTree from throwing when a key is already
                // gone.
                Registry.ClassesRoot.DeleteSubKeyTree(appId, false);
            }
        }
    }
}
