/*
 * Synchronous counterpart of the async off builders: each holds its feature builder and a required
 * off delegate, and On completes the chain with a FeatureFlag that has both actions. There are
 * three versions: plain Action, result-returning, and request-taking.
 */
using System;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags
{
    public class FeatureOffBuilder {
        public FeatureBuilder FeatureBuilder { get; private set; }
        public Action OffAction { get; private set; }

        public FeatureOffBuilder(FeatureBuilder builder, Action offAction) {
            FeatureBuilder = builder;
            // Null is rejected at construction, so an off builder never exists without an off
            // action.
            OffAction = offAction ?? throw new ArgumentNullException(nameof(offAction));
        }

        /// <summary>
        /// The on action is required as well; the flag gets this builder, which carries the feature
        /// settings and the off action.
        /// </summary>
        public FeatureFlag On(Action onAction) {
            if (onAction == null) {
                throw new ArgumentNullException(nameof(onAction));
            }
            return new FeatureFlag(this, onAction);
        }
    }

    public class FeatureOffBuilder<TResult> {
        public FeatureBuilder<TResult> FeatureBuilder { get; private set; }
        public Func<TResult> OffAction { get; private set; }

        public FeatureOffBuilder(FeatureBuilder<TResult> builder, Func<TResult> offAction) {
            FeatureBuilder = builder;
            OffAction = offAction ?? throw new ArgumentNullException(nameof(offAction));
        }

        /// <summary>
        /// Both delegates return TResult, so either branch yields a value of the same type.
        /// </summary>
        public FeatureFlag<TResult> On(Func<TResult> onAction) {
            if (onAction == null) {
                throw new ArgumentNullException(nameof(onAction));
            }
            return new FeatureFlag<TResult>(this, onAction);
        }
    }

    public class FeatureOffBuilder<TRequest, TResult> {
        public FeatureBuilder<TRequest, TResult> FeatureBuilder { get; private set; }
        public Func<TRequest, TResult> OffAction { get; private set; }

        public FeatureOffBuilder(FeatureBuilder<TRequest, TResult> builder, Func<TRequest, TResult> offAction) {
            FeatureBuilder = builder;
            OffAction = offAction ?? throw new ArgumentNullException(nameof(offAction));
        }

        /// <summary>
        /// Both delegates take the same TRequest, so either can handle the request the flag is
        /// executed with.
        /// </summary>
        public FeatureFlag<TRequest, TResult> On(Func<TRequest, TResult> onAction) {
            if (onAction == null) {
                throw new ArgumentNullException(nameof(onAction));
            }

            return new FeatureFlag<TRequest, TResult>(this, onAction);
        }
    }
}
