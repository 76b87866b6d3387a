/*
 * Code-behind for the update offer: it binds the given view model as data context, opens the
 * release notes address when one is set, and closes on the remind-later click or on a
 * CloseUpdateAvailableWindowMessage sent through the shared messenger.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Threading;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Offers a new version. It closes when the user asks to be reminded later, or when the update
    /// service says the install did not go ahead.
    /// </summary>
    public partial class UpdateAvailableWindow : BaseWindow
    {
        public UpdateAvailableWindow(UpdateAvailableViewModel viewModel)
        {
            InitializeComponent();
            Name = nameof(UpdateAvailableWindow);
            ViewModel = viewModel;
            DataContext = viewModel;
        }

        private UpdateAvailableViewModel ViewModel { get; }

        protected override Grid BaseLayoutRoot => LayoutRoot;

        protected override AnalyticsPage Page => AnalyticsPage.None;

        protected override void RegisterMessages()
        {
            // The message may come from a thread other than the UI thread, so Close is run on the
            // UI thread, directly when already there and queued otherwise.
            Ioc.Messenger.Register<CloseUpdateAvailableWindowMessage>(this, message => DispatcherHelper.CheckBeginInvokeOnUI(Close));
        }

        private void ReleaseNotesLink_Click(object sender, RoutedEventArgs e)
        {
            // A null or empty link opens nothing; otherwise the address is started as a process,
            // so the system opens it.
            if (!string.IsNullOrEmpty(ViewModel.ReleaseNotesLink))
            {
                Process.Start(ViewModel.ReleaseNotesLink);
            }
        }

        private void RemindMeLaterButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
