namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.MetricEmitter
{
    /// <summary>
    /// Marks a value that a provider can emit as a metric.
    /// </summary>
    public interface IMetricType
    {
    }
}
