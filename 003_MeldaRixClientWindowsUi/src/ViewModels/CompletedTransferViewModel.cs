/*
 * Builds a dashboard entry for a finished transfer by copying the item, last-modified time and
 * transfer type from a TransferViewModel, then resolving a MountPointPath for it. SetPath picks
 * one of three resolvers, and it needs both the transfer type and the queue item's runtime type to
 * match. Any other combination leaves Path unset. The two upload resolvers ask the mount point
 * service to map a local path. The external download resolver builds its path directly. IsLoaded
 * ends up recording whether a non-default path was found.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Helpers;
using System;
using System.IO;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class CompletedTransferViewModel : DashboardItemViewModel
    {
        private readonly IMountPointService mountPointService;

        public CompletedTransferViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IPathResolver pathResolver,
            IMountPointService mountPointService,
            ILogger logger,
            IIdentityService identityService,
            TransferViewModel transfer) 
            : base(appService, messenger, dispatcherService, pathResolver, logger, identityService)
        {
            // Must be assigned before SetPath runs, because the upload resolvers call this
            // service.
            this.mountPointService = mountPointService;
            this.Item = transfer.Item;
            this.LastActivityTime = transfer.LastModified;
            this.TransferType = transfer.TransferType;
            // Runs last because SetPath branches on TransferType, which is assigned on the line
            // above.
            this.SetPath(transfer);
        }        
        
        public DateTime LastActivityTime { get; }

        public TransferType TransferType { get; }

        private void SetPath(TransferViewModel transfer)
        {
            var queueItem = transfer.TransferQueueItem;

            // Without a queue item nothing can be resolved, and the early return also leaves
            // IsLoaded untouched.
            if (queueItem == null)
            {
                return;
            }

            if (this.TransferType == TransferType.ExternalDownload &&
                queueItem is ExternalDownloadQueueItem download)
            {
                this.Path = this.GetPathForExternalDownload(download);
            }
            else if (this.TransferType == TransferType.ExternalUpload &&
                     queueItem is ExternalUploadQueueItem upload)
            {
                this.Path = this.GetPathForExternalUpload(upload);
            }
            else if (this.TransferType == TransferType.Upload && queueItem is UploadQueueItem uploadQueue)
            {
                this.Path = this.GetPathForUpload(uploadQueue);
            }

            // A default path means no branch matched or the lookup failed. Either way the entry is
            // reported as not loaded.
            this.IsLoaded = this.Path != default(MountPointPath);
        }

        private MountPointPath GetPathForExternalDownload(ExternalDownloadQueueItem download)
        {
            // No mount-point lookup happens here. The destination folder and file name are joined,
            // so "X:\Docs" and "a.txt" give "X:\Docs\a.txt".
            return new MountPointPath(System.IO.Path.Combine(download.DestinationPath.ToString(), download.FileToDownload.Name.ToString()));
        }

        private MountPointPath GetPathForExternalUpload(ExternalUploadQueueItem upload)
        {
            // An external upload with no local destination has nothing to map, so it yields the
            // default path.
            if (upload.DestinationLocalPath == null)
            {
                return default(MountPointPath);
            }

            if (this.mountPointService.TryGetMountPointPath(upload.DestinationLocalPath.Value, out var itemPath))
            {
                return itemPath;
            }

            return default(MountPointPath);
        }

        private MountPointPath GetPathForUpload(UploadQueueItem upload)
        {
            var localPath = upload.FileToUpload.LocalPath;

            // Uploads are located by the source file's local path. A path the service cannot map
            // gives the default, which makes IsLoaded false.
            if (mountPointService.TryGetMountPointPath(localPath, out var itemPath))
            {
                return itemPath;
            }

            return default(MountPointPath);
        }
    }
}
