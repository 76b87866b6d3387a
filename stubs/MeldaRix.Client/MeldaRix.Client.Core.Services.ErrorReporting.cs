// Stand-in for the product's client core library: error reporting (MeldaRix.Client.Core.Services.ErrorReporting).
using System.Collections.Generic;

namespace MeldaRix.Client.Core.Services.ErrorReporting
{
    /// <summary>
    /// Carries the settings of the earlier Drive Mapper client over.
    /// </summary>
    public interface IDmSettingsMigrator
    {
        IEnumerable<string> SettingsFilePaths { get; }

        void Migrate(IDictionary<string, dynamic> dmSettings, IDictionary<string, dynamic> cfWinSettings);

        void DeleteDmSettingsDirectories();
    }
}
