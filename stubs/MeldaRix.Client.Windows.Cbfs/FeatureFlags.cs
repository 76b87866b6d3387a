// Stand-in for the product's feature-flag settings: MeldaRix.Client.Windows.Cbfs.FeatureFlags and .LaunchDarkly.
using System;

namespace MeldaRix.Client.Windows.Cbfs.FeatureFlags
{
    public interface IFeatureFlagCachingProvider
    {
        void ClearCache();
    }
}

namespace MeldaRix.Client.Windows.Cbfs.FeatureFlags.LaunchDarkly
{
    public interface ILaunchDarklySettingsProvider
    {
        string MobileSdkKey { get; }

        TimeSpan Timeout { get; }
    }

    /// <summary>
    /// No LaunchDarkly account is configured here: the key is empty, and flag requests wait five
    /// seconds before falling back to the local values.
    /// </summary>
    public class LaunchDarklySettingsProvider : ILaunchDarklySettingsProvider
    {
        public string MobileSdkKey => string.Empty;

        public TimeSpan Timeout => TimeSpan.FromSeconds(5);
    }
}
