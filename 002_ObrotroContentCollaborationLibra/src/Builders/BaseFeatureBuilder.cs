/*
 * Shared base for the fluent flag builders: it holds the feature name, the configuration provider
 * and the optional execution callback that each builder passes on to the flag or next builder it
 * creates.
 */
using System;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders
{
    /// <summary>
    /// Feature Base Builder
    /// </summary>
    public abstract class BaseFeatureBuilder
    {
        protected BaseFeatureBuilder(string featureName)
        {
            // Empty and whitespace-only names are rejected too, though the exception type is
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(featureName))
            {
                throw new ArgumentNullException(nameof(featureName));
            }

            FeatureName = featureName;
        }

        /// <summary>
        /// Helper method to set the provider
        /// </summary>
        /// <param name="configurationProvider"></param>
        public void SetProvider(FeatureConfigurationProvider configurationProvider)
        {
            if (configurationProvider == null)
            {
                throw new ArgumentNullException(nameof(configurationProvider));
            }

            // The provider can be set only once. Derived builders copy a provider from the
            // previous builder straight into the property, so a later WithProvider call on them
            // reaches this throw.
            if (ConfigurationProvider != null)
            {
                throw new ArgumentException("Cannot define provider twice.", nameof(configurationProvider));
            }

            ConfigurationProvider = configurationProvider;
        }

        /// <summary>
        /// Feature Name
        /// </summary>
        public string FeatureName { get; protected set; }

        /// <summary>
        /// Configuration Provider
        /// </summary>
        public FeatureConfigurationProvider ConfigurationProvider { get; protected set; }

        /// <summary>
        /// Logger
        /// </summary>
        public Action<FlagExecutionContext> OnExecution { get; protected set; }
    }
}
