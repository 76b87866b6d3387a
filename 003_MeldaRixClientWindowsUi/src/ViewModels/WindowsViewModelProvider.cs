using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// Registers the view models of the Windows client, and the client's own versions of the shared
    /// ones (settings, address book).
    /// </summary>
    public class WindowsViewModelProvider : IViewModelProvider
    {
        public void RegisterViewModels(ISimpleIoc ioc)
        {
            ioc.Register<SettingsViewModel, SfWindowsSettingsViewModel>();
            ioc.Register<AddressBookViewModel, WindowsAddressBookViewModel>();

            ioc.Register<DashboardViewModel>();
            ioc.Register<DashboardStatusViewModel>();
            ioc.Register<SyncStatusViewModel>();
            ioc.Register<ErrorsViewModel>();
            ioc.Register<TransfersViewModel>();
            ioc.Register<IFuseSettingsViewModel, FuseSettingsViewModel>();
            ioc.Register<RecentFilesViewModel>();
            ioc.Register<OpenFilesViewModel>();
            ioc.Register<SyncSelectionViewModel>();
            ioc.Register<DiskUsageViewModel>();
            ioc.Register<VacuumDatabasesViewModel>();
            ioc.Register<ResetAppConfirmationViewModel>();
            ioc.Register<LogoutConfirmationViewModel>();

            // Asked for by key, one instance per window.
            ioc.Register<WindowsSendItemsViewModel>();
            ioc.Register<WindowsRequestItemsViewModel>();
            ioc.Register<SendExternalFilesViewModel>();

            ioc.Register<IFolderTreeViewModelFactory, FolderTreeViewModelFactory>();
            ioc.Register<IRecentFileViewModelFactory, RecentFileViewModelFactory>();

            // Each item gets a new view model built around it.
            ioc.Register<ISfWindowsItemViewModelFactory>(() => new SfWindowsItemViewModelFactory(item => new SfWindowsItemViewModel(
                item,
                ioc.GetInstance<IAppService>(),
                ioc.GetInstance<IPermissionService>(),
                ioc.GetInstance<IItemService>(),
                ioc.GetInstance<IRemoteItemService>(),
                ioc.GetInstance<IMessenger>(),
                ioc.GetInstance<IViewModelService>(),
                ioc.GetInstance<IUIDispatcherService>(),
                ioc.GetInstance<ICapabilityService>(),
                ioc.GetInstance<IActionService>(),
                ioc.GetInstance<ILogger>(),
                ioc.GetInstance<IIdentityService>())));
        }
    }
}
