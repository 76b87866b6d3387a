using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// The onboarding tour: it ends by opening the drive in Explorer and pointing at the dashboard in
    /// the tray, and it remembers in the user's settings that the tour was seen.
    /// </summary>
    public class OnboardingViewModel : SFViewModelBase
    {
        /// <summary>
        /// The settings key that records that the tour was seen.
        /// </summary>
        private const string OnboardingSeenKey = "OnboardingSeen";

        private readonly ISettingsProvider settingsProvider;

        public OnboardingViewModel(IAppService appService, IMessenger messenger, ISettingsProvider settingsProvider,
            IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.settingsProvider = settingsProvider;
            OpenFileExplorerCommand = new RelayCommand(ExecuteOpenFileExplorerCommand);
            ShowDashboardCalloutMessageCommand = new RelayCommand(ExecuteShowDashboardCalloutMessageCommand);
        }

        public RelayCommand OpenFileExplorerCommand { get; }

        public RelayCommand ShowDashboardCalloutMessageCommand { get; }

        /// <summary>
        /// True once the tour has been seen; a missing setting counts as not seen.
        /// </summary>
        public static bool IsOnboardingSeen(ISettingsProvider settingsProvider)
        {
            return settingsProvider.TryGetValue(OnboardingSeenKey, out bool seen) && seen;
        }

        public void SetOnboardingSeen()
        {
            settingsProvider[OnboardingSeenKey] = true;
            settingsProvider.Save();
        }

        private void ExecuteOpenFileExplorerCommand()
        {
            MessengerInstance.Send(new OpenFileExplorerMessage());
        }

        /// <summary>
        /// The callout is a tray notification; clicking it opens the dashboard.
        /// </summary>
        private void ExecuteShowDashboardCalloutMessageCommand()
        {
            MessengerInstance.Send(new ShowSystemTrayMessage(
                AppResources.Onboarding_DashboardCallout_Message,
                string.Format(AppResources.Onboarding_DashboardCallout_Title, Globals.AppName),
                () => WindowManager.Show<DashboardWindow>(null)));
        }
    }
}
