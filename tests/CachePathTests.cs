/*
 * Checks that ContentCachePathProvider works out its path from the identity service on each
 * CachePath read, not once at construction: the same provider gives the root path first and the
 * user's path once LocalUser is set, and the user's folder exists on disk after that read.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Ui.Services;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The content cache's path: under the cache root until a user signs in, then in the user's folder.
    /// </summary>
    public class CachePathTests
    {
        [Fact]
        public void TheContentCacheFallsBackToTheCacheRootBeforeAnySignIn()
        {
            // A GUID-named folder under the temp path keeps runs apart, and the test deletes it
            // recursively at the end.
            var root = Path.Combine(Path.GetTempPath(), "CachePathTests-" + Guid.NewGuid().ToString("N"));
            var identity = new IdentityService();
            var cache = new ContentCachePathProvider(new FileSystem(), new CacheRoot { ContentCacheRootPath = root }, identity, "readwrite");

            Assert.Equal(Path.Combine(root, "PartCache", "readwrite"), cache.CachePath);

            identity.LocalUser = new GlobalDbUser { UserDBGuid = "u1-guid" };
            Assert.Equal(Path.Combine(root, "PartCache", "u1-guid", "readwrite"), cache.CachePath);
            Assert.True(Directory.Exists(Path.Combine(root, "PartCache", "u1-guid")));
            Directory.Delete(root, true);
        }

        private class CacheRoot : ICacheRootPathProvider
        {
            public string ContentCacheRootPath { get; set; }
            public string MetadataCacheRootPath => null;
        }
    }
}
