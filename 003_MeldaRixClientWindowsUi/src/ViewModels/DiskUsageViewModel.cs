/*
 * Computes how full the disk holding the content cache is, as a percentage for the dashboard. Load
 * resolves the root of the cache path, looks up that drive through the file system abstraction,
 * and stores used space over total size. Reset puts the value back to 0.
 */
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
    /// How full the disk that holds the content cache is.
    /// </summary>
    public class DiskUsageViewModel : SFViewModelBase
    {
        private readonly ICacheRootPathProvider cacheRootPathProvider;
        /// <summary>
        /// An abstraction rather than System.IO directly, so the drive lookup can be replaced.
        /// </summary>
        private readonly IFileSystem fileSystem;

        private double usedPercentage;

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

        /// <summary>
        /// 0 to 100; 0 while nothing is loaded.
        /// </summary>
        public double UsedPercentage
        {
            get => usedPercentage;
            // Set raises PropertyChanged only when the value actually changes.
            private set => Set(ref usedPercentage, value);
        }

        /// <summary>
        /// Reads the drive of the content cache folder.
        /// </summary>
        public void Load()
        {
            // Only the root of the cache path is kept: a path like D:\Cache\Content gives D:\,
            // which names the drive to query.
            var root = Path.GetPathRoot(cacheRootPathProvider.ContentCacheRootPath);
            var drive = fileSystem.DriveInfo.FromDriveName(root);
            // Used space is total size minus available free space. For 500 GB total and 125 GB
            // free, 100 * 375 / 500 gives 75. A drive that reports a total size of 0 gives 0
            // rather than a division by zero.
            UsedPercentage = drive.TotalSize > 0 ? 100.0 * (drive.TotalSize - drive.AvailableFreeSpace) / drive.TotalSize : 0;
        }

        public override void Reset()
        {
            base.Reset();
            // Reset returns the value to 0, the same as its value before the first Load.
            UsedPercentage = 0;
        }
    }
}
