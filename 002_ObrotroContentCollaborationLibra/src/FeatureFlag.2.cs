/*
 * Runs one of several configured delegates and returns its result, picking the delegate at call
 * time from a FeatureConfigurationProvider and the caller's UserContext. The static factories
 * start builders, and each constructor copies a finished builder's name, provider and callback and
 * fixes the flag type. Execute switches on that type to a Select method, which returns the
 * delegate and also records the choice in a FlagExecutionContext.Builder. When an execution
 * callback exists, Execute times the delegate and reports success or the exception.
 */
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.ExperimentBuilder;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.VariantBuilder;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Enums;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Experiments;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.NumericBuilder;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags
{
    /// <summary>
    /// Class that handles executing Feature Flags
    /// </summary>
    /// <typeparam name="TResult">The return type of the feature flags onAction, offAction, and action variants.</typeparam>
    public class FeatureFlag<TResult> : BaseFlag
    {
        /// <summary>
        /// Delegates for the on and off states of OnOff flags. A builder without an off branch
        /// leaves the off delegate null, which Execute treats as nothing to run.
        /// </summary>
        private Func<TResult> _onAction;
        private Func<TResult> _offAction;
        /// <summary>
        /// Map from variant name to delegate for StringVariant flags, taken from the variant
        /// builder.
        /// </summary>
        private ReadOnlyDictionary<string, Func<TResult>> _variantActions;

        private FeatureFlagType _flagType;
        /// <summary>
        /// Fallback key used when the provider returns null or a name absent from the variant map.
        /// It must itself be a key of that map.
        /// </summary>
        private string _defaultVariant;
        /// <summary>
        /// Handed to the provider's GetInt as its default value. The flag itself never substitutes
        /// it.
        /// </summary>
        private int _defaultNumeric;
        private FeatureExperimentBuilder<TResult> _experimentBuilder = null;

        /// <summary>
        /// Starts constructing a feature flag profile
        /// </summary>
        /// <param name="featureName">Feature name.</param>
        public static FeatureBuilder<TResult> Switch(string featureName)
        {
            return new FeatureBuilder<TResult>(featureName);
        }

        /// <summary>
        /// Starts constructing a feature flag which can have multiple values.
        /// Use this method with value providers that can provide multivariates such as string values.
        /// </summary>
        /// <param name="featureName">Feature name.</param>
        public static InitialFeatureVariantBuilder<TResult> SwitchMultiple(string featureName)
        {
            return new InitialFeatureVariantBuilder<TResult>(featureName);
        }

        /// <summary>
        /// Starts a feature flag that's controlled by an integer value.
        /// </summary>
        /// <param name="featureName">Feature name.</param>
        /// <returns><see cref="FeatureNumericBuilder{TResult}"/> for further configuration of the flag.</returns>
        public static FeatureNumericBuilder<TResult> Numeric(string featureName)
        {
            return new FeatureNumericBuilder<TResult>(featureName);
        }

        /// <summary>
        /// Starts constructing an experiment
        /// </summary>
        /// <param name="featureName">Feature name.</param>
        public static FeatureExperimentBuilder<TResult> SwitchExperiment(string featureName) => new FeatureExperimentBuilder<TResult>(featureName);

        /// <summary>
        /// Starts constructing a task-based experiment
        /// </summary>
        /// <param name="featureName">Feature name.</param>
        public static AsyncFeatureExperimentBuilder<TResult> SwitchExperimentAsync(string featureName) => new AsyncFeatureExperimentBuilder<TResult>(featureName);

        /// <summary>
        /// OnOff flag with only an on branch. The off delegate stays null, so an off answer makes
        /// Execute return default(TResult).
        /// </summary>
        public FeatureFlag(FeatureBuilder<TResult> builder, Func<TResult> onAction)
            : base(builder.OnExecution)
        {
            Name = builder.FeatureName;
            _configurationProvider = builder.ConfigurationProvider;
            _flagType = FeatureFlagType.OnOff;

            _onAction = onAction;
        }

        public FeatureFlag(FeatureOffBuilder<TResult> builder, Func<TResult> onAction)
            : base(builder.FeatureBuilder.OnExecution)
        {
            Name = builder.FeatureBuilder.FeatureName;
            _configurationProvider = builder.FeatureBuilder.ConfigurationProvider;
            _flagType = FeatureFlagType.OnOff;

            _offAction = builder.OffAction;
            _onAction = onAction;
        }

        /// <summary>
        /// The default variant is not checked against the map here. A missing key only surfaces
        /// when SelectRunVariant falls back to it.
        /// </summary>
        public FeatureFlag(FeatureVariantBuilder<TResult> variantBuilder, string defaultVariant)
            : base(variantBuilder.OnExecution)
        {
            Name = variantBuilder.FeatureName;
            _configurationProvider = variantBuilder.ConfigurationProvider;

            _flagType = FeatureFlagType.StringVariant;
            _variantActions = variantBuilder.Variants;
            _defaultVariant = defaultVariant;
        }

        /// <summary>
        /// Numeric flags need no delegates, because the provider's number is itself converted to
        /// TResult.
        /// </summary>
        public FeatureFlag(FeatureNumericBuilder<TResult> numericBuilder, int defaultNumeric)
           : base(numericBuilder.OnExecution)
        {
            Name = numericBuilder.FeatureName;
            _configurationProvider = numericBuilder.ConfigurationProvider;

            _flagType = FeatureFlagType.NumericVariant;
            _defaultNumeric = defaultNumeric;
        }

        public FeatureFlag(FeatureNumericBuilder numericBuilder, int defaultNumeric)
          : base(numericBuilder.OnExecution)
        {
            Name = numericBuilder.FeatureName;
            _configurationProvider = numericBuilder.ConfigurationProvider;

            _flagType = FeatureFlagType.NumericVariant;
            _defaultNumeric = defaultNumeric;
        }

        /// <summary>
        /// Experiment flags pass the builder's OnExecution callback to the base constructor too.
        /// </summary>
        public FeatureFlag(FeatureExperimentBuilder<TResult> experimentBuilder)
            : base(experimentBuilder.OnExecution)
        {
            Name = experimentBuilder.FeatureName;
            _configurationProvider = experimentBuilder.ConfigurationProvider;

            _flagType = FeatureFlagType.Experiment;
            _experimentBuilder = experimentBuilder;
        }

        /// <summary>
        /// Runs the flag against UserContext.Default(), an anonymous context with identifier
        /// "anon".
        /// </summary>
        public TResult Execute() => Execute(UserContext.Default());

        public TResult Execute(UserContext userContext)
        {
            //Extract Feature Action that needs to be performed
            var flagContextBuilder = new FlagExecutionContext.Builder();
            flagContextBuilder
                        .WithFlagName(Name)
                        .WithUserContext(userContext);
            // Stays null if the flag type matches no case or if the chosen branch has no delegate.
            Func<TResult> action = null;

            switch (_flagType)
            {
                case FeatureFlagType.OnOff:
                    action = SelectOnOffFeature(userContext, flagContextBuilder);
                    break;

                case FeatureFlagType.StringVariant:
                    action = SelectRunVariant(userContext, flagContextBuilder);
                    break;

                case FeatureFlagType.NumericVariant:
                    action = SelectNumericVariant(userContext, flagContextBuilder);
                    break;

                case FeatureFlagType.Experiment:
                    action = SelectExperimentAction(userContext, flagContextBuilder);
                    break;
            }

            // nothing to do, typically on/off toggles that do not have "off" feature
            if (action == null) return default;

            //Execute feature flag action
            if (_onExecution == null)
            {
                // Without a callback the delegate runs untimed and no FlagExecutionContext is
                // built, so its argument checks never run.
                var res = action();
                return res;
            }

            // Timing starts after selection, so provider lookups are not included in
            // ExecutionTimeInMs.
            var sw = Stopwatch.StartNew();
            try
            {
                var res = action();
                flagContextBuilder
                            .WithExecutionTimeInMs(sw.ElapsedMilliseconds)
                            .WithSuccessfulStatus();
                // The callback runs inside the try. If it throws, or if ToContext's validation
                // throws, the catch makes a second report carrying that exception.
                _onExecution((flagContextBuilder.ToContext()));

                return res;
            }
            catch (Exception ex)
            {
                flagContextBuilder
                            .WithExecutionTimeInMs(sw.ElapsedMilliseconds)
                            .WithException(ex);
                _onExecution((flagContextBuilder.ToContext()));

                // A bare throw keeps the original stack trace after the failure has been reported.
                throw; //Important. rethrow..
            }
        }

        /// <summary>
        /// Reads the number once, records it as the numeric variant and returns a closure over it
        /// rather than a configured delegate.
        /// </summary>
        private Func<TResult> SelectNumericVariant(UserContext userContext, FlagExecutionContext.Builder contextBuilder)
        {
            int number = _configurationProvider.GetInt(Name, _defaultNumeric, userContext);
            contextBuilder.WithNumericVariant(number);

            return () =>
            {
                // Example: 5 becomes "5" for string or 5L for long. An unsupported TResult makes
                // the conversion throw here, inside the action, so it is timed and reported like
                // any action failure.
                return (TResult)Convert.ChangeType(number, typeof(TResult));
            };
        }

        private Func<TResult> SelectRunVariant(UserContext userContext, FlagExecutionContext.Builder contextBuilder)
        {
            string variant = _configurationProvider.GetVariant(Name, userContext);

            // Example: the provider returns "blue" but the map holds only red and green, so the
            // default variant is recorded and run.
            if (variant != null && _variantActions.ContainsKey(variant))
            {
                contextBuilder.WithVariant(variant);
                return _variantActions[variant];
            }
            else
            {
                // If the default is not a map key, the indexer throws KeyNotFoundException during
                // selection, before timing starts, so no callback report is made.
                contextBuilder.WithVariant(_defaultVariant);
                return _variantActions[_defaultVariant];
            }
        }

        /// <summary>
        /// Records the provider's answer as IsEnabled and returns the on or off delegate as it is.
        /// The off delegate may be null.
        /// </summary>
        private Func<TResult> SelectOnOffFeature(UserContext userContext, FlagExecutionContext.Builder contextBuilder)
        {
            bool isOn = _configurationProvider.IsEnabled(Name, userContext);
            contextBuilder.WithIsEnabled(isOn);
            if (isOn)
            {
                return _onAction;
            }

            return _offAction;
        }

        /// <summary>
        /// Maps the provider's state string to an ExperimentConfig. It then either asks the
        /// experiment provider for the delegate or uses the control delegate directly.
        /// </summary>
        private Func<TResult> SelectExperimentAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder)
        {
            string experimentState = _configurationProvider.GetVariant(Name, userContext);
            // A null or empty state falls back to the builder's DefaultState, lowercased so its
            // enum name can match the lowercase labels below.
            if (string.IsNullOrEmpty(experimentState))
            {
                // use the experiment's default state
                experimentState = _experimentBuilder.DefaultState.ToString().ToLower();
            }

            contextBuilder.WithVariant(experimentState);

            ExperimentConfig<Func<TResult>> experimentConfig;

            // Matching is case sensitive, so "Running" from the provider falls to the default
            // branch and is treated as off.
            switch (experimentState)
            {
                case "running":
                    // Running passes control first and candidate second. Confirming below passes
                    // them in the opposite order.
                    experimentConfig = ExperimentConfig<Func<TResult>>.GetRunningConfig(_experimentBuilder.ControlAction, _experimentBuilder.CandidateAction);
                    break;
                case "confirming":
                    experimentConfig = ExperimentConfig<Func<TResult>>.GetConfirmingConfig(_experimentBuilder.CandidateAction, _experimentBuilder.ControlAction);
                    break;
                case "successful":
                    experimentConfig = ExperimentConfig<Func<TResult>>.GetSuccessfulConfig(_experimentBuilder.CandidateAction);
                    break;
                default: // Off
                    experimentConfig = ExperimentConfig<Func<TResult>>.GetOffConfig(_experimentBuilder.ControlAction);
                    break;
            }

            // When the config is enabled, the experiment provider returns the delegate to run,
            // given the flag name, builder and config. Otherwise only Control is used.
            var action = experimentConfig.IsEnabled
                ? _experimentBuilder.ExperimentProvider.GetExperimentAction<TResult>(Name, _experimentBuilder, experimentConfig)
                : experimentConfig.Control;

            return action;
        }
    }
}
