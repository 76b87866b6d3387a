/*
 * Starting point of the multi-variant chain, returned for example by FeatureFlag<TRequest,
 * TResult>.SwitchMultiple. It holds only the feature name, provider and callback. The first
 * AddVariant or AddVariantAsync call decides whether the flag will be synchronous or asynchronous.
 * That call creates the matching variant builder, which copies this builder's state, and returns
 * it with the first variant already added.
 */
using System;
using System.Threading.Tasks;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.VariantBuilder
{
    /// <summary>
    /// No-result form: variants are plain Action or Func&lt;Task&gt; delegates.
    /// </summary>
    public class InitialFeatureVariantBuilder : BaseFeatureBuilder
    {
        /// <summary>
        /// State is copied when this runs, so WithProvider or WithOnExecution called on this
        /// builder afterwards does not reach the returned builder.
        /// </summary>
        public FeatureVariantBuilder AddVariant(string variantValue, Action variantAction) => new FeatureVariantBuilder(this).AddVariant(variantValue, variantAction);
        /// <summary>
        /// Same hand-over, but the async builder leads to an AsyncFeatureFlag instead of a
        /// FeatureFlag.
        /// </summary>
        public AsyncFeatureVariantBuilder AddVariantAsync(string variantValue, Func<Task> variantAction) => new AsyncFeatureVariantBuilder(this).AddVariantAsync(variantValue, variantAction);

        /// <summary>
        /// The base constructor rejects null, empty or whitespace names.
        /// </summary>
        public InitialFeatureVariantBuilder(string featureName)
            : base(featureName)
        {
        }

        /// <summary>
        /// Define Execution Context
        /// </summary>
        /// <param name="onExecution"></param>
        /// <returns></returns>
        public InitialFeatureVariantBuilder WithOnExecution(Action<FlagExecutionContext> onExecution)
        {
            // Only takes effect if called before the first AddVariant. The returned variant
            // builder has its own WithOnExecution for later changes.
            OnExecution = onExecution;
            return this;
        }

        /// <summary>
        /// Provide Feature Provider
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public InitialFeatureVariantBuilder WithProvider(FeatureConfigurationProvider provider)
        {
            // Setting the provider here makes the variant builder's own WithProvider throw,
            // because the copied provider already fills that slot.
            SetProvider(provider);
            return this;
        }
    }

    /// <summary>
    /// Variants return TResult, either directly or through a Task.
    /// </summary>
    public class InitialFeatureVariantBuilder<TResult> : BaseFeatureBuilder
    {
        public FeatureVariantBuilder<TResult> AddVariant(string variantValue, Func<TResult> variantAction) => new FeatureVariantBuilder<TResult>(this).AddVariant(variantValue, variantAction);
        public AsyncFeatureVariantBuilder<TResult> AddVariantAsync(string variantValue, Func<Task<TResult>> variantAction) => new AsyncFeatureVariantBuilder<TResult>(this).AddVariantAsync(variantValue, variantAction);

        public InitialFeatureVariantBuilder(string featureName)
            : base(featureName)
        {
        }

        /// <summary>
        /// Define Execution Context
        /// </summary>
        /// <param name="onExecution"></param>
        /// <returns></returns>
        public InitialFeatureVariantBuilder<TResult> WithOnExecution(System.Action<FlagExecutionContext> onExecution)
        {
            OnExecution = onExecution;
            return this;
        }

        /// <summary>
        /// Provide Feature Provider
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public InitialFeatureVariantBuilder<TResult> WithProvider(FeatureConfigurationProvider provider)
        {
            SetProvider(provider);
            return this;
        }
    }

    /// <summary>
    /// Variants receive the caller's TRequest. This is the type that SwitchMultiple on
    /// FeatureFlag&lt;TRequest, TResult&gt; returns.
    /// </summary>
    public class InitialFeatureVariantBuilder<TRequest, TResult> : BaseFeatureBuilder
    {
        /// <summary>
        /// The new FeatureVariantBuilder&lt;TRequest, TResult&gt; gets its first entry here. Later
        /// variants are added on that builder, not on this one.
        /// </summary>
        public FeatureVariantBuilder<TRequest, TResult> AddVariant(string variantValue, Func<TRequest, TResult> variantAction) => new FeatureVariantBuilder<TRequest, TResult>(this).AddVariant(variantValue, variantAction);
        public AsyncFeatureVariantBuilder<TRequest, TResult> AddVariantAsync(string variantValue, Func<TRequest, Task<TResult>> variantAction) => new AsyncFeatureVariantBuilder<TRequest, TResult>(this).AddVariantAsync(variantValue, variantAction);

        public InitialFeatureVariantBuilder(string featureName)
            : base(featureName)
        {
        }

        /// <summary>
        /// Define Execution Context
        /// </summary>
        /// <param name="onExecution"></param>
        /// <returns></returns>
        public InitialFeatureVariantBuilder<TRequest, TResult> WithOnExecution(System.Action<FlagExecutionContext> onExecution)
        {
            OnExecution = onExecution;
            return this;
        }

        /// <summary>
        /// Provide Feature Provider
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public InitialFeatureVariantBuilder<TRequest, TResult> WithProvider(FeatureConfigurationProvider provider)
        {
            SetProvider(provider);
            return this;
        }
    }
}
