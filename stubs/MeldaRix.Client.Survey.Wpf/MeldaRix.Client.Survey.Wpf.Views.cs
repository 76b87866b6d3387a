// Stand-in for the product's survey view library: MeldaRix.Client.Survey.Wpf.Views.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MeldaRix.Client.Survey.Wpf.ViewModels;

namespace MeldaRix.Client.Survey.Wpf.Views
{
    /// <summary>
    /// Shows a survey page in a browser. When the browser reaches the survey's completion page the
    /// survey counts as done, Completed is raised and a close button replaces the page.
    /// </summary>
    public class SurveyView : UserControl
    {
        public static readonly DependencyProperty CanOptOutProperty =
            DependencyProperty.Register(nameof(CanOptOut), typeof(bool), typeof(SurveyView),
                new PropertyMetadata(true, CanOptOut_Changed));

        private readonly WebBrowser browser;
        private readonly CheckBox optOutCheckBox;
        private readonly StackPanel completedPanel;
        private readonly TextBlock completedTextBlock;
        private readonly Button closeButton;
        private SurveyViewModel viewModel;

        public SurveyView()
        {
            browser = new WebBrowser();
            browser.Navigating += Browser_Navigating;

            optOutCheckBox = new CheckBox { Content = "Don't ask me again", Margin = new Thickness(8) };
            optOutCheckBox.Checked += (sender, e) => viewModel?.OptOut(true);
            optOutCheckBox.Unchecked += (sender, e) => viewModel?.OptOut(false);
            DockPanel.SetDock(optOutCheckBox, Dock.Bottom);

            completedTextBlock = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
            closeButton = new Button { Content = "Close", MinWidth = 72, HorizontalAlignment = HorizontalAlignment.Right };
            completedPanel = new StackPanel { Margin = new Thickness(20), Visibility = Visibility.Collapsed };
            completedPanel.Children.Add(completedTextBlock);
            completedPanel.Children.Add(closeButton);

            var surveyPanel = new DockPanel();
            surveyPanel.Children.Add(optOutCheckBox);
            surveyPanel.Children.Add(browser);

            var layout = new Grid();
            layout.Children.Add(surveyPanel);
            layout.Children.Add(completedPanel);
            Content = layout;
        }

        public event EventHandler Completed;

        public bool CanOptOut
        {
            get { return (bool)GetValue(CanOptOutProperty); }
            set { SetValue(CanOptOutProperty, value); }
        }

        public void Load(SurveyViewModel surveyViewModel)
        {
            viewModel = surveyViewModel;
            DataContext = surveyViewModel;
            closeButton.Command = surveyViewModel.CloseCommand;
            completedTextBlock.Text = "Thank you for your feedback on " + surveyViewModel.AppName + ".";
            browser.Navigate(surveyViewModel.Survey.SurveyURL);
        }

        private static void CanOptOut_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SurveyView)d).optOutCheckBox.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (viewModel?.SurveyCompletedUri == null || e.Uri != viewModel.SurveyCompletedUri)
            {
                return;
            }

            e.Cancel = true;
            viewModel.Complete();
            completedPanel.Visibility = Visibility.Visible;
            ((UIElement)browser.Parent).Visibility = Visibility.Collapsed;
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }
}
