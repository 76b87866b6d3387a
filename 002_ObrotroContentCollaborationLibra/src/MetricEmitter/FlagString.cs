/*
 * Wraps a string as a metric value implementing IMetricType.
 */
namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.MetricEmitter
{
    public class FlagString : IMetricType
    {
        public string Value { get; }

        public FlagString(string value) {
            this.Value = value;
        }
    }
}
