/*
 * Starts the fluent chain for one named feature. Optional WithOnExecution and WithProvider calls
 * set the hook and provider and return the same builder. On or OnAsync then builds an on-only flag
 * directly, while Off or OffAsync returns an off builder whose On or OnAsync finishes the flag.
 * The With calls must come before the final On call, because flags read these settings when they
 * are built. There are three versions, by delegate shape.
 */
using System;
using System.Threading.Tasks;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags {
    public class FeatureBuilder : BaseFeatureBuilder {

        public FeatureBuilder(string featureName) : base(featureName) { }

        /// <summary>
        /// A null off delegate is not checked here; FeatureOffBuilder's constructor rejects it.
        /// </summary>
        public FeatureOffBuilder Off(Action act) {
            return new FeatureOffBuilder(this, act);
        }

        /// <summary>
        /// The off builder keeps this instance, so the name, provider and hook are still read from
        /// here when its OnAsync runs.
        /// </summary>
        public AsyncFeatureOffBuilder OffAsync(Func<Task> act) {
            return new AsyncFeatureOffBuilder(this, act);
        }

        public FeatureFlag On(Action onAction) {
            if (onAction == null) {
                throw new ArgumentNullException(nameof(onAction));
            }
            return new FeatureFlag(this, onAction);
        }

        /// <summary>
        /// Produces a flag with no off action, so a disabled feature runs nothing.
        /// </summary>
        public AsyncFeatureFlag OnAsync(Func<Task> onAction) {
            if (onAction == null) {
                throw new ArgumentNullException(nameof(onAction));
            }
            return new AsyncFeatureFlag(this, onAction);
        }

        /// <summary>
        /// Replaces any earlier hook; passing null removes it, and async flags built afterwards
        /// skip timing.
        /// </summary>
        public FeatureBuilder WithOnExecution(Action<FlagExecutionContext> onExecution) {
            OnExecution = onExecution;
            return this;
        }

        /// <summary>
        /// Returns this for chaining, like every With method here.
        /// </summary>
        public FeatureBuilder WithProvider(FeatureConfigurationProvider provider) {
            SetProvider(provider);
            return this;
        }
    }

    public class FeatureBuilder<TResult> : BaseFeatureBuilder {

        public FeatureBuilder(string featureName) : base(featureName) { }

        public FeatureOffBuilder<TResult> Off(Func<TResult> offAction) {
            return new FeatureOffBuilder<TResult>(this, offAction);
        }

        public AsyncFeatureOffBuilder<TResult> OffAsync(Func<Task<TResult>> offAction) {
            return new AsyncFeatureOffBuilder<TResult>(this, offAction);
        }

        public FeatureFlag<TResult> On(Func<TResult> onAction) {
            return new FeatureFlag<TResult>(this, onAction);
        }

        /// <summary>
        /// Builds the result-returning async flag; when the feature is disabled it yields
        /// default(TResult).
        /// </summary>
        public AsyncFeatureFlag<TResult> OnAsync(Func<Task<TResult>> onAction) {
            return new AsyncFeatureFlag<TResult>(this, onAction);
        }

        public FeatureBuilder<TResult> WithOnExecution(Action<FlagExecutionContext> onExecution) {
            OnExecution = onExecution;
            return this;
        }

        public FeatureBuilder<TResult> WithProvider(FeatureConfigurationProvider provider) {
            SetProvider(provider);
            return this;
        }
    }

    public class FeatureBuilder<TRequest, TResult> : BaseFeatureBuilder {

        public FeatureBuilder(string featureName) : base(featureName) { }

        public FeatureOffBuilder<TRequest, TResult> Off(Func<TRequest, TResult> offAction) {
            return new FeatureOffBuilder<TRequest, TResult>(this, offAction);
        }

        /// <summary>
        /// The on delegate given later must take the same TRequest as this off delegate.
        /// </summary>
        public AsyncFeatureOffBuilder<TRequest, TResult> OffAsync(Func<TRequest, Task<TResult>> offAction) {
            return new AsyncFeatureOffBuilder<TRequest, TResult>(this, offAction);
        }

        public FeatureFlag<TRequest, TResult> On(Func<TRequest, TResult> onAction) {
            return new FeatureFlag<TRequest, TResult>(this, onAction);
        }

        public AsyncFeatureFlag<TRequest, TResult> OnAsync(Func<TRequest, Task<TResult>> onAction) {
            return new AsyncFeatureFlag<TRequest, TResult>(this, onAction);
        }

        public FeatureBuilder<TRequest, TResult> WithOnExecution(Action<FlagExecutionContext> onExecution) {
            OnExecution = onExecution;
            return this;
        }

        public FeatureBuilder<TRequest, TResult> WithProvider(FeatureConfigurationProvider provider) {
            SetProvider(provider);
            return this;
        }
    }
}
