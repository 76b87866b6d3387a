using System;
using MeldaRix.Client.Sync.AppModel;

namespace MeldaRix.Client.Windows.Ui.FeatureFlags
{
    /// <summary>
    /// Tells the flag service which user the flags are evaluated for.
    /// </summary>
    public interface ILaunchDarklyContextUpdater
    {
        void UpdateContext(ILocalUser user, TimeSpan? timeout = default);
    }
}
