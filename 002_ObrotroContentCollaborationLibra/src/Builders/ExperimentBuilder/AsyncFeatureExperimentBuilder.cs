/*
 * Collects, through chained calls, what an asynchronous control-versus-candidate experiment needs
 * and turns it into a flag object. Three builders cover delegates with no result (Func<Task>),
 * with a result (Func<Task<TResult>>) and with a request argument (Func<TRequest, Task<TResult>>).
 * Each keeps its settings in properties inherited from BaseFeatureExperimentBuilder. Setters for
 * the control, candidate, match, experiment provider and cleaner refuse a second assignment
 * through FeatureExperimentBuildValidator.MultipleValidation, while the other setters simply
 * overwrite. Build fills in a default match, checks that the required settings are present and
 * hands the builder itself to the matching flag constructor.
 */
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.ExperimentBuilder.Internal;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Experiments;
using System;
using System.Threading.Tasks;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.ExperimentBuilder
{
    /// <summary>
    /// TMatch is bool here, so the default match compares two bool values with Equals and its null
    /// branches never apply.
    /// </summary>
    public class AsyncFeatureExperimentBuilder : BaseFeatureExperimentBuilder<Func<Task>, bool>
    {
        public AsyncFeatureExperimentBuilder(string featureName)
            : base(featureName)
        {
        }

        public AsyncFeatureExperimentBuilder TryCandidate(Func<Task> candidate)
        {
            // The check looks at the value already stored, not at the argument. A first call
            // succeeds and a second one throws ArgumentException naming TryCandidate. A first call
            // with null leaves the slot empty, so a later call is still accepted.
            FeatureExperimentBuildValidator.MultipleValidation(CandidateAction, nameof(TryCandidate));

            CandidateAction = candidate;
            return this;
        }

        public AsyncFeatureExperimentBuilder UseControl(Func<Task> control)
        {
            FeatureExperimentBuildValidator.MultipleValidation(ControlAction, nameof(UseControl));

            ControlAction = control;
            return this;
        }

        public AsyncFeatureFlag Build()
        {
            // SetDefaults must run before validation: it stores DefaultMatch when MatchingBy was
            // never called, so an unset matcher does not fail the Match check.
            SetDefaults();
            // A missing required setting throws InvalidOperationException here, so no flag is
            // created from an incomplete builder.
            FeatureExperimentBuildValidator.BuildValidation(this);

            // The flag is constructed from the builder instance itself rather than from values
            // copied out here.
            return new AsyncFeatureFlag(this);
        }

        /// <summary>
        /// Replaces the DefaultMatch fallback. It is allowed only while Match is still null, so
        /// calling it after Build also throws, because SetDefaults has already stored DefaultMatch.
        /// </summary>
        public AsyncFeatureExperimentBuilder MatchingBy(Func<bool, bool, bool> match)
        {
            FeatureExperimentBuildValidator.MultipleValidation(Match, nameof(MatchingBy));

            Match = match;
            return this;
        }

        /// <summary>
        /// This setter has no once-only check, so the last call wins. Without any call, the state
        /// stays Off from the base constructor.
        /// </summary>
        public AsyncFeatureExperimentBuilder WithDefaultState(ExperimentState defaultState)
        {
            DefaultState = defaultState;
            return this;
        }

        /// <summary>
        /// Once-only, and Build also throws while it is still null, so exactly one effective call
        /// is needed.
        /// </summary>
        public AsyncFeatureExperimentBuilder WithExperimentProvider(IExperimentProvider experimentProvider)
        {
            FeatureExperimentBuildValidator.MultipleValidation(ExperimentProvider, nameof(WithExperimentProvider));

            ExperimentProvider = experimentProvider;
            return this;
        }

        /// <summary>
        /// Stored without a duplicate check and not required by Build.
        /// </summary>
        public AsyncFeatureExperimentBuilder WithOnExecution(Action<FlagExecutionContext> onExecution)
        {
            OnExecution = onExecution;
            return this;
        }

        /// <summary>
        /// Goes through the inherited SetProvider. Build separately requires ConfigurationProvider
        /// to be non-null.
        /// </summary>
        public AsyncFeatureExperimentBuilder WithProvider(FeatureConfigurationProvider provider)
        {
            SetProvider(provider);
            return this;
        }

        /// <summary>
        /// Unlike the other required settings, it has no once-only check, so a later call replaces
        /// the publisher. Build still rejects null.
        /// </summary>
        public AsyncFeatureExperimentBuilder WithResultPublisher(IExperimentResultPublisher resultPublisher)
        {
            ResultPublisher = resultPublisher;
            return this;
        }
    }

    /// <summary>
    /// Result-returning variant: TMatch is TResult, so the default match treats two nulls as equal,
    /// a single null as a mismatch, and otherwise uses Equals.
    /// </summary>
    public class AsyncFeatureExperimentBuilder<TResult> : BaseFeatureExperimentBuilder<Func<Task<TResult>>, TResult>
    {
        public AsyncFeatureExperimentBuilder(string featureName)
            : base(featureName)
        {
        }

        public AsyncFeatureExperimentBuilder<TResult> TryCandidate(Func<Task<TResult>> candidate)
        {
            FeatureExperimentBuildValidator.MultipleValidation(CandidateAction, nameof(TryCandidate));

            CandidateAction = candidate;
            return this;
        }

        public AsyncFeatureExperimentBuilder<TResult> UseControl(Func<Task<TResult>> control)
        {
            FeatureExperimentBuildValidator.MultipleValidation(ControlAction, nameof(UseControl));

            ControlAction = control;
            return this;
        }

        public AsyncFeatureFlag<TResult> Build()
        {
            SetDefaults();
            FeatureExperimentBuildValidator.BuildValidation(this);

            return new AsyncFeatureFlag<TResult>(this);
        }

        /// <summary>
        /// Optional: Build does not check it. It is publicly readable, but only WithResultCleaner
        /// or a derived class can set it.
        /// </summary>
        public Func<TResult, TResult> Cleaner { get; protected set; }

        /// <summary>
        /// Without this call, DefaultMatch uses Equals, so reference types with no Equals override
        /// compare by identity.
        /// </summary>
        public AsyncFeatureExperimentBuilder<TResult> MatchingBy(Func<TResult, TResult, bool> match)
        {
            FeatureExperimentBuildValidator.MultipleValidation(Match, nameof(MatchingBy));

            Match = match;
            return this;
        }

        public AsyncFeatureExperimentBuilder<TResult> WithDefaultState(ExperimentState defaultState)
        {
            DefaultState = defaultState;
            return this;
        }

        public AsyncFeatureExperimentBuilder<TResult> WithExperimentProvider(IExperimentProvider experimentProvider)
        {
            FeatureExperimentBuildValidator.MultipleValidation(ExperimentProvider, nameof(WithExperimentProvider));

            ExperimentProvider = experimentProvider;
            return this;
        }

        public AsyncFeatureExperimentBuilder<TResult> WithOnExecution(Action<FlagExecutionContext> onExecution)
        {
            OnExecution = onExecution;
            return this;
        }

        public AsyncFeatureExperimentBuilder<TResult> WithProvider(FeatureConfigurationProvider provider)
        {
            SetProvider(provider);
            return this;
        }

        public AsyncFeatureExperimentBuilder<TResult> WithResultCleaner(Func<TResult, TResult> cleaner)
        {
            // A null cleaner is accepted and leaves the slot open for a later call.
            FeatureExperimentBuildValidator.MultipleValidation(Cleaner, nameof(WithResultCleaner));

            Cleaner = cleaner;
            return this;
        }

        public AsyncFeatureExperimentBuilder<TResult> WithResultPublisher(IExperimentResultPublisher resultPublisher)
        {
            ResultPublisher = resultPublisher;
            return this;
        }
    }

    /// <summary>
    /// Request-taking variant: both delegates take the same TRequest and return
    /// Task&lt;TResult&gt;, while matching and cleaning work on TResult only.
    /// </summary>
    public class AsyncFeatureExperimentBuilder<TRequest, TResult> : BaseFeatureExperimentBuilder<Func<TRequest, Task<TResult>>, TResult>
    {
        public AsyncFeatureExperimentBuilder(string featureName)
            : base(featureName)
        {
        }

        public AsyncFeatureExperimentBuilder<TRequest, TResult> TryCandidate(Func<TRequest, Task<TResult>> candidate)
        {
            FeatureExperimentBuildValidator.MultipleValidation(CandidateAction, nameof(TryCandidate));

            CandidateAction = candidate;
            return this;
        }

        public AsyncFeatureExperimentBuilder<TRequest, TResult> UseControl(Func<TRequest, Task<TResult>> control)
        {
            FeatureExperimentBuildValidator.MultipleValidation(ControlAction, nameof(UseControl));

            ControlAction = control;
            return this;
        }

        public AsyncFeatureFlag<TRequest, TResult> Build()
        {
            SetDefaults();
            FeatureExperimentBuildValidator.BuildValidation(this);

            return new AsyncFeatureFlag<TRequest, TResult>(this);
        }

        /// <summary>
        /// Declared separately because the base class holds no cleaner.
        /// </summary>
        public Func<TResult, TResult> Cleaner { get; protected set; }

        public AsyncFeatureExperimentBuilder<TRequest, TResult> MatchingBy(Func<TResult, TResult, bool> match)
        {
            FeatureExperimentBuildValidator.MultipleValidation(Match, nameof(MatchingBy));

            Match = match;
            return this;
        }

        public AsyncFeatureExperimentBuilder<TRequest, TResult> WithDefaultState(ExperimentState defaultState)
        {
            DefaultState = defaultState;
            return this;
        }

        public AsyncFeatureExperimentBuilder<TRequest, TResult> WithExperimentProvider(IExperimentProvider experimentProvider)
        {
            FeatureExperimentBuildValidator.MultipleValidation(ExperimentProvider, nameof(WithExperimentProvider));

            ExperimentProvider = experimentProvider;
            return this;
        }

        public AsyncFeatureExperimentBuilder<TRequest, TResult> WithOnExecution(Action<FlagExecutionContext> onExecution)
        {
            OnExecution = onExecution;
            return this;
        }

        public AsyncFeatureExperimentBuilder<TRequest, TResult> WithProvider(FeatureConfigurationProvider provider)
        {
            SetProvider(provider);
            return this;
        }

        public AsyncFeatureExperimentBuilder<TRequest, TResult> WithResultCleaner(Func<TResult, TResult> cleaner)
        {
            FeatureExperimentBuildValidator.MultipleValidation(Cleaner, nameof(WithResultCleaner));

            Cleaner = cleaner;
            return this;
        }

        public AsyncFeatureExperimentBuilder<TRequest, TResult> WithResultPublisher(IExperimentResultPublisher resultPublisher)
        {
            ResultPublisher = resultPublisher;
            return this;
        }
    }
}
