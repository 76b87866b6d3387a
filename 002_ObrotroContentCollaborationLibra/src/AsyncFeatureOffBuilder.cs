/*
 * Middle step of the async fluent chain: it holds the feature builder together with a required off
 * delegate, and OnAsync finishes the chain by building a flag that has both delegates. There are
 * three versions, one per delegate shape.
 */
using System;
using System.Threading.Tasks;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags {
    public class AsyncFeatureOffBuilder {
        public FeatureBuilder FeatureBuilder { get; private set; }
        public Func<Task> OffAction { get; private set; }

        public AsyncFeatureOffBuilder(FeatureBuilder builder, Func<Task> offAction) {
            FeatureBuilder = builder;
            // Rejecting null here means flags built through this path always run an off action
            // when disabled instead of returning early.
            OffAction = offAction ?? throw new ArgumentNullException(nameof(offAction));
        }

        public AsyncFeatureFlag OnAsync(Func<Task> onAction) {
            if (onAction == null) {
                throw new ArgumentNullException(nameof(onAction));
            }
            // The flag copies the name, provider and hook from FeatureBuilder at this point, so
            // settings changed on the builder after OnAsync do not reach it.
            return new AsyncFeatureFlag(this, onAction);
        }
    }

    public class AsyncFeatureOffBuilder<TResult> {
        public FeatureBuilder<TResult> FeatureBuilder { get; private set; }
        public Func<Task<TResult>> OffAction { get; private set; }

        public AsyncFeatureOffBuilder(FeatureBuilder<TResult> builder, Func<Task<TResult>> offAction) {
            FeatureBuilder = builder;
            OffAction = offAction ?? throw new ArgumentNullException(nameof(offAction));
        }

        public AsyncFeatureFlag<TResult> OnAsync(Func<Task<TResult>> onAction) {
            if (onAction == null) {
                throw new ArgumentNullException(nameof(onAction));
            }
            // Both delegates return Task<TResult>, so the on and off paths give the caller the
            // same result type.
            return new AsyncFeatureFlag<TResult>(this, onAction);
        }
    }

    public class AsyncFeatureOffBuilder<TRequest, TResult> {
        public FeatureBuilder<TRequest, TResult> FeatureBuilder { get; private set; }
        public Func<TRequest, Task<TResult>> OffAction { get; private set; }

        public AsyncFeatureOffBuilder(FeatureBuilder<TRequest, TResult> builder, Func<TRequest, Task<TResult>> offAction) {
            FeatureBuilder = builder;
            // The off delegate is required before any on delegate can be attached.
            OffAction = offAction ?? throw new ArgumentNullException(nameof(offAction));
        }

        public AsyncFeatureFlag<TRequest, TResult> OnAsync(Func<TRequest, Task<TResult>> onAction) {
            if (onAction == null) {
                throw new ArgumentNullException(nameof(onAction));
            }

            return new AsyncFeatureFlag<TRequest, TResult>(this, onAction);
        }
    }
}
