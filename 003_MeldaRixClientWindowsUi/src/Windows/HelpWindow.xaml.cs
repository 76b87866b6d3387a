using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Threading;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class HelpWindow : BaseWindow
    {
        private AsyncRelayCommand SendLogsCommand;

        public HelpWindow()
        {
            this.InitializeComponent();

            // In the designer the constructor stops here, so runtime globals and the command are
            // never touched.
            if (this.IsInDesignMode)
            {
                return;
            }

            this.Name = nameof(HelpWindow);

            this.AppTitleTextBlock.Text = Globals.AppName;
            this.AppVersionTextBlock.Text = @"v " + Globals.InformationalVersionNumber;
            // The current year is formatted as two digits and placed into the notice's
            // placeholder.
            this.CopyrightTextBlock.Text = string.Format(AppResources.CopyrightNotice, DateTime.Now.ToString("yy"));

            // The command is created once and handed to each confirmation dialog as its OK action.
            this.SendLogsCommand = new AsyncRelayCommand(this.ExecuteSendLogsCommand);
        }

        /// <summary>
        /// Both handlers toggle SendLogsButton, so the button stays disabled between the start and
        /// complete messages of a send.
        /// </summary>
        protected override void RegisterMessages()
        {
            Ioc.Messenger.Register<SendLogsStartMessage>(this, this.SendLogsStartMessageHandler);
            Ioc.Messenger.Register<SendLogsCompleteMessage>(this, this.SendLogsCompleteMessageHandler);
        }

        protected override Grid BaseLayoutRoot
        {
            get { return this.LayoutRoot; }
        }

        /// <summary>
        /// The window reports no analytics page.
        /// </summary>
        protected override MeldaRix.Client.Core.Services.Analytics.AnalyticsPage Page
        {
            get
            {
                return Core.Services.Analytics.AnalyticsPage.None;
            }
        }

        private void SendFeedbackLabelTextBlock_OnHighlightTextClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The shell opens the default mail handler with the subject preset; a
                // Win32Exception, such as when no handler is registered for the scheme, is shown
                // in an error dialog instead.
                Process.Start("mailto:feedback@files-vendor.example?subject=VelvaNo for Windows Feedback");
            }
            catch (Win32Exception win32Exception)
            {
                new ErrorDialog(win32Exception.Message).Show();
            }
        }

        private void VisitSupportCenterLabelTextBlock_OnHighlightTextClick(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.files-vendor.example/support/");
        }

        private void PrivacyPolicyButton_OnClick(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.files-vendor.example/privacy/");
        }

        private void EusaButton_OnClick(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.files-vendor.example/documents/enterprise-saas-eusa.pdf");
        }

        private void ThirdPartyButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The text of the file in the application's base directory comes first, then a
            // separator line, then the notices gathered in code.
            string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ThirdParty.txt");
            StringBuilder notices = new StringBuilder(File.ReadAllText(filePath));
            notices.Append("\n********************\n"); //Seperator b/w Third Party Notices
            notices.Append(ThirdPartyNotices.AggregateAll());
            WindowManager.Show<TextDisplayWindow>(() => new TextDisplayWindow(notices.ToString()) { Name = "ThirdPartyNoticesWindow" });
        }

        private void ViewKnowledgeCenterTextBlock_OnHighlightTextClick(object sender, RoutedEventArgs e)
        {
            Process.Start("https://help-docs.files-vendor.example/en-us/files-for-windows");
        }

        private void SendLogsButton_OnClickButton_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation text names the product and the app title; Submit runs
            // SendLogsCommand and Cancel only dismisses.
            var messageDialog = new MessageDialog(string.Format(AppResources.SendLogs_ConfirmationMessage, "Obrotro", Globals.AppTitle))
            {
                HasOkButton = true,
                OkCommandText = AppResources.Action_Submit,
                OkCommand = this.SendLogsCommand,
                HasCancelButton = true,
                CancelCommandText = AppResources.Cancel
            };
            messageDialog.Show();
        }

        private async System.Threading.Tasks.Task ExecuteSendLogsCommand()
        {
            // This is the assembly's numeric version, not the informational version shown in the
            // header.
            string appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            AboutViewModel viewModel = Ioc.ViewModelService.About;
            viewModel.Load("YOUR_SMART_ASSIST_PRODUCT_ID", appVersion);
            // The button state is not changed here; the start and complete messages drive it.
            await viewModel.SendLogs.ExecuteAsync();
        }

        private void SendLogsStartMessageHandler(SendLogsStartMessage message)
        {
            // The messages may arrive off the UI thread, so the change is run directly when
            // already on the dispatcher and queued to it otherwise.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                this.SendLogsButton.IsEnabled = false;
            });
        }

        private void SendLogsCompleteMessageHandler(SendLogsCompleteMessage message)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                this.SendLogsButton.IsEnabled = true;
            });
        }
    }
}
