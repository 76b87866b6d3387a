using GalaSoft.MvvmLight.Ioc;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using LaunchDarkly.Xamarin;
using MeldaRix.Api.Client.Logging;
using System.Collections.Generic;
using MeldaRix.Client.Windows.Cbfs.FeatureFlags;

namespace MeldaRix.Client.Windows.Ui.FeatureFlags
{
    /// <summary>
    /// This class retrieves a feature flag either from the LaunchDarkly
    /// or the local config. In case of LaunchDarkly, if the system is unable to
    /// determine the value of a flag, we will return the value from the last fetch
    /// or the default value from the local config.
    /// Whenever the local config is non empty, that is always preferred.
    /// </summary>
    public class LaunchDarklyHybridProvider : FeatureConfigurationProvider, IFeatureFlagCachingProvider
    {
        /// <summary>
        /// Lookup order for every flag type: the local setting when defined, then LaunchDarkly
        /// while the client is initialized, then the last LaunchDarkly value seen this session,
        /// then a fallback default. Local values are never cached, so removing a local setting
        /// hands the flag back to LaunchDarkly on the next call.
        /// </summary>
        private const string LogTag = "[FeatureFlag]";
        private readonly ILdClient ldClient;
        private readonly FeatureConfigurationProvider launchDarklyProvider;
        private readonly FeatureConfigurationProvider localConfigProvider;
        private readonly ILocalConfig localConfig;
        private readonly ILogger logger;

        // These dictionaries store the Flags which were successfully retrieved from LaunchDarkly and used at least once.
        private readonly Dictionary<string, bool> boolFlagCache = new Dictionary<string, bool>();
        /// <summary>
        /// Keyed by flag name only, not by user context. A value cached for one user is served to
        /// the next while LaunchDarkly is unavailable, until ClearCache runs. Each live read
        /// overwrites the entry.
        /// </summary>
        private readonly Dictionary<string, string> variantFlagCache = new Dictionary<string, string>();
        private readonly Dictionary<string, int> numericFlagCache = new Dictionary<string, int>();

        /// <summary>
        /// Constructor for the hybrid provider.
        /// </summary>
        /// <param name="launchDarklyProvider">LaunchDarkly Provider</param>
        /// <param name="localConfigProvider">Local Config Provider</param>
        /// <param name="ldClient">LaunchDarkly Client</param>
        /// <param name="localConfig">Local Config object which contains default values of all flags</param>
        /// <param name="logger">A logging service to log the flag access information</param>
        public LaunchDarklyHybridProvider(
            [WithKey("launchDarkly")] FeatureConfigurationProvider launchDarklyProvider,
            [WithKey("localConfig")] FeatureConfigurationProvider localConfigProvider,
            ILocalConfig localConfig,
            ILdClient ldClient,
            ILogger logger)
        {
            this.ldClient = ldClient;
            this.launchDarklyProvider = launchDarklyProvider;
            this.localConfigProvider = localConfigProvider;
            this.localConfig = localConfig;
            this.logger = logger;
        }

        /// <summary>
        /// Returns the variant value for the given featureName. Implements providers's GetVariant() method.
        /// </summary>
        /// <param name="featureName">Name of the Feature to get the value of.</param>
        /// <param name="context">Context of the User for whom the feature flag is being queried.</param>
        /// <returns>Variant value of the feature flag. It could be a blank string.</returns>
        public override string GetVariant(string featureName, UserContext context)
        {
            string flagValue;
            // Local variants are checked first. An empty or null value fetched from LaunchDarkly
            // is still cached and returned as is.
            if (localConfig.IsVariantDefined(featureName))
            {
                flagValue = localConfigProvider.GetVariant(featureName, context);
                logger.Debug($"{LogTag} Returning local config value '{flagValue}' for flag '{featureName}'");
            }
            else if (ldClient.Initialized)
            {
                flagValue = launchDarklyProvider.GetVariant(featureName, context);
                variantFlagCache[featureName] = flagValue;
                logger.Debug($"{LogTag} Returning value '{flagValue}' for flag '{featureName}'");
            }
            else if (variantFlagCache.TryGetValue(featureName, out flagValue))
            {
                logger.Debug($"{LogTag} Returning cached value '{flagValue}' for flag '{featureName}'");
            }
            else
            {
                // Reached only when LaunchDarkly has not initialized and this flag was never read
                // live this session.
                flagValue = localConfig.GetVariantDefaultValue(featureName);
                logger.Debug($"{LogTag} Returning default value '{flagValue}' for flag '{featureName}'");
            }

            return flagValue;
        }

