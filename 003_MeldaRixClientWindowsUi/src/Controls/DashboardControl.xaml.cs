using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public partial class DashboardControl : UserControl
    {
        /// <summary>
        /// Resolved once here; each overflow menu rebuild asks it again whether migration is
        /// currently possible.
        /// </summary>
        private readonly ISyncMigrationService syncMigrationService;

        public DashboardControl()
        {
            InitializeComponent();

            this.syncMigrationService = Ioc.ServiceLocator.GetInstance<ISyncMigrationService>();

            // It is important that the ViewModel is not a design time bound object in V00
            // otherwise the value of the property will already be set in the XAML and still
            // be the design time item. So assign here to ensure this doesn't happen.
            ViewModel = Ioc.ServiceLocator.GetInstance<DashboardViewModel>();

            // Init also runs again on every Loaded, so it has to tolerate repeated calls on the
            // same instance.
            ViewModel.Init();

            // The child controls get their view models only after Init has run on the dashboard
            // view model.
            this.ErrorsControl.Init(ViewModel.ErrorsViewModel);
            this.RecentFilesControl.Init(ViewModel.RecentFilesViewModel);
        }

        /// <summary>
        /// Backed by DataContext, so if DataContext is replaced with another type this returns null
        /// and the handlers below would throw.
        /// </summary>
        protected DashboardViewModel ViewModel
        {
            get { return DataContext as DashboardViewModel; }
            set { DataContext = value; }
        }

        /// <summary>
        /// Resolution is deferred until the first report is sent; the default Lazy mode resolves at
        /// most once even across threads.
        /// </summary>
        private readonly Lazy<IReportingService> reportingServiceLoader = new Lazy<IReportingService>(() =>
            Ioc.ServiceLocator.GetInstance<IReportingService>());

        private IReportingService ReportingService => reportingServiceLoader.Value;

        private void DashboardControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Remove before add so a control that is unloaded and loaded again never holds the
            // handler twice; removing an unattached handler does nothing.
            ViewModel.UpdateCommands -= UpdateOverflowMenu;
            ViewModel.UpdateCommands += UpdateOverflowMenu;

            ViewModel.Init();
            ViewModel.IsVisible = true;
            ViewModel.OpenFileExplorerCommand.RaiseCanExecuteChanged();

            ReportingService.SendEvent(SFWindowsEventAction.GetDashboardOpenedAction());

            // Every opening starts on the first tab, the recent files list.
            this.TabControl.SelectedIndex = 0;

            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void DashboardControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Mirrors Loaded: handlers are detached before Reset so changes made while resetting
            // don't reach a control that has left the tree.
            ViewModel.UpdateCommands -= UpdateOverflowMenu;
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            ViewModel.IsVisible = false;
            ViewModel.Reset();
        }

        // Dashboard handling
        private void ButtonBase_Click(object sender, RoutedEventArgs e)
        {
            // only handle the first click event
            e.Handled = true;
        }

        /// <summary>
        /// The menu is rebuilt from scratch on each UpdateCommands, and the order of Add calls is
        /// the display order. Pause and resume are checked separately, so their presence depends
        /// only on each command's CanExecute. Settings, help, rate, exit and the web app entry are
        /// always present.
        /// </summary>
        private void UpdateOverflowMenu(object sender, EventArgs e)
        {
            MoreButton.SubCommands.Clear();

            /* We need to use CanExecute, I tried many solutions, including updating the binding,
             * CommandManager.InvalidateRequerySuggested, etc. but we can't seem to get the binding to re-evaluate
             * so we use raw code here with CanExecute to get the value we need.
             */
            if (ViewModel.PauseSyncCommand.CanExecute())
            {
                MoreButton.SubCommands.Add(new MenuButton("PauseSyncButton",
                    AppResources.Action_PauseSync, ViewModel.PauseSyncCommand));
            }

            if (ViewModel.ResumeSyncCommand.CanExecute())
            {
                MoreButton.SubCommands.Add(new MenuButton("ResumeSyncButton",
                    AppResources.Action_ResumeSync, ViewModel.ResumeSyncCommand));
            }

            if (ViewModel.ViewWorkflowsCommand.CanExecute())
            {
                MoreButton.SubCommands.Add(new MenuButton("WorkflowsButton",
                    AppResources.Action_ViewWorkflows, ViewModel.ViewWorkflowsCommand));
            }

            MoreButton.SubCommands.Add(new MenuButton("SettingsButton",
                AppResources.Title_Settings, ViewModel.OpenSettingsWindowCommand));

            MoreButton.SubCommands.Add(new MenuButton("HelpButton",
                AppResources.Title_Help, ViewModel.OpenHelpWindowCommand));

            if (syncMigrationService.CanMigrate())
            {
                MoreButton.SubCommands.Add(new MenuButton(
                        "SyncTransferButton",
                        AppResources.Action_TransferSyncDataMenu,
                        ViewModel.ContextMenuTransferSyncDataCommand
                    )
                );
            }

            MoreButton.SubCommands.Add(new MenuButton("RateVelvaNoButton",
                AppResources.Title_RateVelvaNo, ViewModel.RateVelvaNoCommand));

            MoreButton.SubCommands.Add(new MenuButton("ExitButton",
                AppResources.NotifyIcon_Exit, ViewModel.ExitAppCommand));

            // The separator keeps the web app entry apart as the last item.
            MoreButton.SubCommands.Add(new CommandSeparator());
            MoreButton.SubCommands.Add(new MenuButton("OpenInWebButton", AppResources.Action_OpenInWebApp, ViewModel.OpenWebAppCommand));
        }

        private void OfflineBetaInfoControl_Dismissed(object sender, EventArgs e)
        {
            // Bind the control back to the ViewModel since we just dismissed it
            Binding visibilityBinding = new Binding("ShouldShowOfflineBetaBanner") { Source = ViewModel, Mode = BindingMode.OneWay, Converter = new BooleanToVisibilityConverter() };
            // SetBinding replaces whatever value Visibility held, including one set locally on
            // dismissal. OneWay means the banner never writes back; the converter maps true to
            // Visible and false to Collapsed.
            BindingOperations.SetBinding(this.OfflineBetaInfoControl, MessageBannerControl.VisibilityProperty, visibilityBinding);

            // Mark the control as dismissed in the ViewModel
            ViewModel.HandleOfflineBetaBannerDismissed();
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Only the errors tab being switched off matters here; index 0 is the recent files
            // tab, which stays available.
            if (propertyChangedEventArgs.PropertyName == nameof(ViewModel.EnableErrorsTab)
                && !ViewModel.EnableErrorsTab)
            {
                // Return the user to the first available tab when tabs are hidden, they should always see something
                this.TabControl.SelectedIndex = 0;
            }
        }
    }
}
