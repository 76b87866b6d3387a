using System.IO;
using System.IO.Abstractions;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Configuration;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// Size and free space of the disk that holds the content cache.
    /// </summary>
    public class DiskUsageViewModel : SFViewModelBase
    {
        private readonly ICacheRootPathProvider cacheRootPathProvider;
        private readonly IFileSystem fileSystem;

        private long totalSpace;
        private long freeSpace;

        public DiskUsageViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            ICacheRootPathProvider cacheRootPathProvider,
            IFileSystem fileSystem)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.cacheRootPathProvider = cacheRootPathProvider;
            this.fileSystem = fileSystem;
        }

        public long TotalSpace
        {
            get => totalSpace;
            private set
            {
                totalSpace = value;
                OnPropertyChanged(nameof(TotalSpace));
                OnPropertyChanged(nameof(UsedSpace));
                OnPropertyChanged(nameof(UsedPercentage));
            }
        }

        public long FreeSpace
        {
            get => freeSpace;
            private set
            {
                freeSpace = value;
                OnPropertyChanged(nameof(FreeSpace));
                OnPropertyChanged(nameof(UsedSpace));
                OnPropertyChanged(nameof(UsedPercentage));
            }
        }

        public long UsedSpace => TotalSpace - FreeSpace;

        /// <summary>
        /// 0 to 100; 0 while nothing is loaded.
        /// </summary>
        public double UsedPercentage => TotalSpace > 0 ? 100.0 * UsedSpace / TotalSpace : 0;

        /// <summary>
        /// Reads the drive of the content cache folder.
        /// </summary>
        public void Load()
        {
            var root = Path.GetPathRoot(cacheRootPathProvider.ContentCacheRootPath);
            var drive = fileSystem.DriveInfo.FromDriveName(root);
            TotalSpace = drive.TotalSize;
            FreeSpace = drive.AvailableFreeSpace;
        }

        public override void Reset()
        {
            base.Reset();
            TotalSpace = 0;
            FreeSpace = 0;
        }
    }
}
