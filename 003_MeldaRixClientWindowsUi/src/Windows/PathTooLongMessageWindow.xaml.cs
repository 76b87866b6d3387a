/*
 * Shows a dialog that lists the given items under the path-too-long download error and closes when
 * OK is clicked. The window is its own data context, so bindings resolve against this instance and
 * its ItemsSource.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class PathTooLongMessageWindow : BaseWindow
    {
        public PathTooLongMessageWindow(IEnumerable<Item> source)
        {
            InitializeComponent();
            DataContext = this;
            // The source is copied into a new collection here, so later changes to the passed
            // sequence do not show in the list.
            ItemsSource = new ObservableCollection<Item>(source);
            Title = Globals.AppTitle;
            MessageTitleTextBlock.Text = AppResources.DownloadError_PathTooLong;
        }

        public ObservableCollection<Item> ItemsSource { get; set; }

        protected override Grid BaseLayoutRoot
        {
            get { return RootLayout; }
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.None; }
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
