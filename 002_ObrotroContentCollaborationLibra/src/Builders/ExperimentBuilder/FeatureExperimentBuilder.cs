/*
 * Builds synchronous control-versus-candidate experiment flags through chained calls.
 * FeatureExperimentBuilder runs plain Actions, FeatureExperimentBuilder<TResult> runs
 * Func<TResult> and FeatureExperimentBuilder<TRequest, TResult> runs Func<TRequest, TResult>. All
 * three keep their settings in BaseFeatureExperimentBuilder properties. Assigning the control,
 * candidate, match, experiment provider or cleaner a second time throws, whereas default state,
 * execution callback, configuration provider and result publisher can be reassigned. Build
 * supplies DefaultMatch when needed, validates the required settings and passes the builder to a
 * FeatureFlag constructor.
 */
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.ExperimentBuilder.Internal;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Experiments;
using System;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.ExperimentBuilder
{
    /// <summary>
    /// TMatch is bool here, so any match function, default or custom, receives two bool values.
    /// </summary>
    public class FeatureExperimentBuilder : BaseFeatureExperimentBuilder<Action, bool>
    {
        public FeatureExperimentBuilder(string featureName)
            : base(featureName)
        {
        }

        public FeatureExperimentBuilder TryCandidate(Action candidate)
        {
            // Throws ArgumentException when a candidate is already stored. Storing null counts as
            // not configured, and Build rejects it later.
            FeatureExperimentBuildValidator.MultipleValidation(CandidateAction, nameof(TryCandidate));

            CandidateAction = candidate;
            return this;
        }

        public FeatureExperimentBuilder UseControl(Action control)
        {
            FeatureExperimentBuildValidator.MultipleValidation(ControlAction, nameof(UseControl));

            ControlAction = control;
            return this;
        }

        public FeatureFlag Build()
        {
            // Runs first, so a builder without MatchingBy gets DefaultMatch instead of failing
            // validation on Match.
            SetDefaults();
            // Stops with InvalidOperationException at the first missing required setting, and
            // nothing is created in that case.
            FeatureExperimentBuildValidator.BuildValidation(this);

            // The flag receives the builder instance, not a copy of its values made here.
            return new FeatureFlag(this);
        }

        /// <summary>
        /// Must come before Build: Build stores DefaultMatch when Match is empty, and after that
        /// this call throws.
        /// </summary>
        public FeatureExperimentBuilder MatchingBy(Func<bool, bool, bool> match)
        {
            FeatureExperimentBuildValidator.MultipleValidation(Match, nameof(MatchingBy));

            Match = match;
            return this;
        }

        /// <summary>
        /// Reassignable. If it is never called, DefaultState remains Off as set by the base
        /// constructor.
        /// </summary>
        public FeatureExperimentBuilder WithDefaultState(ExperimentState defaultState)
        {
            DefaultState = defaultState;
            return this;
        }

        public FeatureExperimentBuilder WithExperimentProvider(IExperimentProvider experimentProvider)
        {
            // Required and once-only, so exactly one call with a non-null provider is needed
            // before Build.
            FeatureExperimentBuildValidator.MultipleValidation(ExperimentProvider, nameof(WithExperimentProvider));

            ExperimentProvider = experimentProvider;
            return this;
        }

        /// <summary>
        /// Optional callback with no duplicate check; the latest value is kept.
        /// </summary>
        public FeatureExperimentBuilder WithOnExecution(Action<FlagExecutionContext> onExecution)
        {
            OnExecution = onExecution;
            return this;
        }

        /// <summary>
        /// Goes through the inherited SetProvider. Build separately insists on a non-null
        /// ConfigurationProvider.
        /// </summary>
        public FeatureExperimentBuilder WithProvider(FeatureConfigurationProvider provider)
        {
            SetProvider(provider);
            return this;
        }

        /// <summary>
        /// Required by Build but not guarded against repeat calls, so the last publisher given is
        /// the one stored.
        /// </summary>
        public FeatureExperimentBuilder WithResultPublisher(IExperimentResultPublisher resultPublisher)
        {
            ResultPublisher = resultPublisher;
            return this;
        }
    }

    /// <summary>
    /// Result-producing variant. Matching compares the two TResult values, by default with Equals
    /// after null checks: 3 and 3 match, while null and 3 do not.
    /// </summary>
    public class FeatureExperimentBuilder<TResult> : BaseFeatureExperimentBuilder<Func<TResult>, TResult>
    {
        public FeatureExperimentBuilder(string featureName)
            : base(featureName)
        {
        }

        public FeatureExperimentBuilder<TResult> TryCandidate(Func<TResult> candidate)
        {
            FeatureExperimentBuildValidator.MultipleValidation(CandidateAction, nameof(TryCandidate));

            CandidateAction = candidate;
            return this;
        }

        public FeatureExperimentBuilder<TResult> UseControl(Func<TResult> control)
        {
            FeatureExperimentBuildValidator.MultipleValidation(ControlAction, nameof(UseControl));

            ControlAction = control;
            return this;
        }

        public FeatureFlag<TResult> Build()
        {
            SetDefaults();
            FeatureExperimentBuildValidator.BuildValidation(this);

            return new FeatureFlag<TResult>(this);
        }

        /// <summary>
        /// Optional post-processing function for results, visible only to derived and same-assembly
        /// code. Build does not require it.
        /// </summary>
        protected internal Func<TResult, TResult> Cleaner { get; protected set; }

        /// <summary>
        /// A custom comparer matters when TResult lacks a value-based Equals, because DefaultMatch
        /// would then compare references.
        /// </summary>
        public FeatureExperimentBuilder<TResult> MatchingBy(Func<TResult, TResult, bool> match)
        {
            FeatureExperimentBuildValidator.MultipleValidation(Match, nameof(MatchingBy));

            Match = match;
            return this;
        }

        public FeatureExperimentBuilder<TResult> WithDefaultState(ExperimentState defaultState)
        {
            DefaultState = defaultState;
            return this;
        }

        public FeatureExperimentBuilder<TResult> WithExperimentProvider(IExperimentProvider experimentProvider)
        {
            FeatureExperimentBuildValidator.MultipleValidation(ExperimentProvider, nameof(WithExperimentProvider));

            ExperimentProvider = experimentProvider;
            return this;
        }

        public FeatureExperimentBuilder<TResult> WithOnExecution(Action<FlagExecutionContext> onExecution)
        {
            OnExecution = onExecution;
            return this;
        }

        public FeatureExperimentBuilder<TResult> WithProvider(FeatureConfigurationProvider provider)
        {
            SetProvider(provider);
            return this;
        }

        public FeatureExperimentBuilder<TResult> WithResultCleaner(Func<TResult, TResult> cleaner)
        {
            // Once-only: a second non-null assignment throws ArgumentException naming
            // WithResultCleaner.
            FeatureExperimentBuildValidator.MultipleValidation(Cleaner, nameof(WithResultCleaner));

            Cleaner = cleaner;
            return this;
        }

        public FeatureExperimentBuilder<TResult> WithResultPublisher(IExperimentResultPublisher resultPublisher)
        {
            ResultPublisher = resultPublisher;
            return this;
        }
    }

    /// <summary>
    /// Request-taking variant: control and candidate both accept a TRequest and return TResult, and
    /// the match and cleaner see only results.
    /// </summary>
    public class FeatureExperimentBuilder<TRequest, TResult> : BaseFeatureExperimentBuilder<Func<TRequest, TResult>, TResult>
    {
        public FeatureExperimentBuilder(string featureName)
            : base(featureName)
        {
        }

        public FeatureExperimentBuilder<TRequest, TResult> TryCandidate(Func<TRequest, TResult> candidate)
        {
            FeatureExperimentBuildValidator.MultipleValidation(CandidateAction, nameof(TryCandidate));

            CandidateAction = candidate;
            return this;
        }

        public FeatureExperimentBuilder<TRequest, TResult> UseControl(Func<TRequest, TResult> control)
        {
            FeatureExperimentBuildValidator.MultipleValidation(ControlAction, nameof(UseControl));

            ControlAction = control;
            return this;
        }

        /// <summary>
        /// Same build steps as the other variants, yielding FeatureFlag&lt;TRequest, TResult&gt;.
        /// </summary>
        public FeatureFlag<TRequest, TResult> Build()
        {
            SetDefaults();
            FeatureExperimentBuildValidator.BuildValidation(this);

            return new FeatureFlag<TRequest, TResult>(this);
        }

        /// <summary>
        /// Declared again here because the base class holds no cleaner, with the same once-only
        /// rule through WithResultCleaner.
        /// </summary>
        protected internal Func<TResult, TResult> Cleaner { get; protected set; }

        public FeatureExperimentBuilder<TRequest, TResult> MatchingBy(Func<TResult, TResult, bool> match)
        {
            FeatureExperimentBuildValidator.MultipleValidation(Match, nameof(MatchingBy));

            Match = match;
            return this;
        }

        public FeatureExperimentBuilder<TRequest, TResult> WithDefaultState(ExperimentState defaultState)
        {
            DefaultState = defaultState;
            return this;
        }

        public FeatureExperimentBuilder<TRequest, TResult> WithExperimentProvider(IExperimentProvider experimentProvider)
        {
            FeatureExperimentBuildValidator.MultipleValidation(ExperimentProvider, nameof(WithExperimentProvider));

            ExperimentProvider = experimentProvider;
            return this;
        }

        public FeatureExperimentBuilder<TRequest, TResult> WithOnExecution(Action<FlagExecutionContext> onExecution)
        {
            OnExecution = onExecution;
            return this;
        }

        public FeatureExperimentBuilder<TRequest, TResult> WithProvider(FeatureConfigurationProvider provider)
        {
            SetProvider(provider);
            return this;
        }

        public FeatureExperimentBuilder<TRequest, TResult> WithResultCleaner(Func<TResult, TResult> cleaner)
        {
            FeatureExperimentBuildValidator.MultipleValidation(Cleaner, nameof(WithResultCleaner));

            Cleaner = cleaner;
            return this;
        }

        public FeatureExperimentBuilder<TRequest, TResult> WithResultPublisher(IExperimentResultPublisher resultPublisher)
        {
            ResultPublisher = resultPublisher;
            return this;
        }
    }
}
