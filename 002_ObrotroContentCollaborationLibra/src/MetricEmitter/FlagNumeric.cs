/*
 * Wraps a double as a metric value implementing IMetricType.
 */
namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.MetricEmitter
{
    public class FlagNumeric : IMetricType
    {
        public double Value { get; }

        public FlagNumeric(double value) {
            this.Value = value;
        }
    }
}
