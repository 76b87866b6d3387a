/*
 * Lifecycle states of an experiment. Builders start at Off unless WithDefaultState changes it.
 */
namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Experiments
{
    public enum ExperimentState
    {
        Off,
        Running,
        Confirming,
        Successful
    }
}
