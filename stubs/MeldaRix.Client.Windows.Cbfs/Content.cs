// Stand-in for the product's file content engine: MeldaRix.Client.Windows.Cbfs.Content and .Buffer, .Cache.
using System.IO;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.Configuration.Cache;
using MeldaRix.Client.Windows.Cbfs.Content.Buffer;
using MeldaRix.Client.Windows.Cbfs.Content.Cache;
using MeldaRix.Client.Windows.Cbfs.Enums;

namespace MeldaRix.Client.Windows.Cbfs.Content
{
    public interface IFileContentService
    {
        Task Load();

        void Clear(FileSystemUnloadMode mode);

        long ClearDisposable();
    }

    /// <summary>
    /// The content of the drive's files in the disk cache under the cache path; nothing is held in
    /// memory, so loading and unloading leave the cache as it is. Clearing disposable content
    /// deletes every cached part the registry does not hold back and answers the bytes freed.
    /// </summary>
    public class FileContentService : IFileContentService
    {
        private readonly IFilePartCache filePartCache;
        private readonly IContentCachePathProvider contentCachePathProvider;
        private readonly INonDisposableContentRegistry nonDisposableContentRegistry;

        public FileContentService(IFilePartCache filePartCache, IContentCachePathProvider contentCachePathProvider, INonDisposableContentRegistry nonDisposableContentRegistry)
        {
            this.filePartCache = filePartCache;
            this.contentCachePathProvider = contentCachePathProvider;
            this.nonDisposableContentRegistry = nonDisposableContentRegistry;
        }

        public Task Load()
        {
            return Task.CompletedTask;
        }

        public void Clear(FileSystemUnloadMode mode)
        {
        }

        public long ClearDisposable()
        {
            var cachePath = contentCachePathProvider.CachePath;
            if (string.IsNullOrEmpty(cachePath) || !Directory.Exists(cachePath))
            {
                return 0;
            }

            long bytesFreed = 0;
            foreach (var file in new DirectoryInfo(cachePath).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                if (!nonDisposableContentRegistry.IsDisposable(file.Name))
                {
                    continue;
                }

                var length = file.Length;
                file.Delete();
                bytesFreed += length;
            }

            return bytesFreed;
        }
    }

    public class FilePart
    {
    }

    public interface IFilePartCalculator
    {
    }

    public class FilePartCalculator : IFilePartCalculator
    {
    }

    public interface INonDisposableContentRegistry
    {
        bool IsDisposable(string id);
    }

    /// <summary>
    /// Content held back from clearing and eviction, by part id. Nothing holds content back here.
    /// </summary>
    public class NonDisposableContentRegistry : INonDisposableContentRegistry
    {
        public bool IsDisposable(string id)
        {
            return true;
        }
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Content.Buffer
{
    public interface IFileBufferFactory
    {
    }

    public class FileBufferFactory : IFileBufferFactory
    {
    }

    public class PooledFileBufferFactory : IFileBufferFactory
    {
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Content.Cache
{
    public interface IContentCacheCapacity
    {
        long MaxDiskBytes { get; set; }
    }

    /// <summary>
    /// How much of the disk under the cache path the content cache may fill; unless set, a tenth
    /// of that drive.
    /// </summary>
    public class ContentCacheCapacity : IContentCacheCapacity
    {
        private readonly IContentCachePathProvider contentCachePathProvider;
        private long? maxDiskBytes;

        public ContentCacheCapacity(IContentCachePathProvider contentCachePathProvider)
        {
            this.contentCachePathProvider = contentCachePathProvider;
        }

        public long MaxDiskBytes
        {
            get { return maxDiskBytes ?? new DriveInfo(Path.GetPathRoot(contentCachePathProvider.CachePath)).TotalSize / 10; }
            set { maxDiskBytes = value; }
        }
    }

    public class ContentCacheMigrationHelper : Helpers.IContentCacheMigrationHelper
    {
        /// <summary>
        /// The cache layout has one version here, so there is never anything to migrate.
        /// </summary>
        public Task RunMigrationIfNeeded()
        {
            return Task.CompletedTask;
        }
    }

    public interface ILruCache<TKey, TValue>
    {
    }

    /// <summary>
    /// A least-recently-used cache whose options name the entries it may never evict.
    /// </summary>
    public class ExcludableLruCache<TKey, TValue> : ILruCache<TKey, TValue>
    {
        private readonly LruCacheOptions<TKey> options;

        public ExcludableLruCache(LruCacheOptions<TKey> options)
        {
            this.options = options;
        }
    }

    public interface IFilePartCache
    {
    }

    public class PersistedFilePartCache : IFilePartCache
    {
        private readonly ILruCache<FilePartDescriptor, FilePart> lruCache;
        private readonly IContentCachePathProvider contentCachePathProvider;
        private readonly IFileBufferFactory fileBufferFactory;

        public PersistedFilePartCache(ILruCache<FilePartDescriptor, FilePart> lruCache, IContentCachePathProvider contentCachePathProvider, IFileBufferFactory fileBufferFactory)
        {
            this.lruCache = lruCache;
            this.contentCachePathProvider = contentCachePathProvider;
            this.fileBufferFactory = fileBufferFactory;
        }
    }
}
