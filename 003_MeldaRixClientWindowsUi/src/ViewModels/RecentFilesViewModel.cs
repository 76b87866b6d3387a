/*
 * Fetches the user's recent items from the API, keeps only the files that can be reached through a
 * local mount point, and fills RecentFiles with one RecentFileViewModel per file. Load calls
 * GetRecentFiles, which calls GetValidRecentFiles for the filtering. Load then starts each child's
 * LoadAsync, collects the tasks in loadTasks and awaits them together. The explorer command sends
 * an OpenFileExplorerMessage and an analytics event. When logout finishes, the list is cleared
 * through the dispatcher service.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class RecentFilesViewModel : SFViewModelBase
    {
        private readonly IRecentFileViewModelFactory recentFileViewModelFactory;
        private readonly IMountPointService mountPointService;
        /// <summary>
        /// Holds the child load tasks of the Load call in progress. It is cleared at the end of
        /// each Load, and the IsBusy guard keeps two Loads from sharing it.
        /// </summary>
        private readonly List<Task> loadTasks = new List<Task>();

        public ObservableCollection<RecentFileViewModel> RecentFiles { get; } = new ObservableCollection<RecentFileViewModel>();

        /// <summary>
        /// Expand parameter for the recents request, so returned items carry the SemanticPath used
        /// when filtering by mount point.
        /// </summary>
        private static readonly string RecentsExpands = "SemanticPath,Path";

        public RecentFilesViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IRecentFileViewModelFactory recentFileViewModelFactory,
            IMountPointService mountPointService,
            ISfWindowsApp currentApp,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.recentFileViewModelFactory = recentFileViewModelFactory;
            this.mountPointService = mountPointService;
            currentApp.LogoutFinished += OnLogOutFinished;
        }

        private IInternalMeldaRixClient InternalSfClient => (IInternalMeldaRixClient)MeldaRixClient;

        private RecentFileViewModel selectedItem;
        public RecentFileViewModel SelectedItem
        {
            get
            {
                return selectedItem;
            }
            set
            {
                if (selectedItem != value)
                {
                    selectedItem = value;
                    OnPropertyChanged("SelectedItem");
                }
            }
        }

        /// <summary>
        /// If the fetch fails, the error is logged, the previous RecentFiles contents stay in place
        /// and IsLoaded remains false. On success the list is cleared and rebuilt, so repeated
        /// loads do not duplicate entries.
        /// </summary>
        public async Task Load()
        {
            if (IsBusy)
            {
                return;
            }
            IsLoaded = false;
            IsBusy = true;
            IEnumerable<File> recents = null;
            try
            {
                recents = await GetRecentFiles();
            }
            catch (Exception ex)
            {
                AppService.LoggingService.Error(ex, "Failed to fetch recent files.");
                IsBusy = false;
                return;
            }

            RecentFiles.Clear();
            // Each child is added to the collection before its LoadAsync finishes, so the items
            // appear first and fill in their paths and actions as their loads complete.
            foreach(var recent in recents)
            {
                var recentFileViewModel = this.recentFileViewModelFactory.GetViewModel(recent);
                RecentFiles.Add(recentFileViewModel);
                loadTasks.Add(recentFileViewModel.LoadAsync());
            }
            if (loadTasks.Any())
            {
                // All child loads run concurrently. IsLoaded turns true only after every one has
                // finished.
                await Task.WhenAll(loadTasks);
            }
            loadTasks.Clear();
            IsBusy = false;
            IsLoaded = true;
        }

        private RelayCommand openFileExplorerCommand;
        [AutoNotifier.AutoCommand]
        public RelayCommand OpenFileExplorerCommand
        {
            get
            {
                return openFileExplorerCommand ?? (openFileExplorerCommand = new RelayCommand(ExecuteOpenFileExplorerCommand));
            }
        }

        private void ExecuteOpenFileExplorerCommand()
        {
            MessengerInstance.Send(new OpenFileExplorerMessage());
            AppService.ReportingService.SendEvent(SFWindowsEventAction.GetOpenExplorer_Dashboard());
        }

        private async Task<IEnumerable<File>> GetRecentFiles()
        {
            // The Feed of the recents response is passed on for filtering; no other paging or
            // fields are read here.
            var recents = (await InternalSfClient.Items.GetRecents().Expand(RecentsExpands).ExecuteAsync()).Feed;
            return await GetValidRecentFiles(recents);
        }

        /// <summary>
        /// Converts the item's semantic path into an internal path so the mount point service can
        /// map it.
        /// </summary>
        private MeldaRix.Client.Windows.Models.Types.InternalPath GetPath(Api.Client.Models.Item item)
        {
            return SemanticPathHelper.GetInternalPath(item.SemanticPath);
        }

        /// <summary>
        /// Applies the filtering rules in order. Non-file items are dropped. Connector items are
        /// re-fetched by url and dropped on any fetch or cast error. Files whose parent id equals
        /// the excluded literal are dropped. Files with a semantic path that has no mount point are
        /// dropped. A file with a null SemanticPath passes the mount-point check and is kept.
        /// </summary>
        private async Task<IEnumerable<File>> GetValidRecentFiles(IEnumerable<Api.Client.Models.Item> remoteFeed)
        {
            var validFiles = new List<Api.Client.Models.File>();
            foreach (var item in remoteFeed)
            {
                if (item is Api.Client.Models.File)
                {
                    var file = (Api.Client.Models.File)item;
                    if (CoreUtils.IsConnectorItem(item))
                    {
                        try
                        {
                            // The re-fetched item replaces the feed entry. If it is not a File,
                            // the cast throws inside the try and the item is skipped.
                            file = (File)await InternalSfClient.Items.Get(file.url).ExecuteAsync();
                        }
                        catch(Exception)
                        {
                            continue;
                        }
                    }
                    if (file.Parent?.Id == "box")
                    {
                        continue;
                    }

                    // Only whether the mapping succeeds matters here; the resulting mountPointPath
                    // is not used.
                    if (file.SemanticPath != null && !mountPointService.TryGetMountPointPath(GetPath(file), out var mountPointPath))
                    {
                        continue;
                    }

                    validFiles.Add(file);
                    
                }
            }
            return validFiles;
        }

        /// <summary>
        /// RecentFiles is cleared through the dispatcher service, so the collection change happens
        /// on the UI thread even when the logout event is raised elsewhere.
        /// </summary>
        private void OnLogOutFinished(object sender, EventArgs e)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                RecentFiles.Clear();
            });
        }
    }
}
