using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinClusterSvc.Tests
{
    /// <summary>The ids of the repository's VMs; VM9 is no VM's.</summary>
    public abstract class RepositoryVms
    {
        protected const string VM1 = "6A1F3C52-9B7D-4E20-8C41-0D2E5F7A1B01", VM2 = "7B2E4D63-0C8E-4F31-9D52-1E3F6A8B2C02", VM3 = "8C3F5E74-1D9F-4A42-8E63-2F4A7B9C3D03",
            VM4 = "9D4A6F85-2EA0-4B53-9F74-3A5B8C0D4E04", VM5 = "AE5B7096-3FB1-4C64-A085-4B6C9D1E5F05", VM9 = "00000000-0000-0000-0000-000000000009";
    }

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
