using System;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Settings;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// A no-op service: it never raises its event, reports both settings as off and ignores saves.
    /// </summary>
    public class BetaFeaturesServiceDisabled : IBetaFeaturesService
    {
        public event EventHandler BetaFeaturesAdminSettingDisabled;

        public Task ApplyUpdatedAdminSettingIfNeeded()
        {
            return Task.CompletedTask;
        }

        public bool IsBetaFeaturesEnabledByAdmin()
        {
            return false;
        }

        public bool IsBetaFeaturesEnabledByUser()
        {
            return false;
        }

        public void SaveUserSetting(bool enableBetaFeatures)
        {
        }
    }
}
