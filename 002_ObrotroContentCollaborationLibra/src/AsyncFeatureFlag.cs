/*
 * Runs one of several asynchronous delegates per call, picked from a configuration provider's
 * answer, in three parallel classes that differ only in delegate shape: no result, a result, or a
 * request and a result. Each constructor fixes the flag's kind, name, provider and optional
 * execution hook from the builder it is given. ExecuteAsync builds a fresh execution context, lets
 * the matching selector choose an on/off action, a named variant or an experiment action, and then
 * awaits it. When a hook is set, the elapsed time and the success or exception are reported
 * through it after the action finishes.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.VariantBuilder;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Enums;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.ExperimentBuilder;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Experiments;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags {
    /// <summary>
    /// Flag whose actions take no input and return a plain Task; each constructor fills only the
    /// fields its flag kind reads, and leaves the rest null.
    /// </summary>
    public class AsyncFeatureFlag : BaseFlag {

        /// <summary>
        /// Set by both on/off constructors and returned whenever the provider reports the feature
        /// enabled.
        /// </summary>
        private Func<Task> _onAction;
        /// <summary>
        /// Only the off-builder constructor sets this, so a flag built straight from FeatureBuilder
        /// keeps it null and does nothing when disabled.
        /// </summary>
        private Func<Task> _offAction;
        /// <summary>
        /// Looked up with ContainsKey and the indexer, so key matching follows whatever comparer
        /// the builder's dictionary uses.
        /// </summary>
        private ReadOnlyDictionary<string, Func<Task>> _variantActions;
        /// <summary>
        /// Assigned once in the constructor and read by the switch in ExecuteAsync to choose the
        /// selector.
        /// </summary>
        private FeatureFlagType _flagType;
        /// <summary>
        /// Must be a key of _variantActions: the fallback lookup uses the indexer, which throws
        /// KeyNotFoundException for a missing key.
        /// </summary>
        private string _defaultVariant;
        /// <summary>
        /// Kept as a reference so the control and candidate actions, default state and experiment
        /// provider are read from the builder at each execution.
        /// </summary>
        private AsyncFeatureExperimentBuilder _experimentBuilder;

        /// <summary>
        /// On-only flag: when the provider says disabled, no action is selected and ExecuteAsync
        /// returns without calling the hook.
        /// </summary>
        public AsyncFeatureFlag(FeatureBuilder builder, Func<Task> onAction) : base(builder.OnExecution) {
            Name = builder.FeatureName;
            _configurationProvider = builder.ConfigurationProvider;
            _flagType = FeatureFlagType.OnOff;
            _onAction = onAction;
        }

        public AsyncFeatureFlag(AsyncFeatureOffBuilder builder, Func<Task> onAction) : base(builder.FeatureBuilder.OnExecution) {
            Name = builder.FeatureBuilder.FeatureName;
            _configurationProvider = builder.FeatureBuilder.ConfigurationProvider;
            _flagType = FeatureFlagType.OnOff;
            _offAction = builder.OffAction;
            _onAction = onAction;
        }

        /// <summary>
        /// The default variant runs when the provider returns null or a key the builder never
        /// registered.
        /// </summary>
        public AsyncFeatureFlag(AsyncFeatureVariantBuilder variantBuilder, string defaultVariant) : base(variantBuilder.OnExecution) {
            Name = variantBuilder.FeatureName;
            _configurationProvider = variantBuilder.ConfigurationProvider;
            _flagType = FeatureFlagType.StringVariant;
            _variantActions = variantBuilder.Variants;
            _defaultVariant = defaultVariant;
        }

        /// <summary>
        /// Experiment flags pass the builder's hook to the base class, so their runs are timed and
        /// reported like the others.
        /// </summary>
        public AsyncFeatureFlag(AsyncFeatureExperimentBuilder experimentBuilder) : base(experimentBuilder.OnExecution) {
            // No actions are copied here; SelectExperimentAction pulls them from the builder on
            // every call.
            Name = experimentBuilder.FeatureName;
            _configurationProvider = experimentBuilder.ConfigurationProvider;
            _flagType = FeatureFlagType.Experiment;
            _experimentBuilder = experimentBuilder;
        }

        public Task ExecuteAsync() => ExecuteAsync(UserContext.Default());

        /// <summary>
        /// A new context builder is made per call, so concurrent executions of the same flag never
        /// share telemetry state.
        /// </summary>
        public async Task ExecuteAsync(UserContext userContext) {
            var contextBuilder = new FlagExecutionContext.Builder();
            contextBuilder.WithFlagName(Name).WithUserContext(userContext);
            Func<Task> action;

            // The constructors assign only these three kinds, so the default arm is a fallback
            // that yields no action.
            switch (_flagType) {
                case FeatureFlagType.OnOff:
                    action = SelectOnOffAction(userContext, contextBuilder);
                    break;

                case FeatureFlagType.StringVariant:
                    action = SelectVariantAction(userContext, contextBuilder);
                    break;

                case FeatureFlagType.Experiment:
                    action = SelectExperimentAction(userContext, contextBuilder);
                    break;

                default:
                    action = null;
                    break;
            }

            // action is null when OnOff flag selects off and off action is not provided
            // no need to log execution
            if (action == null) return;

            // skip stopwatch for performance if hook is not configured
            if (_onExecution == null) {
                // Without a hook the action runs untimed, and its exceptions reach the caller
                // unchanged.
                await action().ConfigureAwait(false);
                return;
            }

            // Timing starts after selection, so the reported milliseconds cover only the awaited
            // action: a 5 ms provider lookup followed by a 40 ms action reports about 40.
            var sw = Stopwatch.StartNew();
            try {
                await action().ConfigureAwait(false);
                // Because of ConfigureAwait(false), the hook may run on a thread-pool thread
                // rather than the caller's synchronization context.
                contextBuilder.WithExecutionTimeInMs(sw.ElapsedMilliseconds).WithSuccessfulStatus();
                _onExecution(contextBuilder.ToContext());
            }
            catch (Exception ex) {
                // The failure is reported with the time up to the throw, then the bare throw
                // rethrows the original exception with its stack trace intact.
                contextBuilder.WithExecutionTimeInMs(sw.ElapsedMilliseconds).WithException(ex);
                _onExecution(contextBuilder.ToContext());
                throw;
            }
        }

        /// <summary>
        /// With keys {"blue", "green"}, a provider answer of "blue" records and runs blue; an
        /// answer of null or "red" records and runs the default, so telemetry shows the variant
        /// that actually ran.
        /// </summary>
        private Func<Task> SelectVariantAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder) {
            var selectedVariant = _configurationProvider.GetVariant(Name, userContext);
            if (selectedVariant != null && _variantActions.ContainsKey(selectedVariant)) {
                contextBuilder.WithVariant(selectedVariant);
                return _variantActions[selectedVariant];
            }

            // if feature flag provider returns a wrong variant key, execute default
            contextBuilder.WithVariant(_defaultVariant);
            return _variantActions[_defaultVariant];
        }

        private Func<Task> SelectOnOffAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder) {
            // The enabled state goes into the context before choosing, so a reported run shows
            // which branch executed.
            var isEnabled = _configurationProvider.IsEnabled(Name, userContext);
            contextBuilder.WithIsEnabled(isEnabled);

            if (isEnabled) return _onAction;

            // if OnOff flag is off and off action does not exist, execute nothing (null) and return
            if (_offAction == null) return null;

            return _offAction;
        }

        /// <summary>
        /// Experiment selection: the provider's variant string is the experiment state. Case labels
        /// are lowercase and matched exactly, so "Running" or any unknown string falls to the
        /// default arm and runs only the control action.
        /// </summary>
        private Func<Task> SelectExperimentAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder) {
            var state = _configurationProvider.GetVariant(Name, userContext);

            // if valid state doesn't exist in userContext, set exeriment to default execution type
            if (string.IsNullOrEmpty(state)) {
                // Lowercasing the enum name lets the default state match the lowercase labels; a
                // name that lowercases to none of them ends in the off configuration.
                state = _experimentBuilder.DefaultState.ToString().ToLower();
            }

            // set state in flag execution context for telemetry in various experiment states
            contextBuilder.WithVariant(state);

            // get experiment configuration
            ExperimentConfig<Func<Task>> experimentConfig;
            // The recorded variant is the string before matching, so an unrecognised state is
            // reported as given even though the control runs.
            switch (state) {
                case "running":
                    experimentConfig = ExperimentConfig<Func<Task>>.GetRunningConfig(
                    _experimentBuilder.ControlAction, _experimentBuilder.CandidateAction);
                    break;
                case "confirming":
                    // Argument order is reversed from the running case: candidate first, control
                    // second.
                    experimentConfig = ExperimentConfig<Func<Task>>.GetConfirmingConfig(
                    _experimentBuilder.CandidateAction, _experimentBuilder.ControlAction);
                    break;
                case "successful":
                    experimentConfig = ExperimentConfig<Func<Task>>.GetSuccessfulConfig(_experimentBuilder.CandidateAction);
                    break;
                default:
                    experimentConfig = ExperimentConfig<Func<Task>>.GetOffConfig(_experimentBuilder.ControlAction);
                    break;
            }

            // Only an enabled configuration goes through the experiment provider, which gets the
            // name, builder and config and returns the delegate to run; otherwise the config's
            // Control delegate is used directly.
            var action = experimentConfig.IsEnabled ?
                _experimentBuilder.ExperimentProvider.GetExperimentActionAsync(Name, _experimentBuilder, experimentConfig) :
                experimentConfig.Control;

            return action;
        }
    }

    /// <summary>
    /// Same selection and reporting as the no-result flag, but every action takes a request and
    /// yields a result.
    /// </summary>
    public class AsyncFeatureFlag<TRequest, TResult> : BaseFlag {

        private Func<TRequest, Task<TResult>> _onAction;
        private Func<TRequest, Task<TResult>> _offAction;
        /// <summary>
        /// Variant delegates share one signature, so any variant can serve the same request.
        /// </summary>
        private ReadOnlyDictionary<string, Func<TRequest, Task<TResult>>> _variantActions;
        private FeatureFlagType _flagType;
        private string _defaultVariant;
        private AsyncFeatureExperimentBuilder<TRequest, TResult> _experimentBuilder;

        public AsyncFeatureFlag(FeatureBuilder<TRequest, TResult> builder, Func<TRequest, Task<TResult>> onAction)
            : base(builder.OnExecution) {
            Name = builder.FeatureName;
            _configurationProvider = builder.ConfigurationProvider;
            _flagType = FeatureFlagType.OnOff;
            _onAction = onAction;
        }

        public AsyncFeatureFlag(AsyncFeatureOffBuilder<TRequest, TResult> builder, Func<TRequest, Task<TResult>> onAction)
            : base(builder.FeatureBuilder.OnExecution) {
            Name = builder.FeatureBuilder.FeatureName;
            _configurationProvider = builder.FeatureBuilder.ConfigurationProvider;
            _flagType = FeatureFlagType.OnOff;
            _offAction = builder.OffAction;
            _onAction = onAction;
        }

        public AsyncFeatureFlag(AsyncFeatureVariantBuilder<TRequest, TResult> builder, string defaultVariant)
            : base(builder.OnExecution) {
            Name = builder.FeatureName;
            _configurationProvider = builder.ConfigurationProvider;
            _flagType = FeatureFlagType.StringVariant;
            _variantActions = builder.Variants;
            _defaultVariant = defaultVariant;
        }

        public AsyncFeatureFlag(AsyncFeatureExperimentBuilder<TRequest, TResult> experimentBuilder)
            : base(experimentBuilder.OnExecution) {
            Name = experimentBuilder.FeatureName;
            _configurationProvider = experimentBuilder.ConfigurationProvider;
            _flagType = FeatureFlagType.Experiment;
            _experimentBuilder = experimentBuilder;
        }

        /// <summary>
        /// Runs with UserContext.Default() when the caller supplies no context.
        /// </summary>
        public Task<TResult> ExecuteAsync(TRequest request) => ExecuteAsync(request, UserContext.Default());

        /// <summary>
        /// The request is passed only when the chosen action is invoked; selection depends on the
        /// user context alone, never on the request.
        /// </summary>
        public async Task<TResult> ExecuteAsync(TRequest request, UserContext userContext) {
            var contextBuilder = new FlagExecutionContext.Builder();
            contextBuilder.WithFlagName(Name).WithUserContext(userContext);
            Func<TRequest, Task<TResult>> action;

            switch (_flagType) {
                case FeatureFlagType.OnOff:
                    action = SelectOnOffAction(userContext, contextBuilder);
                    break;

                case FeatureFlagType.StringVariant:
                    action = SelectVariantAction(userContext, contextBuilder);
                    break;

                case FeatureFlagType.Experiment:
                    action = SelectExperimentAction(userContext, contextBuilder);
                    break;

                default:
                    action = null;
                    break;
            }

            // A disabled flag with no off action returns default(TResult), which is null for
            // reference types and 0 for int, so it cannot be told apart from a real result of that
            // value.
            if (action == null) return default(TResult);

            // skip stopwatch for performance if hook is not configured
            if (_onExecution == null) return await action(request).ConfigureAwait(false);

            var sw = Stopwatch.StartNew();
            try {
                var result = await action(request).ConfigureAwait(false);
                contextBuilder.WithExecutionTimeInMs(sw.ElapsedMilliseconds).WithSuccessfulStatus();
                _onExecution(contextBuilder.ToContext());
                // The result is handed back only after the hook has been called.
                return result;
            }
            catch (Exception ex) {
                contextBuilder.WithExecutionTimeInMs(sw.ElapsedMilliseconds).WithException(ex);
                _onExecution(contextBuilder.ToContext());
                throw;
            }
        }

        private Func<TRequest, Task<TResult>> SelectVariantAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder) {
            var selectedVariant = _configurationProvider.GetVariant(Name, userContext);
            if (selectedVariant != null && _variantActions.ContainsKey(selectedVariant)) {
                contextBuilder.WithVariant(selectedVariant);
                return _variantActions[selectedVariant];
            }

            // if feature flag provider returns a wrong variant key, execute default
            contextBuilder.WithVariant(_defaultVariant);
            // Same fallback rule: _defaultVariant has to exist in the dictionary, or this indexer
            // throws.
            return _variantActions[_defaultVariant];
        }

        private Func<TRequest, Task<TResult>> SelectOnOffAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder) {
            var isEnabled = _configurationProvider.IsEnabled(Name, userContext);
            contextBuilder.WithIsEnabled(isEnabled);

            // The else is redundant after the return but keeps the three outcomes visible: on
            // action, no action, off action.
            if (isEnabled) return _onAction;
            else if (_offAction == null) return null;

            return _offAction;
        }


        /// <summary>
        /// Same state matching as the no-result flag; the provider's returned delegate has the
        /// request-taking signature.
        /// </summary>
        private Func<TRequest, Task<TResult>> SelectExperimentAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder) {
            var state = _configurationProvider.GetVariant(Name, userContext);

            // if valid state doesn't exist in userContext, set exeriment to default execution type
            if (string.IsNullOrEmpty(state)) {
                state = _experimentBuilder.DefaultState.ToString().ToLower();
            }

            // set state in flag execution context for telemetry in various experiment states
            contextBuilder.WithVariant(state);

            // get experiment configuration
            ExperimentConfig<Func<TRequest, Task<TResult>>> experimentConfig;
            switch (state) {
                case "running":
                    // Running passes control first, then candidate.
                    experimentConfig = ExperimentConfig<Func<TRequest, Task<TResult>>>.GetRunningConfig(
                    _experimentBuilder.ControlAction, _experimentBuilder.CandidateAction);
                    break;
                case "confirming":
                    experimentConfig = ExperimentConfig<Func<TRequest, Task<TResult>>>.GetConfirmingConfig(
                    _experimentBuilder.CandidateAction, _experimentBuilder.ControlAction);
                    break;
                case "successful":
                    experimentConfig = ExperimentConfig<Func<TRequest, Task<TResult>>>.GetSuccessfulConfig(_experimentBuilder.CandidateAction);
                    break;
                default:
                    experimentConfig = ExperimentConfig<Func<TRequest, Task<TResult>>>.GetOffConfig(_experimentBuilder.ControlAction);
                    break;
            }

            // An enabled config defers to the experiment provider; a disabled one runs the control
            // for every request.
            var action = experimentConfig.IsEnabled ?
                _experimentBuilder.ExperimentProvider.GetExperimentActionAsync(Name, _experimentBuilder, experimentConfig) :
                experimentConfig.Control;

            return action;
        }
    }

    /// <summary>
    /// Flag with no request whose actions each produce a TResult; otherwise the same flow as the
    /// other two classes.
    /// </summary>
    public class AsyncFeatureFlag<TResult> : BaseFlag {

        private Func<Task<TResult>> _onAction;
        private Func<Task<TResult>> _offAction;
        private ReadOnlyDictionary<string, Func<Task<TResult>>> _variantActions;
        private FeatureFlagType _flagType;
        private string _defaultVariant;
        private AsyncFeatureExperimentBuilder<TResult> _experimentBuilder;

        public AsyncFeatureFlag(FeatureBuilder<TResult> builder, Func<Task<TResult>> onAction)
            : base(builder.OnExecution) {
            Name = builder.FeatureName;
            _configurationProvider = builder.ConfigurationProvider;
            _flagType = FeatureFlagType.OnOff;
            _onAction = onAction;
        }

        public AsyncFeatureFlag(AsyncFeatureOffBuilder<TResult> builder, Func<Task<TResult>> onAction)
            : base(builder.FeatureBuilder.OnExecution) {
            Name = builder.FeatureBuilder.FeatureName;
            _configurationProvider = builder.FeatureBuilder.ConfigurationProvider;
            _flagType = FeatureFlagType.OnOff;
            _offAction = builder.OffAction;
            _onAction = onAction;
        }

        public AsyncFeatureFlag(AsyncFeatureVariantBuilder<TResult> variantBuilder, string defaultVariant)
            : base(variantBuilder.OnExecution) {
            Name = variantBuilder.FeatureName;
            _configurationProvider = variantBuilder.ConfigurationProvider;
            _flagType = FeatureFlagType.StringVariant;
            _variantActions = variantBuilder.Variants;
            _defaultVariant = defaultVariant;
        }

        public AsyncFeatureFlag(AsyncFeatureExperimentBuilder<TResult> experimentBuilder)
            : base(experimentBuilder.OnExecution) {
            Name = experimentBuilder.FeatureName;
            _configurationProvider = experimentBuilder.ConfigurationProvider;
            _flagType = FeatureFlagType.Experiment;
            _experimentBuilder = experimentBuilder;
        }

        /// <summary>
        /// Runs with UserContext.Default() when no context is given.
        /// </summary>
        public Task<TResult> ExecuteAsync() => ExecuteAsync(UserContext.Default());

        public async Task<TResult> ExecuteAsync(UserContext userContext) {
            var contextBuilder = new FlagExecutionContext.Builder();
            contextBuilder.WithFlagName(Name).WithUserContext(userContext);
            Func<Task<TResult>> action;

            switch (_flagType) {
                case FeatureFlagType.OnOff:
                    action = SelectOnOffAction(userContext, contextBuilder);
                    break;

                case FeatureFlagType.StringVariant:
                    action = SelectVariantAction(userContext, contextBuilder);
                    break;

                case FeatureFlagType.Experiment:
                    action = SelectExperimentAction(userContext, contextBuilder);
                    break;

                default:
                    action = null;
                    break;
            }

            // No action selected means no hook call and a default(TResult) result, such as null or
            // 0.
            if (action == null) return default(TResult);

            // skip stopwatch for performance if hook is not configured
            if (_onExecution == null) return await action().ConfigureAwait(false);

            var sw = Stopwatch.StartNew();
            try {
                var result = await action().ConfigureAwait(false);
                contextBuilder.WithExecutionTimeInMs(sw.ElapsedMilliseconds).WithSuccessfulStatus();
                _onExecution(contextBuilder.ToContext());
                // The awaited result passes through unchanged once the success has been reported.
                return result;
            }
            catch (Exception ex) {
                contextBuilder.WithExecutionTimeInMs(sw.ElapsedMilliseconds).WithException(ex);
                _onExecution(contextBuilder.ToContext());
                throw;
            }
        }

        private Func<Task<TResult>> SelectVariantAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder) {
            var selectedVariant = _configurationProvider.GetVariant(Name, userContext);
            if (selectedVariant != null && _variantActions.ContainsKey(selectedVariant)) {
                contextBuilder.WithVariant(selectedVariant);
                return _variantActions[selectedVariant];
            }

            // if feature flag provider returns a wrong variant key, execute default
            contextBuilder.WithVariant(_defaultVariant);
            // Falls back to the default variant, which must be a registered key.
            return _variantActions[_defaultVariant];
        }

        private Func<Task<TResult>> SelectOnOffAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder) {
            var isEnabled = _configurationProvider.IsEnabled(Name, userContext);
            contextBuilder.WithIsEnabled(isEnabled);

            if (isEnabled) return _onAction;
            else if (_offAction == null) return null;

            return _offAction;
        }

        private Func<Task<TResult>> SelectExperimentAction(UserContext userContext, FlagExecutionContext.Builder contextBuilder) {
            var state = _configurationProvider.GetVariant(Name, userContext);

            // if valid state doesn't exist in userContext, set exeriment to default execution type
            if (string.IsNullOrEmpty(state)) {
                // An empty or missing state becomes the builder's default state name in lowercase,
                // so it can match the labels below.
                state = _experimentBuilder.DefaultState.ToString().ToLower();
            }

            // set state in flag execution context for telemetry in various experiment states
            contextBuilder.WithVariant(state);

            // get experiment configuration
            ExperimentConfig<Func<Task<TResult>>> experimentConfig;
            switch (state) {
                case "running":
                    experimentConfig = ExperimentConfig<Func<Task<TResult>>>.GetRunningConfig(
                    _experimentBuilder.ControlAction, _experimentBuilder.CandidateAction);
                    break;
                case "confirming":
                    experimentConfig = ExperimentConfig<Func<Task<TResult>>>.GetConfirmingConfig(
                    _experimentBuilder.CandidateAction, _experimentBuilder.ControlAction);
                    break;
                case "successful":
                    experimentConfig = ExperimentConfig<Func<Task<TResult>>>.GetSuccessfulConfig(_experimentBuilder.CandidateAction);
                    break;
                default:
                    experimentConfig = ExperimentConfig<Func<Task<TResult>>>.GetOffConfig(_experimentBuilder.ControlAction);
                    break;
            }

            // The delegate returned here is the one ExecuteAsync invokes and times.
            var action = experimentConfig.IsEnabled ?
                _experimentBuilder.ExperimentProvider.GetExperimentActionAsync(Name, _experimentBuilder, experimentConfig) :
                experimentConfig.Control;

            return action;
        }
    }
}
