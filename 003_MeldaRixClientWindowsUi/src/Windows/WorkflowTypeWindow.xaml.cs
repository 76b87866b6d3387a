/*
 * Dialog for choosing between approval and feedback workflow types: the constructor preselects the
 * radio for the given type, clicks on the surrounding areas check the matching radio, and Save
 * copies the checked choice into Result and closes. Result starts as the initial type, so closing
 * without saving, or saving with neither radio checked, returns it unchanged.
 */
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Resources;
using System.Windows;
using System.Windows.Controls;
using MeldaRixWorkflowType = MeldaRix.Api.Client.Models.WorkflowType;

namespace MeldaRix.Client.Windows.Ui.Windows
{
	public partial class WorkflowTypeWindow : BaseWindow
	{
		public MeldaRix.Api.Client.Models.WorkflowType Result { get; private set; }

		public WorkflowTypeWindow(MeldaRix.Api.Client.Models.WorkflowType initialType)
		{
			this.InitializeComponent();

			this.Result = initialType;
			// Any other type leaves both radios unchecked.
			switch (initialType)
			{
				case MeldaRixWorkflowType.Approval:
					this.GetApprovalRadio.IsChecked = true;
					break;

				case MeldaRix.Api.Client.Models.WorkflowType.Feedback:
					this.CollectFeedbackRadio.IsChecked = true;
					break;
			}
		}

		private void Approval_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.GetApprovalRadio.IsChecked = true;
		}

		private void Feedback_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.CollectFeedbackRadio.IsChecked = true;
		}

		protected override Grid BaseLayoutRoot => this.LayoutRoot;

		protected override AnalyticsPage Page => AnalyticsPage.None;

		private void Save_Click(object sender, RoutedEventArgs e)
		{
			if (this.GetApprovalRadio.IsChecked.GetValueOrDefault())
			{
				this.Result = MeldaRix.Api.Client.Models.WorkflowType.Approval;
			}
			else if (this.CollectFeedbackRadio.IsChecked.GetValueOrDefault())
			{
				this.Result = MeldaRix.Api.Client.Models.WorkflowType.Feedback;
			}
			this.Close();
		}
	}
}
