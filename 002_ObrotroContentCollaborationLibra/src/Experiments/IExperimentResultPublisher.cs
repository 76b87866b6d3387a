/*
 * Receives an experiment outcome, typed by raw result and cleaned result, and publishes it
 * asynchronously.
 */
using System.Threading.Tasks;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Experiments
{
    public interface IExperimentResultPublisher
    {
        Task PublishAsync<TResult, TClean>(ExperimentResult<TResult, TClean> result);
    }
}
