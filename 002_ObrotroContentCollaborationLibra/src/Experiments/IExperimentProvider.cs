/*
 * Turns an experiment's name, its builder and an ExperimentConfig into the single delegate a flag
 * runs. There is one overload per builder variant, three synchronous and three asynchronous. Each
 * returns a delegate of the same shape as that builder's control and candidate, so the result can
 * be called exactly like either of them.
 */
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.ExperimentBuilder;
using System;
using System.Threading.Tasks;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Experiments
{
    public interface IExperimentProvider
    {
        Action GetExperimentAction(string experimentName, FeatureExperimentBuilder builder,
            ExperimentConfig<Action> config);

        Func<TResult> GetExperimentAction<TResult>(string experimentName, FeatureExperimentBuilder<TResult> builder,
            ExperimentConfig<Func<TResult>> config);

        Func<TRequest, TResult> GetExperimentAction<TRequest, TResult>(string experimentName,
            FeatureExperimentBuilder<TRequest, TResult> builder,
            ExperimentConfig<Func<TRequest, TResult>> config);

        Func<Task> GetExperimentActionAsync(string experimentName, AsyncFeatureExperimentBuilder builder,
            ExperimentConfig<Func<Task>> config);

        Func<Task<TResult>> GetExperimentActionAsync<TResult>(string experimentName,
            AsyncFeatureExperimentBuilder<TResult> builder, ExperimentConfig<Func<Task<TResult>>> config);

        Func<TRequest, Task<TResult>> GetExperimentActionAsync<TRequest, TResult>(string experimentName,
            AsyncFeatureExperimentBuilder<TRequest, TResult> builder,
            ExperimentConfig<Func<TRequest, Task<TResult>>> config);
    }
}
