/*
 * Brings up and tears down the services a sync migration needs. StartServices starts the migration
 * service and loads file content. It then loads the local item and last-known remote item caches
 * from disk, the local one rooted at a folder converted from the remote top item. StopServices
 * clears both item caches, clears file content while keeping its disk cache, and stops the
 * migration service last, roughly the reverse order.
 */
using System;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Content;
using MeldaRix.Client.Windows.Cbfs.Diff;
using MeldaRix.Client.Windows.Cbfs.Enums;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Types;
using ILogger = MeldaRix.Api.Client.Logging.ILogger;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public class SyncMigrationModeServiceManager : ISyncMigrationModeServiceManager
    {
        private static readonly string LogTag = "[SyncMigrationModeServiceManager]";

        private readonly IFileContentService fileContentService;
        private readonly IModelConverter modelConverter;
        private readonly ILocalItemService localItemService;
        private readonly IRemoteItemService remoteItemService;
        private readonly ILastKnownRemoteItemService lastKnownRemoteItemService;
        private readonly ISyncMigrationService syncMigrationService;
        private readonly ILogger logger;

        public SyncMigrationModeServiceManager(
            IFileContentService fileContentService,
            IModelConverter modelConverter,
            ILocalItemService localItemService,
            IRemoteItemService remoteItemService,
            ILastKnownRemoteItemService lastKnownRemoteItemService,
            ISyncMigrationService syncMigrationService,
            ILogger logger)
        {
            this.fileContentService = fileContentService;
            this.modelConverter = modelConverter;
            this.localItemService = localItemService;
            this.remoteItemService = remoteItemService;
            this.lastKnownRemoteItemService = lastKnownRemoteItemService;
            this.syncMigrationService = syncMigrationService;
            this.logger = logger;
        }

        public async Task StartServices()
        {
            logger.Info(LogTag + " Starting services...");

            // Each step is awaited in turn with no catch, so a failure stops the sequence and
            // reaches the caller with the earlier steps already done.
            syncMigrationService.Start();

            await fileContentService.Load();

            // The top remote item is converted with a default InternalPath and used as the root
            // that the local cache is loaded under.
            var topFolder = modelConverter.ToFileSystemFolder(remoteItemService.GetTop(), default(InternalPath));
            await localItemService.LoadCacheFromDisk(topFolder);
            logger.Info(LogTag + " load: local items cached");

            await lastKnownRemoteItemService.LoadCacheFromDisk();
            logger.Info(LogTag + " load: remote items cached");
        }

        public async Task StopServices()
        {
            logger.Info(LogTag + " Stopping services...");
            // Each cache clear catches and logs its own errors, so a failed clear does not prevent
            // the rest of the shutdown.
            await ClearLocalItemCache();
            await ClearRemoteItemCache();

            // Runs after both item caches are cleared and before the migration service stops,
            // mirroring StartServices, where content loads right after the service starts.
            fileContentService.Clear(FileSystemUnloadMode.PreserveDiskCache);

            syncMigrationService.Stop();

            logger.Info(LogTag + " Stopped services.");
        }

        private async Task ClearLocalItemCache()
        {
            try
            {
                logger.Info(LogTag + " Clearing local item cache");
                await localItemService.ClearCache();
                logger.Info(LogTag + " Local item cache cleared");
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogTag + " Error while trying to clear local item cache.");
            }
        }

        private async Task ClearRemoteItemCache()
        {
            try
            {
                logger.Info(LogTag + " Clearing remote item cache");
                await lastKnownRemoteItemService.ClearCache();
                logger.Info(LogTag + " Remote item cache cleared");
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogTag + " Error while trying to clear remote item cache.");
            }
        }
    }
}
