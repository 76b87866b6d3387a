/*
 * A flag that routes a request to one of several Func<TRequest, TResult> delegates, chosen per
 * call by the configuration provider. The constructor used fixes the flag type and fills only the
 * fields that type needs. The types are on/off (from a feature builder, with or without an off
 * action), string variant (from a variant builder) and experiment (from an experiment builder).
 * Execute builds an execution context, asks the selector for its type to pick a delegate and
 * record the choice, then runs the delegate. When an execution callback exists, Execute also
 * reports the elapsed time and either success or the exception to it.
 */
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.ExperimentBuilder;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.VariantBuilder;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Enums;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Experiments;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags
{
    /// <summary>
    /// Feature Flag
    /// </summary>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TResult"></typeparam>
    public class FeatureFlag<TRequest, TResult> : BaseFlag
    {
        /// <summary>
        /// Set only for on/off flags.
        /// </summary>
        private readonly Func<TRequest, TResult> _onAction;
        /// <summary>
        /// Null unless the flag was built from a FeatureOffBuilder. When it is null, a disabled
        /// on/off flag runs nothing.
        /// </summary>
        private readonly Func<TRequest, TResult> _offAction;
        /// <summary>
        /// Read-only view of the variant builder's dictionary, used only by StringVariant flags.
        /// </summary>
        private readonly ReadOnlyDictionary<string, Func<TRequest, TResult>> _variantActions;
        private readonly FeatureFlagType _flagType;
        private readonly string _defaultVariant;
        /// <summary>
        /// Supplies the control and candidate delegates, the default state and the experiment
        /// provider. Set only for Experiment flags.
        /// </summary>
        private readonly FeatureExperimentBuilder<TRequest, TResult> _experimentBuilder;

        /// <summary>
        /// This method will create feature builder
        /// </summary>
        /// <param name="featureName"></param>
        /// <returns></returns>
        public static FeatureBuilder<TRequest, TResult> Switch(string featureName)
        {
            // Starts the on/off chain. SwitchMultiple and the two SwitchExperiment factories start
            // the variant and experiment chains, and each chain ends in one of the constructors
            // below.
            return new FeatureBuilder<TRequest, TResult>(featureName);
        }

        /// <summary>
        /// This method will create switch with multiple variant
        /// </summary>
        /// <param name="featureName"></param>
        /// <returns></returns>
        public static InitialFeatureVariantBuilder<TRequest, TResult> SwitchMultiple(string featureName)
        {
            return new InitialFeatureVariantBuilder<TRequest, TResult>(featureName);
        }

        /// <summary>
        /// This method will create experiment through flag, experiment should be in control with running state.
        /// </summary>
        /// <param name="featureName"></param>
        /// <returns></returns>
        public static FeatureExperimentBuilder<TRequest, TResult> SwitchExperiment(string featureName) => new FeatureExperimentBuilder<TRequest, TResult>(featureName);

        /// <summary>
        /// This method will create experiment through flag, experiment should be in control with running state.
        /// </summary>
        /// <param name="featureName"></param>
        /// <returns></returns>
        public static AsyncFeatureExperimentBuilder<TRequest, TResult> SwitchExperimentAsync(string featureName) => new AsyncFeatureExperimentBuilder<TRequest, TResult>(featureName);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="onAction"></param>
        public FeatureFlag(FeatureBuilder<TRequest, TResult> builder, Func<TRequest, TResult> onAction)
        : base(builder.OnExecution)
        {
            Name = builder.FeatureName;
            _configurationProvider = builder.ConfigurationProvider;
            _flagType = FeatureFlagType.OnOff;
            _onAction = onAction;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="onAction"></param>
        public FeatureFlag(FeatureOffBuilder<TRequest, TResult> builder, Func<TRequest, TResult> onAction)
        : base(builder.FeatureBuilder.OnExecution)
        {
            Name = builder.FeatureBuilder.FeatureName;
            _configurationProvider = builder.FeatureBuilder.ConfigurationProvider;
            _flagType = FeatureFlagType.OnOff;
            // The off action comes from the FeatureOffBuilder, while the on action is passed in
            // separately.
            _offAction = builder.OffAction;
            _onAction = onAction;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="defaultVariant"></param>
        public FeatureFlag(FeatureVariantBuilder<TRequest, TResult> builder, string defaultVariant)
       : base(builder.OnExecution)
        {
            Name = builder.FeatureName;
            _configurationProvider = builder.ConfigurationProvider;
            _flagType = FeatureFlagType.StringVariant;
            // Keeps the builder's view rather than a copy, so the lookups in SelectVariantAction
            // use whatever the builder's dictionary holds at call time.
            _variantActions = builder.Variants;
            _defaultVariant = defaultVariant;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="experimentBuilder"></param>
        public FeatureFlag(FeatureExperimentBuilder<TRequest, TResult> experimentBuilder)
        : base(experimentBuilder.OnExecution)
        {
            Name = experimentBuilder.FeatureName;
            _configurationProvider = experimentBuilder.ConfigurationProvider;
            _flagType = FeatureFlagType.Experiment;
            _experimentBuilder = experimentBuilder;
        }

        /// <summary>
        /// Execute method, setting default user context.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public TResult Execute(TRequest request) => Execute(request, UserContext.Default());

        /// <summary>
        /// Execute method
        /// </summary>
        /// <param name="request"></param>
        /// <param name="userContext"></param>
        /// <returns></returns>
        public TResult Execute(TRequest request, UserContext userContext)
        {
            // Each call gets a new context builder, so concurrent Execute calls on one flag never
            // share a recorded variant, timing or status.
            var flagContextBuilder = new FlagExecutionContext.Builder();
            flagContextBuilder.WithFlagName(Name).WithUserContext(userContext);

            // Each selector writes its decision, either the enabled state or the variant, into the
            // context builder before anything runs.
            var action = _flagType switch
            {
                FeatureFlagType.OnOff => SelectOnOffAction(userContext, flagContextBuilder),
                FeatureFlagType.StringVariant => SelectVariantAction(userContext, flagContextBuilder),
                FeatureFlagType.Experiment => SelectExperimentAction(userContext, flagContextBuilder),
                _ => null
            };

            // A null action returns default(TResult) without invoking the callback. This happens
            // for an on/off flag that is off and has no off action, or for an unknown flag type.
            if (action == null)
                return default;

            // Without a callback there is nothing to report, so the delegate runs directly and its
            // exceptions propagate unchanged.
            if (_onExecution == null)
                return action(request);

            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                var result = action(request);

                flagContextBuilder
                    .WithExecutionTimeInMs(stopwatch.ElapsedMilliseconds)
                    .WithSuccessfulStatus();
                _onExecution(flagContextBuilder.ToContext());

                return result;
            }
            catch (Exception ex)
            {
                // The elapsed time is recorded up to the failure. The callback sees the exception
                // before the bare throw rethrows it with its original stack trace.
                flagContextBuilder
                    .WithExecutionTimeInMs(stopwatch.ElapsedMilliseconds)
                    .WithException(ex);
                _onExecution(flagContextBuilder.ToContext());

                throw;
            }
        }

        /// <summary>
        /// Falls back to the default variant whenever the provider returns null or a key that is
        /// not in the dictionary. For example, with variants "a" and "b", default "a" and provider
        /// answer "c", it records and runs "a". The default key was checked to exist when the flag
        /// was built.
        /// </summary>
        private Func<TRequest, TResult> SelectVariantAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder)
        {
            var variant = _configurationProvider.GetVariant(Name, userContext);

            if (variant != null && _variantActions.ContainsKey(variant))
            {
                contextBuilder.WithVariant(variant);
                return _variantActions[variant];
            }
            else
            {
                contextBuilder.WithVariant(_defaultVariant);
                return _variantActions[_defaultVariant];
            }
        }

        /// <summary>
        /// The enabled result is recorded even when no action follows.
        /// </summary>
        private Func<TRequest, TResult> SelectOnOffAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder)
        {
            var enabled = _configurationProvider.IsEnabled(Name, userContext);
            contextBuilder.WithIsEnabled(enabled);
            if (enabled)
            {
                return _onAction;
            }
            else
            {
                if (_offAction == null)
                {
                    return null;
                }
                else
                {
                    return _offAction;
                }
            }
        }

        private Func<TRequest, TResult> SelectExperimentAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder)
        {
            // The provider's variant string is read as the experiment state.
            var state = _configurationProvider.GetVariant(Name, userContext);
            if (string.IsNullOrEmpty(state))
            {
                // For example, an enum member named Running becomes "running".
                state = _experimentBuilder.DefaultState.ToString().ToLower();
            }
            contextBuilder.WithVariant(state);


            // Matching is exact and lowercase, so "Running" from the provider falls into the off
            // branch. The confirming state passes the candidate as control, and the successful
            // state keeps only the candidate, in the Control slot.
            var config = state switch
            {
                "running" => ExperimentConfig<Func<TRequest, TResult>>.GetRunningConfig(_experimentBuilder.ControlAction, _experimentBuilder.CandidateAction),
                "confirming" => ExperimentConfig<Func<TRequest, TResult>>.GetConfirmingConfig(_experimentBuilder.CandidateAction, _experimentBuilder.ControlAction),
                "successful" => ExperimentConfig<Func<TRequest, TResult>>.GetSuccessfulConfig(_experimentBuilder.CandidateAction),
                _ => ExperimentConfig<Func<TRequest, TResult>>.GetOffConfig(_experimentBuilder.ControlAction)
            };

            // For disabled states (successful, off or unmatched) the Control delegate runs
            // directly. For running and confirming, the experiment provider builds the delegate
            // from the builder and the config.
            var action = !config.IsEnabled ? config.Control : _experimentBuilder.ExperimentProvider.GetExperimentAction(Name, _experimentBuilder, config);

            return action;
        }
    }
}
