/*
 * Decides whether a sync migration can start, and how large it is. AnalyzeAsync validates the
 * method, then PrepareForMigration runs its checks in order: connectivity, no runnable queued
 * remote actions, and the sync app stopped. On a fresh analysis it also moves the sync root for
 * Move and requires BuildInVelvaNo to succeed for every fetched sync root. It then initializes the
 * sync item info provider and copies its file count and byte total into instance fields, which
 * AnalyzeAsync reads only after a NoError result. For Copy it finally checks free space on the
 * content cache disk against that total plus a buffer.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Configuration.Cache;
using MeldaRix.Client.Windows.Cbfs.Content;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public class PreMigrationAnalyzer : IPreMigrationAnalyzer
    {
        /// <summary>
        /// Seconds handed to the exit helper's Close, which polls about once a second for the sync
        /// process to exit before killing it.
        /// </summary>
        private const int SyncExitWaitSeconds = 5;

        private readonly IConnectionService connectionService;
        private readonly IRemoteActionQueue remoteActionQueue;
        private readonly ISyncItemInfoProvider syncItemInfoProvider;
        private readonly IAncestorBuilder ancestorBuilder;
        private readonly ISyncRootFolderFetcher syncRootFolderFetcher;
        private readonly IFileSystemHelper fileSystemHelper;
        private readonly IContentCachePathProvider contentCachePathProvider;
        private readonly ISyncAppExitHelper syncAppExitHelper;
        private readonly ISyncRootManager syncRootManager;
        private readonly ILogger logger;
        /// <summary>
        /// Written by PrepareForMigration on success and read back by AnalyzeAsync in the same
        /// call; after any other result they still hold whatever an earlier run set, which is why
        /// they are copied out only on NoError.
        /// </summary>
        private long filesToMigrateCount;
        private long filesToMigrateSizeBytes;

        /// <summary>
        /// The buffer added on top of the bytes to copy is 10% of them, clamped between these
        /// bounds; see GetBufferSpaceBytes.
        /// </summary>
        private static readonly long MaxDiskSpaceBuffer = Cbfs.Helpers.Bytes.FromGB(5);
        private static readonly long MinDiskSpaceBuffer = Cbfs.Helpers.Bytes.FromGB(1);
        private const float DiskSpaceBufferFraction = 0.1f;
        private static readonly string LogTag = "[PreMigrationAnalyzer]";

        public PreMigrationAnalyzer(IConnectionService connectionService,
            IRemoteActionQueue remoteActionQueue,
            ISyncItemInfoProvider syncItemInfoProvider,
            IAncestorBuilder ancestorBuilder,
            ISyncRootFolderFetcher syncRootFolderFetcher,
            IFileSystemHelper fileSystemHelper,
            IContentCachePathProvider contentCachePathProvider,
            ISyncAppExitHelper syncAppExitHelper,
            ISyncRootManager syncRootManager,
            ILogger logger)
        {
            this.connectionService = connectionService;
            this.remoteActionQueue = remoteActionQueue;
            this.syncItemInfoProvider = syncItemInfoProvider;
            this.ancestorBuilder = ancestorBuilder;
            this.syncRootFolderFetcher = syncRootFolderFetcher;
            this.fileSystemHelper = fileSystemHelper;
            this.contentCachePathProvider = contentCachePathProvider;
            this.syncAppExitHelper = syncAppExitHelper;
            this.syncRootManager = syncRootManager;
            this.logger = logger;
        }

        public async Task<PreMigrationInfo> AnalyzeAsync(
            MigrationMethod migrationMethod,
            CancellationToken cancellationToken,
            bool freshAnalysis = true)
        {
            // Runs outside the try below, so an unknown method reaches the caller as
            // ArgumentException rather than as GenericError.
            ValidateMigrationMethod(migrationMethod);

            logger.Info(LogTag + " Analyze starting..");

            PreMigrationAnalysisResult analysisResult;
            try
            {
                // Cancellation maps to Canceled and any other exception to GenericError, so
                // callers get a result value instead of an exception.
                analysisResult = await PrepareForMigration(migrationMethod, cancellationToken, freshAnalysis);
            }
            catch (OperationCanceledException)
            {
                logger.Info(LogTag + " token canceled while preparing for migration");
                analysisResult = PreMigrationAnalysisResult.Canceled;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogTag + " error while preparing for migration");
                analysisResult = PreMigrationAnalysisResult.GenericError;
            }

            var preMigrationInfo = new PreMigrationInfo
            {
                MigrationMethod = migrationMethod,
                FreshAnalysis = freshAnalysis,
                PreMigrationAnalysisResult = analysisResult,
            };
            // Sizes are filled in only after success; a low-disk result still reports them along
            // with the shortfall.
            if (analysisResult == PreMigrationAnalysisResult.NoError)
            {
                preMigrationInfo.ItemsToMigrateCount = filesToMigrateCount;
                preMigrationInfo.ItemsToMigrateSizeBytes = filesToMigrateSizeBytes;

                if (!IsDiskSpaceEnough(migrationMethod, filesToMigrateSizeBytes, out long moreDiskBytesNeeded))
                {
                    preMigrationInfo.PreMigrationAnalysisResult = PreMigrationAnalysisResult.LowDiskSpaceError;
                    preMigrationInfo.MoreDiskBytesNeeded = moreDiskBytesNeeded;
                }
            }

            return preMigrationInfo;
        }

        private void ValidateMigrationMethod(MigrationMethod migrationMethod)
        {
            if (migrationMethod != MigrationMethod.Copy && migrationMethod != MigrationMethod.Move)
            {
                throw new ArgumentException($"Invalid value of {nameof(migrationMethod)} passed: {migrationMethod}");
            }
        }

        private bool IsDiskSpaceEnough(
            MigrationMethod migrationMethod,
            long bytesToMigrate,
            out long moreBytesNeeded)
        {
            moreBytesNeeded = 0;

            // Only Copy needs extra room; Move returns true here without checking the disk.
            if (migrationMethod != MigrationMethod.Copy)
            {
                return true;
            }

            string diskLocation = contentCachePathProvider.CachePath;
            // Free space is measured on the disk holding the content cache. Example: 20 GB to copy
            // gets a 2 GB buffer, so 22 GB is required; with 21 GB free the result is false and
            // moreBytesNeeded is 1 GB.
            if (fileSystemHelper.TryGetDiskSpace(diskLocation, out ulong freeSpace, out _))
            {
                long bufferSpaceBytes = GetBufferSpaceBytes(bytesToMigrate);
                long requiredFreeSpaceBytes = bytesToMigrate + bufferSpaceBytes;
                bool isEnoughFreeSpace = (long)freeSpace >= requiredFreeSpaceBytes;
                if (!isEnoughFreeSpace)
                {
                    moreBytesNeeded = requiredFreeSpaceBytes - (long)freeSpace;
                }

                return isEnoughFreeSpace;
            }

            // If disk space cannot be read, the check fails with moreBytesNeeded left at 0, so the
            // caller still reports LowDiskSpaceError.
            logger.Error(LogTag + " could not get disk space for path: " + diskLocation);

            return false;
        }

        private async Task<PreMigrationAnalysisResult> PrepareForMigration(MigrationMethod migrationMethod,
            CancellationToken cancellationToken, bool freshAnalysis)
        {
            if (!connectionService.IsConnected())
            {
                return PreMigrationAnalysisResult.NoInternet;
            }

            // Any runnable queued remote action blocks the analysis with PendingActions.
            if (remoteActionQueue.State.HasFlag(QueueState.HasRunnableActions))
            {
                return PreMigrationAnalysisResult.PendingActions;
            }

            // StopWindowsSyncIfRunning lets OperationCanceledException through; other failures
            // come back as false and give FailedToStopSync.
            if (!await StopWindowsSyncIfRunning(cancellationToken))
            {
                return PreMigrationAnalysisResult.FailedToStopSync;
            }

            // A non-fresh analysis skips moving the sync root and rebuilding the sync root
            // folders, and passes freshAnalysis on to Initialize.
            if (freshAnalysis)
            {
                if (migrationMethod == MigrationMethod.Move && !syncRootManager.TryMoveSyncRoot())
                {
                    logger.Error(LogTag + " Failed to move Sync Root");
                    return PreMigrationAnalysisResult.FailedToMoveSyncRoot;
                }

                var syncRoots = await syncRootFolderFetcher.GetSyncRoots(cancellationToken);
                logger.Info($"{LogTag} got {syncRoots.Count()} sync root folders");
                var buildInCfSyncFolders = await ancestorBuilder.BuildInVelvaNo(syncRoots, cancellationToken);
                // Every fetched sync root must come back from BuildInVelvaNo; if, say, 3 roots
                // give 2 results, the whole analysis is a GenericError.
                if (buildInCfSyncFolders.Count() != syncRoots.Count())
                {
                    logger.Error($"{LogTag} building in cfwin failed. number of succeeded folders: {buildInCfSyncFolders.Count()}");
                    return PreMigrationAnalysisResult.GenericError;
                }
            }

            // Initialize is run through Task.Run, so it executes on a thread-pool thread rather
            // than the caller's.
            if (!await Task.Run(() => syncItemInfoProvider.Initialize(cancellationToken, freshAnalysis)))
            {
                logger.Error(LogTag + " Failed to initialize sync items info");
                return PreMigrationAnalysisResult.GenericError;
            }

            filesToMigrateCount = syncItemInfoProvider.FilesToMigrateCount;
            filesToMigrateSizeBytes = syncItemInfoProvider.FilesToMigrateSizeBytes;
            return PreMigrationAnalysisResult.NoError;
        }

        private long GetBufferSpaceBytes(long bytesToMigrate)
        {
            // Takes 10% of the bytes to migrate, clamped to 1–5 GB. Examples: 20 GB gives 2 GB;
            // 100 GB gives 10 GB, capped to 5 GB; 4 GB gives 0.4 GB, raised to 1 GB, as does 0
            // bytes.
            long bufferSpaceBytes = (long)(bytesToMigrate * DiskSpaceBufferFraction);
            if (bufferSpaceBytes > MaxDiskSpaceBuffer)
            {
                return MaxDiskSpaceBuffer;
            }
            else if (bufferSpaceBytes >= MinDiskSpaceBuffer)
            {
                return bufferSpaceBytes;
            }
            else
            {
                return MinDiskSpaceBuffer;
            }
        }

        private async Task<bool> StopWindowsSyncIfRunning(CancellationToken cancellationToken)
        {
            try
            {
                // The filter rethrows OperationCanceledException so AnalyzeAsync can report
                // Canceled; any other exception is logged and counts as not stopped.
                return await syncAppExitHelper.Close(SyncExitWaitSeconds, cancellationToken);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                logger.Error(ex, LogTag + " failed to stop MeldaRix Sync");
                return false;
            }
        }
    }
}
