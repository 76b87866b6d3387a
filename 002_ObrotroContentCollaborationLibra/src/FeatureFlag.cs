/*
 * Void counterpart of the generic flag. It runs one configured Action, chosen at call time from a
 * FeatureConfigurationProvider and the caller's UserContext, and returns nothing. The constructors
 * copy a builder's name, provider and callback and set the flag type, while the static factories
 * at the end start those builders. Execute switches on the type to a Select method, which returns
 * the Action and records the choice in a FlagExecutionContext.Builder. It then runs the Action,
 * timed and reported when an execution callback exists.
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
    public class FeatureFlag : BaseFlag
    {
        private Action _onAction;
        private Action _offAction;
        private ReadOnlyDictionary<string, Action> _variantActions;

        /// <summary>
        /// Initialized to OnOff so the two toggle constructors need not set it. The variant and
        /// experiment constructors overwrite it.
        /// </summary>
        private FeatureFlagType _flagType = FeatureFlagType.OnOff;
        private string _defaultVariant;
        private FeatureExperimentBuilder _experimentBuilder = null;

        /// <summary>
        /// Toggle without an off branch. When the provider says off, Execute finds a null action
        /// and returns without doing anything.
        /// </summary>
        public FeatureFlag(FeatureBuilder builder, Action onAction)
            : base(builder.OnExecution)
        {
            Name = builder.FeatureName;
            _configurationProvider = builder.ConfigurationProvider;

            _onAction = onAction;
        }

        public FeatureFlag(FeatureOffBuilder builder, Action onAction)
            : base(builder.FeatureBuilder.OnExecution)
        {
            Name = builder.FeatureBuilder.FeatureName;
            _configurationProvider = builder.FeatureBuilder.ConfigurationProvider;

            _offAction = builder.OffAction;
            _onAction = onAction;
        }

        /// <summary>
        /// The default variant must be a key of the builder's map, since the indexer looks it up
        /// whenever the provider's answer does not match.
        /// </summary>
        public FeatureFlag(FeatureVariantBuilder variantBuilder, string defaultVariant)
            : base(variantBuilder.OnExecution)
        {
            Name = variantBuilder.FeatureName;
            _configurationProvider = variantBuilder.ConfigurationProvider;

            _flagType = FeatureFlagType.StringVariant;
            _variantActions = variantBuilder.Variants;
            _defaultVariant = defaultVariant;
        }

        /// <summary>
        /// Experiment flags pass the builder's OnExecution callback to the base constructor too.
        /// </summary>
        public FeatureFlag(FeatureExperimentBuilder experimentBuilder)
            : base(experimentBuilder.OnExecution)
        {
            Name = experimentBuilder.FeatureName;
            _configurationProvider = experimentBuilder.ConfigurationProvider;

            _flagType = FeatureFlagType.Experiment;
            _experimentBuilder = experimentBuilder;
        }

        /// <summary>
        /// Uses UserContext.Default(), an anonymous context whose identifier is "anon".
        /// </summary>
        public void Execute() => Execute(UserContext.Default());

        public void Execute(UserContext userContext)
        {
            //Extract Feature Action that needs to be performed
            var flagContextBuilder = new FlagExecutionContext.Builder();
            flagContextBuilder
                         .WithFlagName(Name)
                         .WithUserContext(userContext);
            Action action = null;

            // Only OnOff, StringVariant and Experiment are matched. Any other flag type leaves
            // action null, and Execute returns without running anything.
            switch (_flagType)
            {
                case FeatureFlagType.OnOff:
                    action = SelectOnOffAction(userContext, flagContextBuilder);
                    break;

                case FeatureFlagType.StringVariant:
                    action = SelectVariantAction(userContext, flagContextBuilder);
                    break;
                case FeatureFlagType.Experiment:
                    action = SelectExperimentAction(userContext, flagContextBuilder);
                    break;
            }

            // nothing to do, typically on/off toggles that do not have "off" feature
            if (action == null) return;

            //Execute feature flag action
            if (_onExecution == null)
            {
                // With no callback nothing is timed and no FlagExecutionContext is created.
                action();
                return;
            }

            // Started after selection, so only the Action's own run is measured in milliseconds.
            var sw = Stopwatch.StartNew();
            try
            {
                action();
                flagContextBuilder.WithExecutionTimeInMs(sw.ElapsedMilliseconds).WithSuccessfulStatus();
                // This runs inside the try. If the callback or ToContext's argument checks throw,
                // the catch reports again with that exception and rethrows it.
                _onExecution((flagContextBuilder.ToContext()));
            }
            catch (Exception ex)
            {
                flagContextBuilder.WithExecutionTimeInMs(sw.ElapsedMilliseconds).WithException(ex);
                _onExecution((flagContextBuilder.ToContext()));
                // Rethrows the original exception after the callback has seen it, keeping its
                // stack trace.
                throw;
            }
        }

        private Action SelectVariantAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder)
        {
            string variant = _configurationProvider.GetVariant(Name, userContext);

            // The null check comes first because a dictionary lookup with a null key throws
            // ArgumentNullException.
            if (variant != null && _variantActions.ContainsKey(variant))
            {
                contextBuilder.WithVariant(variant);
                return _variantActions[variant];
            }
            else
            {
                // Unknown or missing variants are recorded as the default, so the recorded variant
                // is always the one whose Action is returned.
                contextBuilder.WithVariant(_defaultVariant);
                return _variantActions[_defaultVariant];
            }
        }

        /// <summary>
        /// Records the provider's boolean as IsEnabled, which clears any variant in the context
        /// builder, and returns the matching delegate.
        /// </summary>
        private Action SelectOnOffAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder)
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
        /// Turns the provider's experiment state into an ExperimentConfig over the builder's
        /// control and candidate Actions. It then runs the experiment provider's Action when the
        /// config is enabled, and the control otherwise.
        /// </summary>
        private Action SelectExperimentAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder)
        {
            string experimentState = _configurationProvider.GetVariant(Name, userContext);
            // A null or empty state uses the builder's DefaultState, lowercased so it can match
            // the lowercase labels.
            if (string.IsNullOrEmpty(experimentState))
            {
                // use the experiment's default state
                experimentState = _experimentBuilder.DefaultState.ToString().ToLower();
            }

            contextBuilder.WithVariant(experimentState);

            ExperimentConfig<Action> experimentConfig;

            // Labels are compared case sensitively. For example, "Confirming" or "off" both reach
            // the default branch and yield the off config with the control Action.
            switch (experimentState)
            {
                case "running":
                    experimentConfig = ExperimentConfig<Action>.GetRunningConfig(_experimentBuilder.ControlAction, _experimentBuilder.CandidateAction);
                    break;
                case "confirming":
                    // Confirming passes candidate first and control second, the reverse of the
                    // running case.
                    experimentConfig = ExperimentConfig<Action>.GetConfirmingConfig(_experimentBuilder.CandidateAction, _experimentBuilder.ControlAction);
                    break;
                case "successful":
                    experimentConfig = ExperimentConfig<Action>.GetSuccessfulConfig(_experimentBuilder.CandidateAction);
                    break;
                default: // Off
                    experimentConfig = ExperimentConfig<Action>.GetOffConfig(_experimentBuilder.ControlAction);
                    break;
            }

            // The experiment provider gets the flag name, the builder and the config, and returns
            // the Action to run. A disabled config skips it and uses Control.
            var action = experimentConfig.IsEnabled
                ? _experimentBuilder.ExperimentProvider.GetExperimentAction(Name, _experimentBuilder, experimentConfig)
                : experimentConfig.Control;

            return action;
        }

        /// <summary>
        /// Starts constructing a feature flag profile
        /// </summary>
        /// <param name="featureName">Feature name.</param>
        public static FeatureBuilder Switch(string featureName)
        {
            return new FeatureBuilder(featureName);
        }

        /// <summary>
        /// Starts constructing a feature flag which can have multiple values.
        /// Use this method with value providers that can provide multivariates such as string values.
        /// </summary>
        /// <param name="featureName">Feature name.</param>
        public static InitialFeatureVariantBuilder SwitchMultiple(string featureName)
        {
            return new InitialFeatureVariantBuilder(featureName);
        }

        /// <summary>
        /// Starts a feature flag that's controlled by an integer value.
        /// </summary>
        /// <param name="featureName">Feature name.</param>
        /// <returns><see cref="FeatureNumericBuilder"/> for further configuration of the flag.</returns>
        public static FeatureNumericBuilder Numeric(string featureName)
        {
            return new FeatureNumericBuilder(featureName);
        }

        /// <summary>
        /// Starts constructing an experiment
        /// </summary>
        /// <param name="featureName">Feature name.</param>
        public static FeatureExperimentBuilder SwitchExperiment(string featureName) => new FeatureExperimentBuilder(featureName);

        /// <summary>
        /// Starts constructing a task-based experiment
        /// </summary>
        /// <param name="featureName">Feature name.</param>
        public static AsyncFeatureExperimentBuilder SwitchExperimentAsync(string featureName) => new AsyncFeatureExperimentBuilder(featureName);
    }
}
