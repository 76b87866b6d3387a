using System;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
    /// <summary>
    /// Builds the view model of the screen that ends a migration: an icon, a message and one or two
    /// buttons.
    /// </summary>
    public interface IResultViewModelFactory
    {
        /// <summary>
        /// Without a secondary action the screen has the primary button only.
        /// </summary>
        ResultViewModel GetViewModel(MigrationResult migrationResult, string iconName, string message,
            string primaryButtonText, Action primaryAction,
            string secondaryButtonText = null, Action secondaryAction = null);
    }
}
