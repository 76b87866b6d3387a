/*
 * Emits a named metric for a user context, carrying metric information of any IMetricType.
 */
namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.MetricEmitter
{
    public interface IConfigurationProviderMetricEmitter
    {
        void EmitMetric<T>(string metricName, UserContext context, T metricInfo) where T : IMetricType;
    }
}
