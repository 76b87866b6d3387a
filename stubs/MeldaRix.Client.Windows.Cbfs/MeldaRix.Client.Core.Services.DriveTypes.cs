// Stand-in for the product's client core library: the client services that work on the drive engine's types (MeldaRix.Client.Core.Services).
using System;
using MeldaRix.Api.Client.Models;
using System.IO;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Enums;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Core.Services
{
    /// <summary>
    /// Loads and unloads the virtual drive.
    /// </summary>
    public interface IFilesystemProvider
    {
        Task LoadAsync();

        Task Mount();

        Task UnloadAsync(FileSystemUnloadMode unloadMode);

        bool IsMounted();

        MountPointPath GetCurrentMountPoint();
    }

    /// <summary>
    /// The stand-in drive is a folder, "Drive" under the user's local storage folder; loading
    /// creates it and mounts it there.
    /// </summary>
    public class FilesystemProvider : IFilesystemProvider
    {
        private readonly ISettingsProvider settingsProvider;
        private volatile bool mounted;

        public FilesystemProvider(ISettingsProvider settingsProvider)
        {
            this.settingsProvider = settingsProvider;
        }

        public Task LoadAsync()
        {
            return Mount();
        }

        public Task Mount()
        {
            System.IO.Directory.CreateDirectory(GetCurrentMountPoint().ToString());
            mounted = true;
            return Task.CompletedTask;
        }

        public Task UnloadAsync(FileSystemUnloadMode unloadMode)
        {
            mounted = false;
            return Task.CompletedTask;
        }

        public bool IsMounted()
        {
            return mounted;
        }

        public MountPointPath GetCurrentMountPoint()
        {
            return new MountPointPath(Path.Combine(settingsProvider.LocalStorageRootDirectoryPath, "Drive"));
        }
    }

    /// <summary>
    /// Why a mount failed, as the notifications tell it.
    /// </summary>
    public static class DriveFailureReason
    {
        /// <summary>
        /// The drive was mounted by an elevated process, so Explorer does not show it.
        /// </summary>
        public const DriveMountFailure DriveMountIssue = DriveMountFailure.RunningAsAdmin;
    }

    /// <summary>
    /// Resolves upload conflicts the way the user chose in the settings ("AutoConflictResolutionType");
    /// None leaves them to the user.
    /// </summary>
    public class AutoConflictResolutionService : IAutoConflictResolutionService
    {
        private const string ResolutionTypeSetting = "AutoConflictResolutionType";
        private readonly IConflictResolutionService conflictResolutionService;
        private readonly ISettingsProvider settingsProvider;
        private readonly IReportingService reportingService;

        public AutoConflictResolutionService(IConflictResolutionService conflictResolutionService, ISettingsProvider settingsProvider, IReportingService reportingService)
        {
            this.conflictResolutionService = conflictResolutionService;
            this.settingsProvider = settingsProvider;
            this.reportingService = reportingService;
        }

        public FileConflictResolutionType ConfliguredResolutionType
        {
            get
            {
                return settingsProvider.TryGetValue(ResolutionTypeSetting, out string value) && Enum.TryParse(value, out FileConflictResolutionType type)
                    ? type
                    : FileConflictResolutionType.None;
            }

            set
            {
                settingsProvider[ResolutionTypeSetting] = value.ToString();
                settingsProvider.Save();
            }
        }

        public bool TryResolve(UploadFile uploadFile)
        {
            Task resolution;
            switch (ConfliguredResolutionType)
            {
                case FileConflictResolutionType.SaveACopy:
                    resolution = conflictResolutionService.SaveACopy(uploadFile);
                    break;
                case FileConflictResolutionType.Overwrite:
                    resolution = conflictResolutionService.Overwrite(uploadFile);
                    break;
                case FileConflictResolutionType.Discard:
                    resolution = conflictResolutionService.Discard(uploadFile);
                    break;
                default:
                    return false;
            }

            resolution.Forget(reportingService);
            return true;
        }
    }

    /// <summary>
    /// A file of the drive uploaded again.
    /// </summary>
    public class UploadQueueItem : TransferQueueItem
    {
        public UploadQueueItem(FileSystemFile fileToUpload)
        {
            FileToUpload = fileToUpload;
        }

        public FileSystemFile FileToUpload { get; }
    }

    /// <summary>
    /// A file from outside the drive uploaded into a folder on the server.
    /// </summary>
    public class ExternalUploadQueueItem : TransferQueueItem
    {
        public ExternalUploadQueueItem(string localFilePath, Uri destinationUrl)
        {
            LocalFilePath = localFilePath;
            DestinationUrl = destinationUrl;
        }

        public string LocalFilePath { get; }

        public Uri DestinationUrl { get; }

        /// <summary>
        /// The file the server made of the upload, once it is done.
        /// </summary>
        public MeldaRix.Api.Client.Models.File UploadedFile { get; set; }

        /// <summary>
        /// Where the uploaded file shows in the drive, when its folder is in the drive.
        /// </summary>
        public InternalPath? DestinationLocalPath { get; set; }
    }

    /// <summary>
    /// A file of the drive downloaded to a folder outside it.
    /// </summary>
    public class ExternalDownloadQueueItem : TransferQueueItem
    {
        public ExternalDownloadQueueItem(FileSystemFile fileToDownload, MountPointPath destinationPath, Item rootItem, string rootId)
        {
            FileToDownload = fileToDownload;
            DestinationPath = destinationPath;
            RootItem = rootItem;
        }

        public FileSystemFile FileToDownload { get; }

        public MountPointPath DestinationPath { get; }

        /// <summary>
        /// The item the user chose to download, of which this file may be a part.
        /// </summary>
        public Item RootItem { get; }
    }
}
