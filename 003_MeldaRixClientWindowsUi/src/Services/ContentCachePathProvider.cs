/*
 * Builds the content cache folder path as root, then "PartCache", then the current user's DB GUID,
 * then a fixed sub-folder, creating directories as it goes. The root is resolved once through a
 * Lazy, while the user segment is checked again each time CachePath is read, so a different
 * logged-in user moves the path to that user's folder. With root R, user G and sub-folder S,
 * CachePath is R\PartCache\G\S.
 */
using System;
using System.IO.Abstractions;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.Configuration.Cache;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class ContentCachePathProvider : IContentCachePathProvider
    {
        private readonly ICacheRootPathProvider cacheRootPathProvider;
        private readonly IFileSystem fileSystem;
        private readonly IIdentityService identityService;
        private readonly string subFolder;
        /// <summary>
        /// Lazy, so GetCacheRootPath and its directory creation run only on the first read and are
        /// never repeated afterwards.
        /// </summary>
        private readonly Lazy<string> cacheRootPath;

        /// <summary>
        /// Stays null until a local user is seen. It also keeps the last user's GUID when LocalUser
        /// later becomes null.
        /// </summary>
        private string currentUserDBGuid;

        public ContentCachePathProvider(IFileSystem fileSystem, ICacheRootPathProvider cacheRootPathProvider, IIdentityService identityService, string subFolder)
        {
            this.cacheRootPathProvider = cacheRootPathProvider;
            this.fileSystem = fileSystem;
            this.identityService = identityService;
            this.subFolder = subFolder;
            this.cacheRootPath = new Lazy<string>(GetCacheRootPath);
        }

        private string UserCachePath
        {
            get
            {
                if (identityService.LocalUser != null && currentUserDBGuid != identityService.LocalUser.UserDBGuid)
                {
                    // new user logged in to client SDK, reflect in cache
                    currentUserDBGuid = identityService.LocalUser.UserDBGuid;
                }

                // With no GUID yet, an empty segment is combined, so the user path is the
                // PartCache folder itself.
                var userCachePath = fileSystem.Path.Combine(cacheRootPath.Value, currentUserDBGuid ?? string.Empty);
                if (!fileSystem.Directory.Exists(userCachePath))
                {
                    fileSystem.Directory.CreateDirectory(userCachePath);
                }

                return userCachePath;
            }
        }

        public string CachePath
        {
            // Only the user-level folder is created here. The sub-folder is combined into the path
            // but not created by this getter.
            get { return fileSystem.Path.Combine(UserCachePath, subFolder); }
        }

        private string GetCacheRootPath()
        {
            var cachePath = cacheRootPathProvider.ContentCacheRootPath;
            if (!fileSystem.Directory.Exists(cachePath))
            {
                // Creating R\PartCache also creates the missing root R, because CreateDirectory
                // makes every missing parent folder.
                fileSystem.Directory.CreateDirectory(fileSystem.Path.Combine(cachePath, "PartCache"));
            }

            return fileSystem.Path.Combine(cachePath, "PartCache");
        }
    }
}
