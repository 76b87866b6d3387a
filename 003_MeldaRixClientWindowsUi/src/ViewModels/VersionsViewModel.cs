/*
 * Backs a view listing the stored versions of one file item, letting the user open or delete
 * selected versions. LoadAsync or LoadVersionsAsync fetches the newest versions from the API into
 * ItemVersions and marks the first one as current; the view fills SelectedVersions, and the delete
 * and open commands act on that selection. Deletion takes two steps: DeleteVersionCommand only
 * announces the count through the messenger, and DeleteVersionConfirmationCommand performs the
 * deletion and trims the list. Opening caches a version under the local storage root by hash and
 * name, downloads it first if it is absent, then launches it read-only.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Exceptions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Downloads;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class VersionsViewModel : SFViewModelBase
    {
        /// <summary>
        /// The file whose versions are shown. Its Parent is cast to Folder for permission checks
        /// and deletion, so the item is expected to sit in a folder.
        /// </summary>
        public readonly Item Item;
        private readonly IPermissionService permissionService;
        private readonly ICapabilityService capabilityService;
        private readonly ISettingsProvider settingsProvider;

        public string Key { get; }

        public VersionsViewModel(
            Item item,
            IAppService appService,
            IPermissionService permissionService,
            ICapabilityService capabilityService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService, 
            ISettingsProvider settingsProvider)
            : base(appService, messenger, dispatcherService, identityService)
        {
            // The CanExecute results of both commands depend on IsBusy and SelectedVersions, so a
            // change notification for either one re-queries them. The null-conditional calls skip
            // any command that its lazy getter has not yet created.
            this.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case "IsBusy":
                        deleteVersionCommand?.RaiseCanExecuteChanged();
                        openVersionCommand?.RaiseCanExecuteChanged();
                        break;
                    case "SelectedVersions":
                        deleteVersionCommand?.RaiseCanExecuteChanged();
                        openVersionCommand?.RaiseCanExecuteChanged();
                        break;
                }
            };

            Item = item;
            // Key is the item's Id after it passes through Constraint.NotNull.
            Key = Constraint.NotNull(item.Id, nameof(item.Id));
            this.permissionService = permissionService;
            this.capabilityService = capabilityService;
            this.settingsProvider = settingsProvider;
        }

        public async Task LoadAsync()
        {
            // IsLoaded is false while the load runs and is set back to true in finally, so it ends
            // true even when the load throws.
            IsLoaded = false;
            IsBusy = true;
            try
            {
                await LoadVersionsAsync(20);
            }
            finally
            {
                IsBusy = false;
                IsLoaded = true;
            }
        }

        public async Task LoadVersionsAsync(int numberOfVersionsToLoad = 20)
        {
            IsBusy = true;
            try
            {
                AppService.ReportingService.LeaveBreadcrumb(ItemBreadcrumb.ViewVersions.Breadcrumb);
                ReportingService.SendEvent(EventAction.GetViewVersions());
                // Versions come back newest first because of the CreationDate descending order,
                // capped at numberOfVersionsToLoad. With the default of 20, a file with 25
                // versions shows only its 20 latest.
                var collection = await AppService.MeldaRixClient.Items.Stream(Item.GetObjectUri(true))
                    .OrderBy("CreationDate desc")
                    .Top(numberOfVersionsToLoad)
                    .ExecuteAsync();
                // A null response leaves the existing lists untouched.
                if (collection == null)
                {
                    IsBusy = false;
                    return;
                }
                // Both lists are cleared before refilling so that the selection never points at
                // view models from an earlier load.
                ItemVersions.Clear();
                SelectedVersions.Clear();

                foreach (var item in collection.Feed)
                {
                    // We need this for the capability service. It works this way on the server
                    item.Parent = Item.Parent;
                    ItemVersions.Add(
                        new ItemVersionViewModel(
                            AppService,
                            MessengerInstance,
                            DispatcherService,
                            capabilityService,
                            IdentityService,
                            item));
                }

                // Because of the descending order, index 0 is the newest version, and it is the
                // one marked as current.
                if (ItemVersions.Count > 0)
                {
                    ItemVersions[0].IsCurrent = true;
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        public ObservableCollection<ItemVersionViewModel> ItemVersions { get; } =
            new ObservableCollection<ItemVersionViewModel>();

        public ObservableCollection<ItemVersionViewModel> SelectedVersions { get; } =
            new ObservableCollection<ItemVersionViewModel>();

        private RelayCommand deleteVersionCommand;

        [AutoCommand()]
        public RelayCommand DeleteVersionCommand =>
            deleteVersionCommand ?? (deleteVersionCommand = new RelayCommand(
                ExecuteDeleteVersionCommand,
                CanExecuteDeleteVersionCommand));

        /// <summary>
        /// Delete needs an idle view, a non-empty selection and delete permission on the file
        /// within its parent folder.
        /// </summary>
        protected bool CanExecuteDeleteVersionCommand() => !IsBusy
            && SelectedVersions.Count > 0
            && permissionService.CanDelete((File)Item, (Folder)Item.Parent);

        /// <summary>
        /// Only announces the pending deletion with its count; the deletion itself runs in
        /// DeleteVersionConfirmationCommand.
        /// </summary>
        protected void ExecuteDeleteVersionCommand()
        {
            MessengerInstance.Send(new DeleteItemVersionsStartMessage(SelectedVersions.Count));
        }

        private AsyncRelayCommand deleteVersionConfirmationCommand;

        [AutoCommand()]
        public AsyncRelayCommand DeleteVersionConfirmationCommand =>
            deleteVersionConfirmationCommand
            ?? (deleteVersionConfirmationCommand = new AsyncRelayCommand(
                ExecuteDeleteVersionConfirmationCommand));

        protected async Task ExecuteDeleteVersionConfirmationCommand()
        {
            try
            {
                if (SelectedVersions.Count > 0)
                {
                    // The selection is copied first, so changes to SelectedVersions during the
                    // awaits below do not alter what is deleted or removed.
                    var versionsToBeDeleted = SelectedVersions.ToList();

                    AppService.ReportingService.SendEvent(
                        EventAction.GetDeleteVersionStart(versionsToBeDeleted.Select(i => i.Item)));
                    // Both flags are computed before any removal. For example, selecting all 3 of
                    // 3 versions makes removeAll true, and removeCurrent is true whenever the
                    // newest version is among the selection.
                    var removeCurrent = versionsToBeDeleted.Any(i => i.IsCurrent);
                    var removeAll = versionsToBeDeleted.Count == ItemVersions.Count;

                    var folderCapabilities = await capabilityService.GetCapabilitiesAsync(Item, false);
                    // The versions are deleted as children of the file's parent folder, using the
                    // capabilities fetched for the item.
                    var results = await ActionService.FolderActions.DeleteChildItemsAsync(
                        (Folder)Item.Parent,
                        versionsToBeDeleted.Select(i => i.Item),
                        true,
                        folderCapabilities);
                    AppService.ReportingService.SendEvent(EventAction.GetDeleteVersionFinish(EventResult.Done));

                    if (results.Success)
                    {
                        // The local lists change only on success; a failed result or an exception
                        // leaves ItemVersions as it was.
                        ItemVersions.RemoveRange(versionsToBeDeleted);

                        // When the current version is removed, the parent folder is refreshed in
                        // the background and the refresh is not awaited.
                        if (removeCurrent)
                        {
                            ServiceLocator.Current.GetInstance<IInternalActionService>()
                                .RefreshFolderById(Item.Parent.Id)
                                .Forget();
                        }

                        // Deleting 1 of 3 versions leaves 2, so HasMultipleVersions stays true;
                        // deleting 2 of 3 sets it to false.
                        Item.HasMultipleVersions = ItemVersions.Count > 1;
                        MessengerInstance.Send(new ItemVersionsDeletedMessage(versionsToBeDeleted.Count, removeAll));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the sequence is reported and swallowed, so the command itself
                // does not fault.
                AppService.ReportingService.HandledException(ex);
            }
        }

        private AsyncRelayCommand openVersionCommand;

        [AutoCommand()]
        public AsyncRelayCommand OpenVersionCommand =>
            openVersionCommand
            ?? (openVersionCommand = new AsyncRelayCommand(
                ExecuteOpenVersionCommand,
                CanExecuteOpenVersionCommand));
 


        /// <summary>
        /// Opening needs an idle view, exactly one selected version and read permission on the
        /// file.
        /// </summary>
        protected bool CanExecuteOpenVersionCommand() =>
            !IsBusy
            && SelectedVersions.Count == 1
            && permissionService.CanRead((File)Item, (Folder)Item.Parent);

        protected async Task ExecuteOpenVersionCommand()
        {
            // With anything other than a single selection, the command does nothing.
            if (SelectedVersions.Count != 1)
            {
                return;
            }

            try
            {
                IsBusy = true;
                // A cached copy from an earlier open is reused; the download happens only when no
                // file exists at the path.
                var path = GetPathForVersion(SelectedVersions[0].Item);

                // Check if we need to download the file 
                if (!System.IO.File.Exists(path) && SelectedVersions[0].Item is File)
                {
                    await DownloadFile(path);
                }

                OpenFile(path);
                IsBusy = false;
            }
            catch (Exception ex)
            {
                // On failure, IsBusy is cleared, the exception is reported, and the user is shown
                // a message that the previous version could not be opened.
                IsBusy = false;
                AppService.ReportingService.HandledException(ex);
                MessengerInstance.Send(
                    new ErrorMessage(
                        new UserDisplayableException(AppResources.Versions_PreviousVersionDoesntOpen, null)));
            }
        }

        /// <summary>
        /// Ensure that directories exist and return path
        /// </summary>
        /// <param name="item">Item that you need path for</param>
        /// <returns>Path for item</returns>
        private string GetPathForVersion(Item item)
        {
            // The layout is LocalStorageRootDirectoryPath\Versions\Hash\Name. Keying the folder by
            // hash lets two versions with the same name sit side by side. The item is cast to File
            // to read Hash.
            var root = Path.Combine(settingsProvider.LocalStorageRootDirectoryPath, "Versions");
            if (!Directory.Exists(root))
            {
                Directory.CreateDirectory(root);
            }

            var dir = CombineWithinDirectory(root, ((File)item).Hash);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            return CombineWithinDirectory(dir, item.Name);
        }

        /// <summary>
        /// Resolves relativePath under baseDirectory and throws unless the result stays inside it.
        /// The base gets exactly one trailing separator, so a sibling such as Versions2 cannot pass
        /// the prefix test. With the base C:\data\Versions, a relative path of ..\x resolves to
        /// C:\data\x, which does not start with C:\data\Versions\, so the method throws. The
        /// comparison ignores case.
        /// </summary>
        private static string CombineWithinDirectory(string baseDirectory, string relativePath)
        {
            var basePath = Path.GetFullPath(baseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Version path is outside of the versions directory.");
            }

            return fullPath;
        }

        private void OpenFile(string filePath)
        {
            // The cached copy is marked read-only before Process.Start hands it off, so the
            // program that opens it cannot save changes over the cached version.
            System.IO.File.SetAttributes(filePath, FileAttributes.ReadOnly);
            Process.Start(filePath);
        }

        private async Task DownloadFile(string filePath)
        {
            // The download is written to a separate file and moved to filePath only once it
            // completes, so an interrupted download never leaves a file at filePath. The stream is
            // disposed when the download finishes or throws.
            var partialPath = filePath + ".part";
            using (var writeStream = System.IO.File.Open(partialPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                await ServiceLocator.Current.GetInstance<IDownloader>().Download(
                    (File)SelectedVersions[0].Item,
                    writeStream);
            }

            // Reached only when no file was at filePath; File.Move throws if the destination
            // already exists.
            System.IO.File.Move(partialPath, filePath);
        }
    }
}
