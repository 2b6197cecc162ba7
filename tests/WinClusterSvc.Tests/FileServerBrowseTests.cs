/*
 * Checks the static FileServerBrowse queries against the data of each test's Repository. The
 * queries covered are a cluster's file servers with and without their shares, the servers a node
 * owns, one server's shares, a share folder's entries, and the errors for unknown names. xUnit
 * builds a new instance, and so a new Repository, for every test and calls Dispose afterwards.
 */
using System;
using System.IO;
using System.Linq;
using RENRILIO.FENDABEX.FileServer;
using Xunit;

namespace WinClusterSvc.Tests
{
    public class FileServerBrowseTests : IDisposable
    {
        /// <summary>
        /// Created with each test instance and released by Dispose when that test ends.
        /// </summary>
        readonly Repository repository = new Repository();

        public void Dispose() { repository.Dispose(); }

        static string Shares(RENRILIO.FENDABEX.FileServer.FileShare[] shares)
        {
            return string.Join(",", shares.Select(s => s.Name + "=" + s.Path).OrderBy(s => s));
        }

        [Fact]
        public void OnlyFileServersOfTheClusterWithTheirOwnersAndTypes()
        {
            // Only the server list is fetched here, so every result must have null Shares, unlike
            // GetFileServersByCluster.
            var servers = FileServerBrowse.GetOnlyFileServers("CLUSTER1");

            Assert.Equal("FS1:NODE1:100,FS2:NODE2:100,SOFS1:NODE1:114",
                string.Join(",", servers.Select(s => s.Name + ":" + s.OwnerNode + ":" + s.Type).OrderBy(s => s)));
            Assert.All(servers, s => Assert.Null(s.Shares));
        }

        [Fact]
        public void FileServersOfTheClusterCarryTheSharesOfTheirOwnerNode()
        {
            // ToDictionary throws on a repeated name, so this also checks that each server comes
            // back once.
            var servers = FileServerBrowse.GetFileServersByCluster("CLUSTER1").ToDictionary(s => s.Name);

            Assert.Equal(new[] { "FS1", "FS2", "SOFS1" }, servers.Keys.OrderBy(k => k));
            Assert.Equal(@"Data=\srv\fs1\data,Users=\srv\fs1\users", Shares(servers["FS1"].Shares.ToArray()));
            Assert.Equal(@"Projects=\srv\fs2\projects", Shares(servers["FS2"].Shares.ToArray()));
            Assert.Equal("114", servers["SOFS1"].Type);
            Assert.Equal(@"VMStore=\srv\sofs1\vmstore", Shares(servers["SOFS1"].Shares.ToArray()));
        }

        [Fact]
        public void FileServersOfANodeAreThoseItOwns()
        {
            // NODE2 owns FS2 alone, so exactly one server is expected, carrying FS2's share.
            var servers = FileServerBrowse.GetFileServersByHost("NODE2");

            Assert.Equal("FS2", Assert.Single(servers).Name);
            Assert.Equal(@"Projects=\srv\fs2\projects", Shares(servers[0].Shares.ToArray()));
        }

        [Fact]
        public void SharesOfOneFileServerByNodeAndByName()
        {
            // The lowercase fs1 still finds FS1. A server that the named node does not own gives
            // null rather than throwing, and without a node FS2's shares are found.
            Assert.Equal(@"Data=\srv\fs1\data,Users=\srv\fs1\users", Shares(FileServerBrowse.GetFileShares("fs1", "NODE1").ToArray()));
            Assert.Null(FileServerBrowse.GetFileShares("FS2", "NODE1"));
            Assert.Equal(@"Projects=\srv\fs2\projects", Shares(FileServerBrowse.GetFileShares("FS2").ToArray()));
        }

        [Fact]
        public void FolderListingGivesBareNamesFoldersFirstAndFileSizes()
        {
            // Builds share\sub and a 5-byte share\a.txt, then expects bare names with the folder
            // first at size 0 and the file at its length.
            Directory.CreateDirectory(Path.Combine(repository.Folder, "share", "sub"));
            File.WriteAllText(Path.Combine(repository.Folder, "share", "a.txt"), "12345");

            var entries = FileServerBrowse.GetFilesOrFoldersByShare(Path.Combine(repository.Folder, "share"));

            Assert.Equal("sub:True:0,a.txt:False:5", string.Join(",", entries.Select(e => e.Name + ":" + e.IsFolder + ":" + e.Size)));
        }

        [Fact]
        public void AnUnknownNodeOrServerFails()
        {
            // Unknown names throw a plain Exception whose message starts with the method name
            // followed by " : ".
            var ex = Assert.Throws<Exception>(() => FileServerBrowse.GetFileServersByHost("NOSUCHNODE"));
            Assert.StartsWith("GetFileServersByHost : ", ex.Message);
            ex = Assert.Throws<Exception>(() => FileServerBrowse.GetFileShares("NOSUCHSERVER"));
            Assert.StartsWith("GetFileShares : ", ex.Message);
        }
    }
}
