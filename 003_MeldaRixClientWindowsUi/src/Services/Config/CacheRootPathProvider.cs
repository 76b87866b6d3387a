/*
 * Works out the root folders for the content cache and the metadata cache. It prefers a group
 * policy cache location and falls back to the local storage root from settings. Each path is
 * computed once, on first access, through Lazy, so the policy and settings are read only when a
 * path is first needed.
 */
using System;
using System.IO;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.GPO;

namespace MeldaRix.Client.Windows.Ui.Services.Config
{
    public class CacheRootPathProvider : ICacheRootPathProvider
    {
        private readonly ILogger logger;
        private readonly IGpoService gpoService;
        private readonly ISettingsProvider settingsProvider;
        private readonly Lazy<string> contentCacheRootPathLazy;
        private readonly Lazy<string> metadataCacheRootPathLazy;

        public CacheRootPathProvider(IGpoService gpoService, ISettingsProvider settingsProvider, ILogger logger)
        {
            this.gpoService = gpoService;
            this.settingsProvider = settingsProvider;
            this.logger = logger;

            this.contentCacheRootPathLazy = new Lazy<string>(this.GetContentCacheRootPath);
            this.metadataCacheRootPathLazy = new Lazy<string>(this.GetMetadataCacheRootPath);
        }

        public string ContentCacheRootPath => this.contentCacheRootPathLazy.Value;

        public string MetadataCacheRootPath => this.metadataCacheRootPathLazy.Value;

        private string GetContentCacheRootPath()
        {
            var result = this.gpoService.CacheLocation;
            
            // A relative policy path, such as a bare folder name, is rejected and logged, then
            // replaced by the local storage root below; a null policy value goes straight to that
            // fallback without logging.
            if (result != null && !Path.IsPathRooted(result))
            {
                this.logger.Error("GPO cache path is invalid, will use local storage root");
                result = null;
            }

            return result ?? this.settingsProvider.LocalStorageRootDirectoryPath;
        }

        private string GetMetadataCacheRootPath()
        {
            // With the policy flag off, databases stay under local storage even when the content
            // cache is moved elsewhere.
            if (!this.gpoService.UseCacheLocationForDatabases)
            {
                return this.settingsProvider.LocalStorageRootDirectoryPath;
            }

            // Reuses the content root, so a rejected or absent policy path also sends the
            // databases to the local storage root.
            return this.ContentCacheRootPath;
        }
    }
}
