// Stand-in for the product's survey view library: MeldaRix.Client.Survey.Wpf.ViewModels.
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Survey.Wpf.ViewModels
{
    /// <summary>
    /// One survey to show: where it is, where it ends, and who is told when the user finishes it
    /// or asks not to be surveyed again.
    /// </summary>
    public class SurveyViewModel : ViewModelBase
    {
        private readonly ISurveyProvider surveyProvider;

        public SurveyViewModel(ISurveyProvider surveyProvider)
        {
            this.surveyProvider = surveyProvider;
        }

        public string AppName { get; set; }

        public ToolSurvey Survey { get; set; }

        /// <summary>
        /// The page the survey goes to when it is finished.
        /// </summary>
        public Uri SurveyCompletedUri { get; set; }

        public ICommand CloseCommand { get; set; }

        /// <summary>
        /// Records the completion with the provider when there is one.
        /// </summary>
        public void Complete()
        {
            surveyProvider?.SetSurveyCompleted(Survey);
        }

        public void OptOut(bool optOut)
        {
            surveyProvider?.SetOptOut(optOut);
        }
    }
}
