/*
 * Shows a non-modal confirmation window and lets callers await the user's choice.
 * GetUserConfirmation shows the window and then waits on a manual-reset event on a pool thread.
 * OnClosing sets that event, and the OK and Cancel handlers record the result before they close,
 * so any other way of closing reports false.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for ShareActionConfirmationWindow.xaml
    /// </summary>
    public partial class ShareActionConfirmationWindow : BaseWindow
    {
        /// <summary>
        /// Backs Message so the XAML can bind the prompt; it defaults to null.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(nameof(Message), typeof(string),
                typeof(ShareActionConfirmationWindow), new PropertyMetadata(null));

        private readonly EventWaitHandle dialogWaiter = new ManualResetEvent(false);

        /// <summary>
        /// This stays false unless OK is clicked.
        /// </summary>
        private bool result = false;

        public ShareActionConfirmationWindow(string message)
        {
            this.InitializeComponent();
            this.Message = message;
        }

        protected override Grid BaseLayoutRoot => this.LayoutRoot;
        protected override AnalyticsPage Page => AnalyticsPage.None;

        public string Message
        {
            get => (string) this.GetValue(MessageProperty);
            set => this.SetValue(MessageProperty, value);
        }

        /// <summary>
        /// Method that shows the window and asynchronously waits for the update of user confirmation
        /// </summary>
        /// <returns>Task containing the results of whether the user has pressed ok or not</returns>
        public async Task<bool> GetUserConfirmation()
        {
            this.Show();
            // Resetting clears any earlier signal, so the wait starts unsignaled.
            this.dialogWaiter.Reset();

            // Blocking in Task.Run keeps the UI thread free to handle the button clicks while the
            // caller awaits.
            await Task.Run(() => this.dialogWaiter.WaitOne());

            return this.result;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (this.IsDialogWaiterValid())
            {
                // Releases the waiting task for every close, whether from a button or the title
                // bar.
                this.dialogWaiter.Set();
            }
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            this.result = true;
            this.Close();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            this.result = false;
            this.Close();
        }

        private bool IsDialogWaiterValid()
        {
            // Set is only called on a handle that is neither closed nor invalid.
            return !this.dialogWaiter.SafeWaitHandle.IsClosed
                   && !this.dialogWaiter.SafeWaitHandle.IsInvalid;
        }
    }
}
