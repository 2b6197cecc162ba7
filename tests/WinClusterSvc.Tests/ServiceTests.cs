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
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);
        private readonly Repository repository = new Repository();

        public void Dispose()
        {
            repository.Dispose();
        }

        private static void AssertNotRegistered(string clsid)
        {
            Assert.Equal(REGDB_E_CLASSNOTREG, Assert.Throws<COMException>(() => CreateObject(new Guid(clsid))).ErrorCode);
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
                StopService(service);
            }

            AssertNotRegistered(ObjHypervBrowse.ClassId);
        }

        [Fact]
        public void UnregisteredClsidFailsWithClassNotRegistered()
        {
            AssertNotRegistered(Guid.NewGuid().ToString());
        }

        [Fact]
        public void FileServerBrowseResultComesBackAsXml()
        {
            string xml;
            Assert.True(new ObjFileServerBrowse().GetFileServersByHost("NODE1", Path.Combine(repository.Folder, "fs.log"), out xml, false));
            Assert.Contains(@"<ClusterFileServer Name=""FS1"" DnsName="""" OwnerNode=""NODE1"" Type=""100"">", xml);
            Assert.Contains(@"<Shares Name=""Data"" Path=""\srv\fs1\data"" Description=""FS1 data"" />", xml);
            Assert.False(new ObjFileServerBrowse().GetFileServersByHost("NODE9", "", out xml, false));
            Assert.Equal(string.Empty, xml);
        }

        [Fact]
        public void RegasmHooksServeTheClassFromTheServiceAndUndoIt()
        {
            string appId = @"AppID\{a6aee876-296d-4b92-85e5-02481a586484}";
            ObjFileServerBrowse.Register(typeof(ObjFileServerBrowse));
            using (RegistryKey clsid = Registry.ClassesRoot.OpenSubKey(@"CLSID\{a6aee876-296d-4b92-85e5-02481a586481}"))
                Assert.Equal("{a6aee876-296d-4b92-85e5-02481a586484}", clsid.GetValue("AppID"));
            using (RegistryKey service = Registry.ClassesRoot.OpenSubKey(appId))
                Assert.Equal("WinClusterSvc", service.GetValue("LocalService"));

            ObjFileServerBrowse.Unregister(typeof(ObjFileServerBrowse));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(appId));
        }
    }
}
