/*
 * Lower-case string forms of each ExperimentState member name, one constant per state.
 */
namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Experiments.Internal
{
    internal static class ExperimentStateValues
    {
        public const string Off = "off";
        public const string Running = "running";
        public const string Confirming = "confirming";
        public const string Successful = "successful";
    }
}
