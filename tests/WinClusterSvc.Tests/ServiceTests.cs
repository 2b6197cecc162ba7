using System;
using System.IO;
using System.Runtime.InteropServices;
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

        private static int Register(string clsid, IClassFactory factory)
        {
            Guid guid = new Guid(clsid);
            int cookie;
            Assert.Equal(0, WinClusterSvcComNative.CoRegisterClassObject(ref guid, factory, CLSCTX.LOCAL_SERVER, REGCLS.MULTIPLEUSE | REGCLS.SUSPENDED, out cookie));
            return cookie;
        }

        [Fact]
        public void RegisteredClassObjectsCreateTheirObjectsOnceResumed()
        {
            int[] cookies = { Register(ObjTest.ClassId, new ObjTestClassFactory()), Register(ObjFileServerBrowse.ClassId, new ObjFileServerBrowseClassFactory()),
                Register(ObjHypervBrowse.ClassId, new ObjHypervBrowseClassFactory()) };
            AssertNotRegistered(ObjTest.ClassId);
            Assert.Equal(0, WinClusterSvcComNative.CoResumeClassObjects());

            Assert.IsType<ObjTest>(CreateObject(new Guid(ObjTest.ClassId)));
            Assert.IsType<ObjFileServerBrowse>(CreateObject(new Guid(ObjFileServerBrowse.ClassId)));
            Assert.IsType<ObjHypervBrowse>(CreateObject(new Guid(ObjHypervBrowse.ClassId)));

            foreach (int cookie in cookies)
                Assert.Equal(0, WinClusterSvcComNative.CoRevokeClassObject(cookie));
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
    }
}
