/*
 * Guards used by every experiment builder: MultipleValidation stops a setting from being assigned
 * twice, and BuildValidation checks that a builder has everything needed before a flag is
 * constructed.
 */
using System;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.ExperimentBuilder.Internal
{
    internal static class FeatureExperimentBuildValidator
    {
        internal static void MultipleValidation(object obj, string configName)
        {
            // Tests the currently stored value, so only a non-null earlier value counts as
            // configured. The ArgumentException uses configName in its message and as its
            // parameter name.
            if (obj != null)
            {
                throw new ArgumentException($"[{configName}] can only be configured once.", configName);
            }
        }

        internal static void BuildValidation<TAction, TMatch>(BaseFeatureExperimentBuilder<TAction, TMatch> builder)
        {
            // Checks run in a fixed order and stop at the first failure: experiment provider,
            // configuration provider, control, candidate, result publisher, match. A builder
            // lacking both control and publisher therefore reports only ControlAction.
            if (builder.ExperimentProvider is null)
            {
                throw new InvalidOperationException($"{nameof(builder.ExperimentProvider)} is required");
            }

            if (builder.ConfigurationProvider is null)
            {
                throw new InvalidOperationException($"{nameof(builder.ConfigurationProvider)} is required");
            }

            if (builder.ControlAction is null)
            {
                throw new InvalidOperationException($"{nameof(builder.ControlAction)} is required");
            }

            if (builder.CandidateAction is null)
            {
                throw new InvalidOperationException($"{nameof(builder.CandidateAction)} is required");
            }

            if (builder.ResultPublisher is null)
            {
                throw new InvalidOperationException($"{nameof(builder.ResultPublisher)} is required");
            }

            if (builder.Match is null)
            {
                throw new InvalidOperationException($"{nameof(builder.Match)} is required");
            }
        }
    }
}
