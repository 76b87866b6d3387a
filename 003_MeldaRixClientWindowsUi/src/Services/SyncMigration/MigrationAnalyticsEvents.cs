/*
 * Builds the analytics events for the sync migration flow, all under the SyncMigration category.
 * Each getter returns a new EventAction whose action name comes from the constants here. The
 * method-dependent getters pick the Move or Copy name from the MigrationMethod argument, and the
 * failure getters also pass the result's enum name as an extra argument.
 */
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
	public static class MigrationAnalyticsEvents
	{
		/// <summary>
		/// These strings are the action names sent with each event; changing one changes the name
		/// under which that event is reported.
		/// </summary>
		private const string Action_Notification_Shown = "Migration_Notification_Shown";
		private const string Action_Notification_Clicked = "Migration_Notification_Clicked";
		private const string Action_Dashboard_MigrateOption_Clicked = "Dashboard_MigrateOption_Clicked";
		private const string Action_Dashboard_DismissOption_Clicked = "Dashboard_DismissOption_Clicked";
		/// <summary>
		/// The dashboard names carry no Migration_ prefix, unlike the notification and home view
		/// names above.
		/// </summary>
		private const string Action_Dashboard_EllipsisOptions_Migrate_Clicked = "Dashboard_EllipsisOptions_Migrate_Clicked";
		private const string Action_MigrationHomeView_Shown = "Migration_HomeView_Shown";
		/// <summary>
		/// Analysis and migration names come in Copy and Move pairs, so the two methods are
		/// reported under separate names.
		/// </summary>
		private const string Action_Copy_Migration_Analysis_Started = "Copy_Migration_Analysis_Started";
		private const string Action_Move_Migration_Analysis_Started = "Move_Migration_Analysis_Started";
		private const string Action_Copy_Migration_Analysis_Succeeded = "Copy_Migration_Analysis_Succeeded";
		private const string Action_Move_Migration_Analysis_Succeeded = "Move_Migration_Analysis_Succeeded";
		private const string Action_Copy_Migration_Analysis_Failed = "Copy_Migration_Analysis_Failed";
		private const string Action_Move_Migration_Analysis_Failed = "Move_Migration_Analysis_Failed";
		private const string Action_Copy_Migration_Started = "Copy_Migration_Started";
		private const string Action_Move_Migration_Started = "Move_Migration_Started";
		private const string Action_Copy_Migration_Succeeded = "Copy_Migration_Succeeded";
		private const string Action_Move_Migration_Succeeded = "Move_Migration_Succeeded";
		private const string Action_Copy_Migration_Failed = "Copy_Migration_Failed";
		private const string Action_Move_Migration_Failed = "Move_Migration_Failed";

		/// <summary>
		/// Like the other fixed getters below, this creates a new EventAction on every call with
		/// only the category and the action name.
		/// </summary>
		public static EventAction GetNotificationShown()
		{
			return new EventAction(EventCategory.SyncMigration, Action_Notification_Shown);
		}

		public static EventAction GetNotificationClicked()
		{
			return new EventAction(EventCategory.SyncMigration, Action_Notification_Clicked);
		}

		public static EventAction GetDashboardMigrateOptionClicked()
		{
			return new EventAction(EventCategory.SyncMigration, Action_Dashboard_MigrateOption_Clicked);
		}

		public static EventAction GetDashboardDismissOptionClicked()
		{
			return new EventAction(EventCategory.SyncMigration, Action_Dashboard_DismissOption_Clicked);
		}

		public static EventAction GetDashboardEllipsisOptionsMigrateClicked()
		{
			return new EventAction(EventCategory.SyncMigration, Action_Dashboard_EllipsisOptions_Migrate_Clicked);
		}

		public static EventAction GetMigrationHomeViewShown()
		{
			return new EventAction(EventCategory.SyncMigration, Action_MigrationHomeView_Shown);
		}

		public static EventAction GetMigrationAnalysisStarted(MigrationMethod migrationMethod)
		{
			// Only Move selects the Move name; every other MigrationMethod value, Copy included,
			// falls back to the Copy name.
			var action = migrationMethod == MigrationMethod.Move ? Action_Move_Migration_Analysis_Started : Action_Copy_Migration_Analysis_Started;
			return new EventAction(EventCategory.SyncMigration, action);
		}

		public static EventAction GetMigrationAnalysisSucceeded(MigrationMethod migrationMethod)
		{
			var action = migrationMethod == MigrationMethod.Move ? Action_Move_Migration_Analysis_Succeeded : Action_Copy_Migration_Analysis_Succeeded;
			return new EventAction(EventCategory.SyncMigration, action);
		}

		public static EventAction GetMigrationAnalysisFailed(MigrationMethod migrationMethod, PreMigrationAnalysisResult preMigrationAnalysisResult)
		{
			var action = migrationMethod == MigrationMethod.Move ? Action_Move_Migration_Analysis_Failed : Action_Copy_Migration_Analysis_Failed;
			// The analysis result is passed as its enum name string, so renaming a result value
			// changes what is reported.
			return new EventAction(EventCategory.SyncMigration, action, preMigrationAnalysisResult.ToString());
		}

		public static EventAction GetMigrationStarted(MigrationMethod migrationMethod)
		{
			// Uses the same Move-or-Copy selection as the analysis events, here for the migration
			// run itself.
			var action = migrationMethod == MigrationMethod.Move ? Action_Move_Migration_Started : Action_Copy_Migration_Started;
			return new EventAction(EventCategory.SyncMigration, action);
		}

		public static EventAction GetMigrationSucceeded(MigrationMethod migrationMethod)
		{
			// A successful migration is reported by method only, with no result detail.
			var action = migrationMethod == MigrationMethod.Move ? Action_Move_Migration_Succeeded : Action_Copy_Migration_Succeeded;
			return new EventAction(EventCategory.SyncMigration, action);
		}

		public static EventAction GetMigrationFailed(MigrationMethod migrationMethod, MigrationResult migrationResult)
		{
			var action = migrationMethod == MigrationMethod.Move ? Action_Move_Migration_Failed : Action_Copy_Migration_Failed;
			// The failure's MigrationResult is sent as its enum name, like the analysis failure
			// event.
			return new EventAction(EventCategory.SyncMigration, action, migrationResult.ToString());
		}
 }
}
