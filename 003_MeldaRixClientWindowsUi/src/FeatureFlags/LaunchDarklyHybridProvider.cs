/*
 * Each query is answered from the first source that applies: a local override, then the live
 * LaunchDarkly provider while its client is initialized, then the last live value seen for that
 * flag, then the caller's default. Bool, variant string and int flags each have their own
 * dictionary, keyed by feature name. A dictionary is written only after a live answer and emptied
 * only by ClearCache. Metrics go to LaunchDarkly while its client is initialized and to the local
 * provider otherwise.
 */
using System.Collections.Generic;

using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.MetricEmitter;

using GalaSoft.MvvmLight.Ioc;

using LaunchDarkly.Sdk.Client;
using LaunchDarkly.Sdk.Client.Interfaces;

using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.FeatureFlags;


namespace MeldaRix.Client.Windows.Ui.FeatureFlags 
{
    /// <summary>
    /// Provides feature configuration from LaunchDarkly as well as an option for developers to override features locally
    /// if needed
    /// </summary>
    public class LaunchDarklyHybridProvider : FeatureConfigurationProvider, IFeatureFlagCachingProvider
    {
        private const string LogTag = "[FeatureFlag]";

        private readonly ILdClient ldClient;
        private readonly FeatureConfigurationProvider launchDarklyProvider;
        private readonly FeatureConfigurationProvider localConfigProvider;
        private readonly ILocalConfig localConfig;
        private readonly ILogger logger;
      
        // cache previous results of boolean flags to provide a fallback for when we are unable to connect to LaunchDarkly
        private readonly Dictionary<string, bool> boolFlagCache = new Dictionary<string, bool>();
        /// <summary>
        /// These two caches play the same fallback role as boolFlagCache, for variant and numeric
        /// flags.
        /// </summary>
        private readonly Dictionary<string, string> variantFlagCache = new Dictionary<string, string>();
        private readonly Dictionary<string, int> numericFlagCache = new Dictionary<string, int>();   

        /// <summary>
        /// The two providers are the keyed container registrations "launchDarkly" and
        /// "localConfig"; ILocalConfig is used only to ask which flags have overrides.
        /// </summary>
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

        public override string GetVariant(string featureName, UserContext context, string defaultValue = null)
        {
            // A local override wins over every other source and bypasses the cache; the caller's
            // defaultValue is not forwarded to the local provider.
            if (localConfig.IsVariantDefined(featureName))
            {
                var result = localConfigProvider.GetVariant(featureName, context);
                logger.Debug($"{LogTag} Returning local config value '{result}' for flag '{featureName}'");
                return result;
            }
            
            string variantValue;
            
            // Initialized is checked on each call, so a client that finishes initializing later
            // starts serving live values on the next query.
            if (ldClient.Initialized)
            {
                variantValue = launchDarklyProvider.GetVariant(featureName, context, defaultValue);
                // The live value overwrites any earlier cached one, even when it equals the
                // default.
                variantFlagCache[featureName] = variantValue;
                logger.Debug($"{LogTag} Returning value '{variantValue}' for flag '{featureName}'");
            }
            else if (variantFlagCache.TryGetValue(featureName, out variantValue))
            {
                logger.Debug($"{LogTag} Returning cached value '{variantValue}' for flag '{featureName}'");   
            }
            else
            {
                // With no live client and no cached value, the caller's default is returned and
                // nothing is cached.
                variantValue = defaultValue;
                logger.Debug($"{LogTag} Returning default value '{variantValue}' for flag '{featureName}'");
            }

            return variantValue;
        }

        /// <summary>
        /// Example: a flag first read while the client is initialized returns true and caches it.
        /// If the client later reports it is not initialized, the same flag returns the cached
        /// true, while a flag never read before returns defaultValue.
        /// </summary>
        public override bool IsEnabled(string featureName, UserContext context, bool defaultValue = false)
        {
            if (localConfig.IsFlagDefined(featureName))
            {
                // override provided, return that
                var result = localConfigProvider.IsEnabled(featureName, context);
                logger.Debug($"{LogTag} Returning local config value '{result}' for flag '{featureName}'");
                return result;
            }

            bool value;
            
            if (ldClient.Initialized)
            {
                value = launchDarklyProvider.IsEnabled(featureName, context, defaultValue);
                boolFlagCache[featureName] = value; // store to later use as a fallback
                logger.Debug($"{LogTag} Returning value '{value}' for flag '{featureName}'");
            }
            else if (boolFlagCache.TryGetValue(featureName, out value))
            {
                logger.Debug($"{LogTag} Returning cached value '{value}' for flag '{featureName}'");   
            }
            else
            {
                value = defaultValue;
                logger.Debug($"{LogTag} Returning default value '{value}' for flag '{featureName}'");
            }

            return value;
        }

        public override int GetInt(string featureName, int defaultValue, UserContext context)
        {
            // Unlike the bool and variant paths, the numeric override does receive the caller's
            // defaultValue.
            if (localConfig.IsNumericDefined(featureName))
            {
                // override provided, return that
                var result = localConfigProvider.GetInt(featureName, defaultValue, context);
                logger.Debug($"{LogTag} Returning local config value '{result}' for flag '{featureName}'");
                return result;
            }

            int value;
            
            if (ldClient.Initialized)
            {
                value = launchDarklyProvider.GetInt(featureName, defaultValue, context);
                numericFlagCache[featureName] = value;
                logger.Debug($"{LogTag} Returning value '{value}' for flag '{featureName}'");
            }
            else if (numericFlagCache.TryGetValue(featureName, out value))
            {
                logger.Debug($"{LogTag} Returning cached value '{value}' for flag '{featureName}'");   
            }
            else
            {
                value = defaultValue;
                logger.Debug($"{LogTag} Returning default value '{value}' for flag '{featureName}'");
            }

            return value;        
        }

        /// <summary>
        /// Metrics are not cached; each call goes to whichever provider matches the client's
        /// current initialization state.
        /// </summary>
        public void EmitMetric<T>(string metricName, UserContext context, T metricInfo) where T : IMetricType
        {
            if (ldClient.Initialized)
            {
                launchDarklyProvider.EmitMetric(metricName, context, metricInfo);
            }
            else
            {
                localConfigProvider.EmitMetric(metricName, context, metricInfo);
            }
        }

        /// <summary>
        /// The context updater calls this through IFeatureFlagCachingProvider before each identify.
        /// Afterwards, an uninitialized client yields caller defaults rather than values seen
        /// before the clear.
        /// </summary>
        public void ClearCache()
        {
            logger.Debug($"{LogTag} Clearing feature flag cache");
            boolFlagCache.Clear();
            variantFlagCache.Clear();
            numericFlagCache.Clear();
        }
    }
}
