/*
 * A two-tab header that tracks whether the initiated or the shared tab is selected and raises
 * TabChanged with the new DashboardView only when a click actually switches tabs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Core.Actions;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Interaction logic for WorkflowsHeader.xaml
    /// </summary>
    public partial class WorkflowsHeader : UserControl
    {
        public event EventHandler<DashboardView> TabChanged;

        /// <summary>
        /// Any state in which InitiatedByMe is not selected counts as Shared, including the case
        /// where neither tab is selected.
        /// </summary>
        private DashboardView CurrentTab
        {
            get
            {
                if (InitiatedByMe.IsSelected) return DashboardView.Initiated;
                return DashboardView.Shared;
            }
        }

        public WorkflowsHeader()
        {
            InitializeComponent();
        }

        private void TabItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The tab is captured before the selection changes so the comparison can detect a
            // switch; clicking the tab that is already selected raises nothing.
            var curr = CurrentTab;
            
            InitiatedByMe.IsSelected = sender == InitiatedByMe;
            SharedWithMe.IsSelected = sender == SharedWithMe;

            if (curr != CurrentTab) TabChanged?.Invoke(this, CurrentTab);
        }
    }
}
