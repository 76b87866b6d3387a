// Stand-in for the product's drive engine settings: MeldaRix.Client.Windows.Cbfs.Configuration.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MeldaRix.Client.Windows.Cbfs.Configuration
{
    public class AnalyticsOptions
    {
        public string AppName { get; set; } = "VelvaNo";

        public string AppTrackingId { get; set; } = string.Empty;

        public string AppVersion { get; set; } = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty;
    }

    public class ErrorReportingOptions
    {
        public List<Type> BlackListedExceptions { get; set; } = new List<Type>();

        public int MaxExceptionsInDb { get; set; } = 1000;

        public string RaygunId { get; set; } = string.Empty;

        public int SamplingPercentage { get; set; } = 100;
    }

    /// <summary>
    /// Names one part of a file's content in the disk cache.
    /// </summary>
    public class FilePartDescriptor
    {
        public FilePartDescriptor(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class FileRecoveryOptions
    {
    }

    public class ItemRelinkerOptions
    {
    }

    public class RunningFilesOptions
    {
    }

    public interface ICacheRootPathProvider
    {
        string ContentCacheRootPath { get; }

        string MetadataCacheRootPath { get; }
    }

    public interface IRemoteReportingService : IDisposable
    {
        void SetMetadata(KeyValuePair<string, string> metadata);

        void SetMetadata(string key, string value);

        void SetUsername(string username);

        void Send(Exception exception, bool isFatal, Dictionary<string, string> extraLogData = null);
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Configuration.Cache
{
    public class CacheCapacityOptions
    {
    }

    public interface IContentCachePathProvider
    {
        string CachePath { get; }
    }

    public class LruCacheOptions<T>
    {
        // No cache evicts here, so what it would keep is not asked.
        public LruCacheOptions(Func<T, bool> shouldExclude)
        {
        }
    }
}
