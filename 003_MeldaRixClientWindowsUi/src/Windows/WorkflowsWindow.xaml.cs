/*
 * Shows the user's workflows in either a wide grid list or a compact list, chosen by window width,
 * with tabs for initiated and shared workflows. On load it finds the grid's scroll viewer,
 * subscribes to tab changes and builds a fresh WorkflowsViewModel. Scrolling near the end requests
 * the next page, header clicks or the sort popup re-sort and move the sort arrows, and a
 * double-click opens the workflow's link. Scroll listeners are detached while data reloads and
 * reattached afterwards, and UpdateState then picks the full list, the compact list or the empty
 * prompt.
 */
using GalaSoft.MvvmLight.Threading;
using Sentry;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace MeldaRix.Client.Windows.Ui.Windows
{
	public partial class WorkflowsWindow : BaseWindow
	{
		/// <summary>
		/// Static, so the service is resolved once on first use and shared by every window
		/// instance.
		/// </summary>
		private static readonly Lazy<IAppService> AppServiceLazy = new Lazy<IAppService>(() => Ioc.ServiceLocator.GetInstance<IAppService>());
		private static IAppService AppService => AppServiceLazy.Value;

		/// <summary>
		/// Defaults to false; each change runs IsCompact_Changed, which refreshes the visual state
		/// and loads the compact list.
		/// </summary>
		public static readonly DependencyProperty IsCompactProperty =
			DependencyProperty.Register(
				"IsCompact",
				typeof(bool),
				typeof(WorkflowsWindow),
				new PropertyMetadata(false, IsCompact_Changed));

		public bool IsCompact
		{
			get => (bool)GetValue(IsCompactProperty);
			set => SetValue(IsCompactProperty, value);
		}

		/// <summary>
		/// The header and popup button that currently carry sort adorners, kept so the next sort
		/// can remove those adorners before adding new ones.
		/// </summary>
		private GridViewColumnHeader previousSortColumn;
		private BetterButton previousSortPopupButton;
		private SortAdorner listViewSortAdorner;
		private SortAdorner listViewSortPopupAdorner;
		/// <summary>
		/// Null until the window has loaded; every use checks for null or uses a null-conditional
		/// call.
		/// </summary>
		private ScrollViewer fullListScroller;

		public WorkflowsWindow()
		{
			this.InitializeComponent();

			this.SizeChanged += Window_SizeChanged;
			this.Loaded += WorkflowsWindow_Loaded;
			this.Unloaded += WorkflowsWindow_Unloaded;
		}

		private void WorkflowsWindow_Unloaded(object sender, RoutedEventArgs e)
		{
			// Undoes the subscription made in Loaded, so a window loaded again does not receive
			// tab changes twice.
			this.WorkflowsHeader.TabChanged -= WorkflowHeader_TabChanged;

			this.ViewModel?.Reset();
		}

		private void WorkflowsWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// The scroller must be found before LoadAsync runs, because AddScrollListeners skips
			// the full list while it is null.
			this.GridView.Initialize(this.FullList);
			this.fullListScroller = this.FullList.FindVisualChild<ScrollViewer>();

			this.WorkflowsHeader.TabChanged += WorkflowHeader_TabChanged;
			this.LoadAsync().Forget();
		}

		protected new WorkflowsViewModel ViewModel
		{
			get => this.DataContext as WorkflowsViewModel;
			set => this.DataContext = value;
		}

		protected override AnalyticsPage Page => AnalyticsPage.InitiatedWorkflows;

		protected override Grid BaseLayoutRoot => this.RootLayout;

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// For example, a width of 579 gives compact and 580 gives the full list; the viewport
			// size is passed on truncated to whole pixels.
			this.IsCompact = e.NewSize.Width < 580d;
			ServiceLocator.Current
				.GetInstance<DesktopPlatformInfoProvider>()
				.SetViewPortResolution((int)e.NewSize.Width, (int)e.NewSize.Height);
		}

		private async void WorkflowHeader_TabChanged(object sender, DashboardView e)
		{
			// Listeners are detached while the new tab loads so scroll events from the changing
			// list do not request pages; a tab value outside both cases loads nothing but still
			// reattaches and refreshes.
			this.RemoveScrollListeners();
			this.ScrollToTop();

			switch (e)
			{
				case DashboardView.Initiated:
					this.EmptyPrompt.Text = AppResources.Workflows_NoneInitiated;
					AppService.ReportingService.SendView(AnalyticsPage.InitiatedWorkflows);
					await this.ViewModel.LoadInitiatedCommand.ExecuteAsync();
					break;

				case DashboardView.Shared:
					this.EmptyPrompt.Text = AppResources.Workflows_NoneShared;
					AppService.ReportingService.SendView(AnalyticsPage.SharedWorkflows);
					await this.ViewModel.LoadSharedCommand.ExecuteAsync();
					break;
			}
			// Checked after loading so the offline message replaces whichever empty prompt the tab
			// set.
			if (!AppService.UserConnectionService.IsUserConnected)
			{
				this.EmptyPrompt.Text = AppResources.Workflows_OfflineError;
			}

			this.AddScrollListeners();
			this.UpdateState();
		}

		private void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			const int FetchNextPageOffsetRemaining = 5;

			double workflowItemHeight = (double)Application.Current.Resources["WorkflowItemHeight"];
			var scroller = (ScrollViewer)sender;
			// Counts how many item heights lie above the bottom of the viewport. With an item
			// height of 50, an offset of 850 and a viewport of 400, 1250 / 50 = 25 items; with 30
			// workflows loaded, 25 >= 30 - 5, so the next page is requested.
			double itemsScrolled = (scroller.VerticalOffset + scroller.ViewportHeight) / workflowItemHeight;
			if (itemsScrolled >= this.ViewModel.Workflows.Count - FetchNextPageOffsetRemaining)
			{
				this.ViewModel.GetNextPage().Forget();
			}
		}

		private void FullList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Mirrors the grid's selection into the view model, keeping only WorkflowViewModel
			// items.
			this.ViewModel.SelectedWorkflows.SyncWith(this.FullList.SelectedItems.OfType<WorkflowViewModel>());
		}

		private async void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			WorkflowViewModel clickedWorkflow;
			// Reads the selection from whichever list is currently visible, since only one is
			// shown at a time.
			if (FullList.Visibility == Visibility.Visible)
			{
				clickedWorkflow = FullList.SelectedItem as WorkflowViewModel;
			}
			else
			{
				clickedWorkflow = CompactList.SelectedItem as WorkflowViewModel;
			}

			if (clickedWorkflow == null)
			{
				return;
			}

			// Only non-connection errors are logged. IsBusy is reset in every case.
			this.ViewModel.IsBusy = true;
			try
			{
				AppService.ReportingService.SendView(AnalyticsPage.ViewWorkflow);
				// The link is fetched from the server for this workflow, then handed to the shell,
				// which opens it with the default handler.
				var link = await AppService.MeldaRixClient.Workflows.GetLink(clickedWorkflow.Workflow.url).ExecuteAsync();
				Process.Start(link.Link);
			}
			catch (Exception exception)
			{
				if (!exception.IsConnectionError())
				{
					AppService.LoggingService.Error(exception, "Could not get approvals view link");
				}
			}
			finally
			{
				this.ViewModel.IsBusy = false;
			}
		}

		private async void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
		{
			var column = (GridViewColumnHeader)sender;
			// Also covers a null header passed from SortButton_Click when no header matches the
			// chosen field; Tag holds the sort field name.
			if (column?.Tag == null)
			{
				return;
			}

			var sortBy = (string)column.Tag;

			this.ScrollToTop();
			// Scrolls first so paging does not start from the old position, and moves the arrow
			// only after sorting finishes so it reflects the view model's new direction.
			await this.ViewModel.SortAsync(sortBy, false);
			this.SetCurrentSortAdorner(column);
		}

		private void ShowSortButton_Click(object sender, RoutedEventArgs e)
		{
			// Marking the event handled stops it from bubbling further.
			e.Handled = true;
			this.SortPopup.IsOpen = true;
		}

		private async void RefreshButton_Click(object sender, RoutedEventArgs e)
		{
			await this.ViewModel.LoadAsync();
			this.UpdateState();
		}

		private void SortButton_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			this.SortPopup.IsOpen = false;

			// Any sender other than the due button sorts by last status update.
			string sort = sender == this.SortDueButton
				? "Due"
				: "LastStatusUpdate";

			var column = this.FullList.GetVisualChildren<GridViewColumnHeader>()
				.FirstOrDefault(i => i.Tag is string tag && tag == sort);
			// Reuses the header click path with the matching header; that handler never reads its
			// event arguments, so passing null is enough.
			this.GridViewColumnHeader_Click(column, null);
		}

		private void SortButton_Loaded(object sender, RoutedEventArgs e)
		{
			// When the popup button that carries the sort arrow is loaded again, its adorner is
			// re-attached; removing it first keeps it from being added twice to the same layer.
			if (this.previousSortPopupButton == sender)
			{
				var adornerLayer = AdornerLayer.GetAdornerLayer(this.previousSortPopupButton);
				if (adornerLayer != null)
				{
					adornerLayer.Remove(this.listViewSortPopupAdorner);
					adornerLayer.Add(this.listViewSortPopupAdorner);
				}
			}
		}

		private async Task LoadAsync()
		{
			// check for offline mode at first
			if (!AppService.UserConnectionService.IsUserConnected)
			{
				this.EmptyPrompt.Text = AppResources.Workflows_OfflineError;
			}

			this.RemoveScrollListeners();
			// Each load builds a new view model and assigns it as DataContext, replacing any
			// earlier one and its data.
			this.ViewModel = new WorkflowsViewModel(
				AppService,
				Ioc.Messenger,
				Ioc.ViewModelService,
				Ioc.DispatcherService,
				Ioc.ServiceLocator.GetInstance<IIdentityService>());
			await this.ViewModel.LoadAsync();

			// With no column given, the arrow goes on the header matching the view model's sort
			// field.
			this.SetCurrentSortAdorner();
			this.AddScrollListeners();
			this.UpdateState();
		}

		private void RemoveScrollListeners()
		{
			if (this.fullListScroller != null)
			{
				this.fullListScroller.ScrollChanged -= this.Scroller_ScrollChanged;
			}
			this.CompactList.ScrollChanged -= this.Scroller_ScrollChanged;
		}

		private void AddScrollListeners()
		{
			if (this.fullListScroller != null)
			{
				// Removing first makes repeated calls safe: removing a handler that is not
				// attached does nothing, and the add then leaves exactly one subscription.
				this.fullListScroller.ScrollChanged -= this.Scroller_ScrollChanged;
				this.fullListScroller.ScrollChanged += this.Scroller_ScrollChanged;
			}

			this.CompactList.ScrollChanged -= this.Scroller_ScrollChanged;
			this.CompactList.ScrollChanged += this.Scroller_ScrollChanged;
		}

		private void ScrollToTop()
		{
			this.fullListScroller?.ScrollToTop();
		}

		private void UpdateState()
		{
			// Size changes can trigger this before LoadAsync has created the view model.
			if (this.ViewModel == null)
			{
				return;
			}

			// Any loaded workflow shows one of the two list layouts by width; an empty list shows
			// the empty prompt.
			if (this.ViewModel.Workflows.Count > 0)
			{
				string layout = this.IsCompact
					? this.ShowingCompactListView.Name
					: this.ShowingFullListView.Name;
				VisualStateManager.GoToElementState(this.Container, layout, true);
			}
			else
			{
				VisualStateManager.GoToElementState(this.Container, this.ShowingNoWorkflows.Name, true);
			}
		}

		private void SetCurrentSortAdorner(GridViewColumnHeader column = null)
		{
			// With no view model, sorting falls back to last status update, ascending.
			var sortBy = this.ViewModel?.SortField ?? "LastStatusUpdate";
			bool ascending = this.ViewModel == null || this.ViewModel.SortAscending;

			if (column == null)
			{
				column = this.FullList
					.GetVisualChildren<GridViewColumnHeader>()
					.FirstOrDefault(i => i.Tag is string tag && tag == sortBy);
				// If no header carries that field, the existing adorners are left untouched.
				if (column == null)
				{
					return;
				}
			}

			if (this.previousSortColumn != null)
			{
				var adornerLayer = AdornerLayer.GetAdornerLayer(this.previousSortColumn);
				adornerLayer.Remove(this.listViewSortAdorner);
			}

			if (this.previousSortPopupButton != null)
			{
				var adornerLayer = AdornerLayer.GetAdornerLayer(this.previousSortPopupButton);
				// The layer can be null when none is found above the button, for example while the
				// popup is closed.
				if (adornerLayer != null)
				{
					adornerLayer.Remove(this.listViewSortPopupAdorner);
				}
			}

			this.listViewSortAdorner = new SortAdorner(
				column,
				column.FindVisualChild<TextBlock>(),
				ascending ? ListSortDirection.Ascending : ListSortDirection.Descending);
			// A "Due" sort marks the due button; any other field marks the modified button.
			var popupSortButton = sortBy == "Due"
				? this.SortDueButton
				: this.SortModifiedButton;
			this.listViewSortPopupAdorner = new SortAdorner(
				popupSortButton,
				popupSortButton.FindVisualChild<TextBlock>(),
				this.listViewSortAdorner.Direction);
			var adorner = AdornerLayer.GetAdornerLayer(column);
			adorner.Add(this.listViewSortAdorner);
			var headerAdorner = AdornerLayer.GetAdornerLayer(popupSortButton);
			// If the popup button has no adorner layer yet, the arrow is remembered and
			// SortButton_Loaded attaches it once the button loads.
			headerAdorner?.Add(this.listViewSortPopupAdorner);

			// Recorded so the next call can remove exactly these adorners.
			this.previousSortColumn = column;
			this.previousSortPopupButton = popupSortButton;
		}

		/// <summary>
		/// Static callback required by the dependency property; it casts the changed object back to
		/// the window to refresh it.
		/// </summary>
		private static void IsCompact_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((WorkflowsWindow)d).UpdateState();

			((WorkflowsWindow)d).CompactList.Load().Forget();
		}

	}
}
