/*
 * Hosts a survey view for a supplied view model. It sends the view model's close to the window,
 * turns off opting out, clears the current survey through the messenger, and shrinks the window
 * once the survey completes.
 */
using System;
using System.Windows.Controls;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Survey.Wpf.ViewModels;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Messages;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for SurveyWindow.xaml
    /// </summary>
    public partial class SurveyWindow : BaseWindow
    {
        public SurveyWindow()
        {
            this.InitializeComponent();

            this.Name = nameof(SurveyWindow);
        }

        public bool IsBusy { get; private set; }

        public void Load(SurveyViewModel vm)
        {
            // IsBusy is true only during the synchronous steps of Load.
            this.IsBusy = true;
            // Binding to the window itself lets the XAML use the window's own properties.
            this.DataContext = this;
            vm.CloseCommand = this.CloseCommand;
            this.SurveyView.Load(vm);
            // Set after SurveyView.Load, so this value is the one that stays.
            this.SurveyView.CanOptOut = false;
            // The clear message goes out only once the survey is loaded into this window.
            Ioc.Messenger.Send(new ClearCurrentSurveyMessage());
            this.IsBusy = false;
        }

        private void SurveyView_Completed(object sender, EventArgs e)
        {
            // After completion the window shrinks to a fixed 560 by 260.
            this.Width = 560;
            this.Height = 260;
        }

        protected override Grid BaseLayoutRoot
        {
            get { return this.LayoutRoot; }
        }

        protected override AnalyticsPage Page
        {
            get
            {
                return AnalyticsPage.None;
            }
        }
    }
}
