/*
 * Shows the items whose download failed because their paths were too long, under a fixed error
 * heading, and closes when OK is pressed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class PathTooLongMessageWindow
    {
        public PathTooLongMessageWindow(IEnumerable<Item> source)
        {
            InitializeComponent();

            // The window is its own binding source, so the XAML list binds to ItemsSource.
            DataContext = this;
            // The source is enumerated once into a new collection; later changes to the caller's
            // sequence do not appear in the list.
            ItemsSource = new ObservableCollection<Item>(source);
            Title = Globals.AppTitle;

            MessageTitleTextBlock.Text = AppResources.DownloadError_PathTooLong;
        }

        public ObservableCollection<Item> ItemsSource { get; set; }

        protected override Grid BaseLayoutRoot => RootLayout;

        protected override Core.Services.Analytics.AnalyticsPage Page => Core.Services.Analytics.AnalyticsPage.None;

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
