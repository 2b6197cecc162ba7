using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinClusterSvc.Tests
{
    /// <summary>
    /// A private copy of the stand-ins' repository (stubs/wmi/repository.xml) for one test:
    /// WMI_STANDIN_REPOSITORY points at it until the test ends.
    /// </summary>
    public sealed class Repository : IDisposable
    {
        public readonly string Folder;
        public readonly string File;

        public Repository()
        {
            Folder = Path.Combine(Path.GetTempPath(), "wcs-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            File = Path.Combine(Folder, "repository.xml");
            System.IO.File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "repository.xml"), File);
            Environment.SetEnvironmentVariable("WMI_STANDIN_REPOSITORY", File);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WMI_STANDIN_REPOSITORY", null);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