        /// <summary>
        /// Queries local config/launch darkly to identify if the given featureName is on/off.
        /// </summary>
        /// <param name="featureName">Name of the Feature to get the value of.</param>
        /// <param name="context">Context of the User for whom the feature flag is being queried.</param>
        /// <returns>true / false based on the current status of the flag.</returns>
        public override bool IsEnabled(string featureName, UserContext context)
        {
            // This initial false is never returned as is. Every branch below assigns it, and
            // TryGetValue resets it to false on a miss.
            bool flagValue = false;

            if (localConfig.IsFlagDefined(featureName))
            {
                flagValue = localConfigProvider.IsEnabled(featureName, context);
                logger.Debug($"{LogTag} Returning local config value '{flagValue}' for flag '{featureName}'");
            }
            else if (ldClient.Initialized)
            {
                flagValue = launchDarklyProvider.IsEnabled(featureName, context);
                boolFlagCache[featureName] = flagValue;
                logger.Debug($"{LogTag} Returning value '{flagValue}' for flag '{featureName}'");
            }
            else if (boolFlagCache.TryGetValue(featureName, out flagValue))
            {
                logger.Debug($"{LogTag} Returning cached value '{flagValue}' for flag '{featureName}'");
            }
            else
            {
                flagValue = localConfig.GetFlagDefaultValue(featureName);
                logger.Debug($"{LogTag} Returning default value '{flagValue}' for flag '{featureName}'");
            }

            return flagValue;
        }

        /// <summary>
        /// This function allows a numeric type flag to be used.
        /// </summary>
        /// <param name="featureName">Name of the Feature to get the value of</param>
        /// <param name="defaultValue">Default value that the feature will use if it failed to retrieve the same</param>
        /// <param name="context">Context of the User for whom the feature flag is being queried.</param>
        public override int GetInt(string featureName, int defaultValue, UserContext context)
        {
            int flagValue;

            if (localConfig.IsNumericDefined(featureName))
            {
                // The caller's defaultValue is passed to both providers and is also the final
                // fallback. Nothing is read from the local defaults here.
                flagValue = localConfigProvider.GetInt(featureName, defaultValue, context);
                logger.Debug($"{LogTag} Returning local config value '{flagValue}' for flag '{featureName}'");
            }
            else if (ldClient.Initialized)
            {
                flagValue = launchDarklyProvider.GetInt(featureName, defaultValue, context);
                // Written only on live reads, so the cache never holds local or default values.
                numericFlagCache[featureName] = flagValue;
                logger.Debug($"{LogTag} Returning value '{flagValue}' for flag '{featureName}'");
            }
            else if (numericFlagCache.TryGetValue(featureName, out flagValue))
            {
                logger.Debug($"{LogTag} Returning cached value '{flagValue}' for flag '{featureName}'");
            }
            else
            {
                flagValue = defaultValue;
                logger.Debug($"{LogTag} Returning default value '{flagValue}' for flag '{featureName}'");
            }

            return flagValue;
        }

        /// <summary>
        /// This function emits a custom metric tracking object to the respective provider.
        /// </summary>
        /// <typeparam name="T">The class to send, which must have IMetricType as a base interface</typeparam>
        /// <param name="metricName">The name of the metric being sent</param>
        /// <param name="context">Context of the User for whom the feature flag is being queried.</param>
        /// <param name="metricInfo">Instance of the metric tracking object</param>
        public void EmitMetric<T>(string metricName, UserContext context, T metricInfo) where T : Obrotro.ContentCollaboration.Libraries.FluentFlags.MetricEmitter.IMetricType
        {
            // The target is chosen only by whether the client is initialized. Local definitions
            // and the caches play no part.
            if (ldClient.Initialized)
            {
                this.launchDarklyProvider.EmitMetric(metricName, context, metricInfo);
            }
            else
            {
                this.localConfigProvider.EmitMetric(metricName, context, metricInfo);
            }
        }

        /// <summary>
        /// This function allows us to clear cache used for retaining the flags read from Launch Darkly.
        /// This can be used when a signout happens(which is same as changing a user). This method should
        /// clear all stored responses from LaunchDarkly.
        /// </summary>
        public void ClearCache()
        {
            logger.Debug($"{LogTag} Clearing feature flag cache");
            // Only LaunchDarkly values are dropped, because local settings are read live on each
            // call. After this, an uninitialized client falls straight to defaults.
            boolFlagCache.Clear();
            variantFlagCache.Clear();
            numericFlagCache.Clear();
        }
    }
}
