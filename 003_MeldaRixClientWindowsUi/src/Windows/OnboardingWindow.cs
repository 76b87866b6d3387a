/*
 * Runs a three-step onboarding wizard whose steps are the explorer, actions and dashboard visual
 * states of LayoutRoot. The VisualStateName dependency property is the single source of the
 * current step: the button handlers only assign it, and its change callback plays the transition
 * and toggles the back button. Continuing past the dashboard, or pressing dismiss, closes the
 * window through a once-only guard. Closing then opens the file explorer and records that
 * onboarding was seen. Modal dialogs are hosted by placing them in LayoutRoot across all its
 * cells.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GalaSoft.MvvmLight.Messaging;
using CommonServiceLocator;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class OnboardingWindow : BaseWindow, IPrimaryWindow
    {
        /// <summary>
        /// The default is an empty string, so no step is shown until Window_Loaded assigns the
        /// explorer state.
        /// </summary>
        public static readonly DependencyProperty VisualStateNameProperty =
            DependencyProperty.Register(nameof(VisualStateName), typeof(string), typeof(OnboardingWindow),
                new PropertyMetadata(string.Empty, OnVisualStateNameChanged));

        private readonly IAppService appService;
        /// <summary>
        /// Set by Dismiss so that Close is called at most once, even if continue and dismiss both
        /// reach it.
        /// </summary>
        private bool isDismissed;

        public OnboardingWindow()
        {
            InitializeComponent();
            Name = nameof(OnboardingWindow);
            appService = ServiceLocator.Current.GetInstance<IAppService>();
            ViewModel = new OnboardingViewModel(appService, Ioc.Messenger,
                ServiceLocator.Current.GetInstance<ISettingsProvider>(), Ioc.DispatcherService, Ioc.ServiceLocator.GetInstance<IIdentityService>());
            DataContext = ViewModel;
            // Set only after DataContext is assigned, so bindings already point at this view model
            // when it reports being loaded.
            ViewModel.IsLoaded = true;
        }

        public string VisualStateName
        {
            get => (string)GetValue(VisualStateNameProperty);
            // The setter is private, so the step changes only through this window's handlers.
            private set => SetValue(VisualStateNameProperty, value);
        }

        private OnboardingViewModel ViewModel { get; }

        protected override AnalyticsPage Page => AnalyticsPage.Tutorial;

        protected override Grid BaseLayoutRoot => LayoutRoot;

        private static void OnVisualStateNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is OnboardingWindow onboardingWindow)
            {
                // Passing true plays the state's transitions; a value that is not a string becomes
                // null here.
                VisualStateManager.GoToElementState(onboardingWindow.LayoutRoot, e.NewValue as string, true);
                // The back button is hidden on the first step because nothing comes before it;
                // Hidden keeps its layout space, so the other buttons do not shift between steps.
                onboardingWindow.BackButton.Visibility = Equals(e.NewValue, onboardingWindow.ShowExplorerVisualState.Name) ? Visibility.Hidden : Visibility.Visible;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            VisualStateName = ShowExplorerVisualState.Name;
        }

        private void OnContinueButtonClicked(object sender, RoutedEventArgs e)
        {
            // Each branch returns, so a click moves forward one step: explorer goes to actions,
            // actions goes to dashboard, and a click on dashboard (or on any other state, such as
            // the empty default) falls through and dismisses.
            if (string.Equals(VisualStateName, ShowActionsVisualState.Name))
            {
                VisualStateName = ShowDashboardVisualState.Name;
                return;
            }

            if (string.Equals(VisualStateName, ShowExplorerVisualState.Name))
            {
                VisualStateName = ShowActionsVisualState.Name;
                return;
            }

            // We officially 'dismiss' the onboarding wizard and show the dashboard callout here.
            ViewModel.ShowDashboardCalloutMessageCommand.Execute();

            Dismiss();
        }

        private void OnDismissButtonClicked(object sender, RoutedEventArgs e)
        {
            Dismiss();
        }

        private void OnBackButtonClicked(object sender, RoutedEventArgs e)
        {
            // On the explorer step, or on any state that is not named here, Back does nothing.
            if (string.Equals(VisualStateName, ShowActionsVisualState.Name))
            {
                VisualStateName = ShowExplorerVisualState.Name;
                return;
            }

            if (string.Equals(VisualStateName, ShowDashboardVisualState.Name))
            {
                VisualStateName = ShowActionsVisualState.Name;
            }
        }

        private void OnPageIndicatorButtonClicked(object sender, RoutedEventArgs e)
        {
            // Any sender other than the explorer and actions indicators selects the dashboard
            // step.
            if (sender == ShowExplorerPageIndicatorButton)
            {
                VisualStateName = ShowExplorerVisualState.Name;
            }
            else if (sender == ShowActionsPageIndicatorButton)
            {
                VisualStateName = ShowActionsVisualState.Name;
            }
            else
            {
                VisualStateName = ShowDashboardVisualState.Name;
            }
        }

        public override void RemoveDialog(ModalDialog dialog)
        {
            // Clearing the spans restores their default of one cell before the dialog leaves the
            // grid.
            dialog.ClearValue(Grid.RowSpanProperty);
            dialog.ClearValue(Grid.ColumnSpanProperty);
            LayoutRoot.Children.Remove(dialog);
        }

        public override void ShowDialog(ModalDialog dialog)
        {
            // A span of 100 lets the dialog cover every row and column; the grid limits the span
            // to the cells it has.
            Grid.SetRowSpan(dialog, 100);
            Grid.SetColumnSpan(dialog, 100);

            // Removing first avoids adding the same element twice and moves the dialog to the end
            // of Children, where it is drawn above earlier siblings that have the same z-index.
            LayoutRoot.Children.Remove(dialog);
            LayoutRoot.Children.Add(dialog);
        }

        private void Dismiss()
        {
            if (!isDismissed)
            {
                isDismissed = true;
                Close();
            }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Runs whenever the window closes, including through Dismiss, so the explorer opens
            // and the seen flag is saved however the wizard ends.
            ViewModel.OpenFileExplorerCommand.Execute();
            ViewModel.SetOnboardingSeen();
        }
    }
}
