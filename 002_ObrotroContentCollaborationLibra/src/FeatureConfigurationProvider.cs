namespace Obrotro.ContentCollaboration.Libraries.FluentFlags
{
    /// <summary>
    /// Used to provide a method to check a <see cref="UserContext"/> to see if it should enable a feature flag
    /// </summary>
    public abstract class FeatureConfigurationProvider : MetricEmitter.IConfigurationProviderMetricEmitter
    {
        /// <summary>
        /// Base for the sources that choose a flag's branch. Each method receives the flag name and
        /// the current user context.
        /// </summary>
        public abstract bool IsEnabled(string featureName, UserContext context);

        public abstract string GetVariant(string featureName, UserContext context);

        public abstract int GetInt(string featureName, int defaultValue, UserContext context);

        /// <summary>
        /// A no-op by default. Providers override it only if they report metrics.
        /// </summary>
        public virtual void EmitMetric<T>(string metricName, UserContext context, T metricInfo) where T : MetricEmitter.IMetricType { }
    }
}
