using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    /// <summary>
    /// Checks that a migration can start and measures what it has to move.
    /// </summary>
    public interface IPreMigrationAnalyzer
    {
        Task<PreMigrationInfo> AnalyzeAsync(MigrationMethod migrationMethod, CancellationToken cancellationToken, bool freshAnalysis = true);
    }
}
