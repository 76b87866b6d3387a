/*
 * Three async variant builders collect named async delegates under unique string keys, one builder
 * per delegate shape: no result, result only, and request with result. An instance is created by
 * the matching InitialFeatureVariantBuilder, which passes on its name, provider and execution
 * callback. AddVariantAsync then adds more entries on the same instance. DefaultVariant checks
 * that the default key exists and a provider is set, then hands this builder to the matching
 * AsyncFeatureFlag constructor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.VariantBuilder
{
    public class AsyncFeatureVariantBuilder : BaseFeatureBuilder
    {
        /// <summary>
        /// Keys use the default string comparer, so they are case-sensitive, and each key holds
        /// exactly one delegate.
        /// </summary>
        private Dictionary<string, Func<Task>> _variants;
        public AsyncFeatureVariantBuilder AddVariantAsync(string variantValue, Func<Task> variantAction)
        {
            // Rejects a key that is already present. A null key makes ContainsKey throw
            // ArgumentNullException instead.
            FeatureVariantBuildValidator.AddVariantValidation(_variants.ContainsKey, variantValue);
            _variants.Add(variantValue, variantAction);
            return this;
        }

        /// <summary>
        /// Takes over the initial builder's state by assigning its properties rather than calling
        /// SetProvider, so the single-provider rule is not triggered here.
        /// </summary>
        public AsyncFeatureVariantBuilder(InitialFeatureVariantBuilder builder)
            : base(builder.FeatureName)
        {
            ConfigurationProvider = builder.ConfigurationProvider;
            OnExecution = builder.OnExecution;
            _variants = new Dictionary<string, Func<Task>>();
        }

        /// <summary>
        /// Each read wraps the live dictionary in a new read-only view, not a copy. Variants added
        /// later through this builder stay visible to anyone holding an earlier view.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyDictionary<string, Func<Task>> Variants => new(_variants);
        public AsyncFeatureFlag DefaultVariant(string defaultVariant)
        {
            // For example, after only AddVariantAsync("a", ...), DefaultVariant("b") throws.
            // DefaultVariant("a") still throws if no provider was set.
            FeatureVariantBuildValidator.DefaultVariantValidation(_variants.ContainsKey, defaultVariant, ConfigurationProvider);
            return new AsyncFeatureFlag(this, defaultVariant);
        }

        /// <summary>
        /// Define Execution Context
        /// </summary>
        /// <param name="onExecution"></param>
        /// <returns></returns>
        public AsyncFeatureVariantBuilder WithOnExecution(Action<FlagExecutionContext> onExecution)
        {
            // Replaces any callback copied from the initial builder; the last call wins.
            OnExecution = onExecution;
            return this;
        }

        /// <summary>
        /// Provide Feature Provider
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public AsyncFeatureVariantBuilder WithProvider(FeatureConfigurationProvider provider)
        {
            // Throws if the initial builder already supplied a provider.
            SetProvider(provider);
            return this;
        }
    }

    /// <summary>
    /// Same flow as the non-generic builder, but each variant produces a TResult asynchronously.
    /// </summary>
    public class AsyncFeatureVariantBuilder<TResult> : BaseFeatureBuilder
    {
        private Dictionary<string, Func<Task<TResult>>> _variants;
        public AsyncFeatureVariantBuilder<TResult> AddVariantAsync(string variantValue, Func<Task<TResult>> variantAction)
        {
            FeatureVariantBuildValidator.AddVariantValidation(_variants.ContainsKey, variantValue);
            _variants.Add(variantValue, variantAction);
            return this;
        }

        public AsyncFeatureVariantBuilder(InitialFeatureVariantBuilder<TResult> builder)
            : base(builder.FeatureName)
        {
            ConfigurationProvider = builder.ConfigurationProvider;
            OnExecution = builder.OnExecution;
            _variants = new Dictionary<string, Func<Task<TResult>>>();
        }

        public System.Collections.ObjectModel.ReadOnlyDictionary<string, Func<Task<TResult>>> Variants => new(_variants);

        /// <summary>
        /// The new flag receives this builder itself together with the validated default key.
        /// </summary>
        public AsyncFeatureFlag<TResult> DefaultVariant(string defaultVariant)
        {
            FeatureVariantBuildValidator.DefaultVariantValidation(_variants.ContainsKey, defaultVariant, ConfigurationProvider);
            return new AsyncFeatureFlag<TResult>(this, defaultVariant);
        }

        /// <summary>
        /// Define Execution Context
        /// </summary>
        /// <param name="onExecution"></param>
        /// <returns></returns>
        public AsyncFeatureVariantBuilder<TResult> WithOnExecution(System.Action<FlagExecutionContext> onExecution)
        {
            OnExecution = onExecution;
            return this;
        }

        /// <summary>
        /// Provide Feature Provider
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public AsyncFeatureVariantBuilder<TResult> WithProvider(FeatureConfigurationProvider provider)
        {
            SetProvider(provider);
            return this;
        }
    }

    /// <summary>
    /// Variant delegates here take a TRequest argument and return Task&lt;TResult&gt;. Validation
    /// and chaining match the other two builders.
    /// </summary>
    public class AsyncFeatureVariantBuilder<TRequest, TResult> : BaseFeatureBuilder
    {
        private Dictionary<string, Func<TRequest, Task<TResult>>> _variants;
        public AsyncFeatureVariantBuilder<TRequest, TResult> AddVariantAsync(string variantValue, Func<TRequest, Task<TResult>> variantAction)
        {
            FeatureVariantBuildValidator.AddVariantValidation(_variants.ContainsKey, variantValue);
            _variants.Add(variantValue, variantAction);
            return this;
        }

        public AsyncFeatureVariantBuilder(InitialFeatureVariantBuilder<TRequest, TResult> builder)
            : base(builder.FeatureName)
        {
            ConfigurationProvider = builder.ConfigurationProvider;
            OnExecution = builder.OnExecution;
            _variants = new Dictionary<string, Func<TRequest, Task<TResult>>>();
        }

        public System.Collections.ObjectModel.ReadOnlyDictionary<string, Func<TRequest, Task<TResult>>> Variants => new(_variants);
        public AsyncFeatureFlag<TRequest, TResult> DefaultVariant(string defaultVariant)
        {
            FeatureVariantBuildValidator.DefaultVariantValidation(_variants.ContainsKey, defaultVariant, ConfigurationProvider);
            return new AsyncFeatureFlag<TRequest, TResult>(this, defaultVariant);
        }

        /// <summary>
        /// Define Execution Context
        /// </summary>
        /// <param name="onExecution"></param>
        /// <returns></returns>
        public AsyncFeatureVariantBuilder<TRequest, TResult> WithOnExecution(System.Action<FlagExecutionContext> onExecution)
        {
            OnExecution = onExecution;
            return this;
        }

        /// <summary>
        /// Provide Feature Provider
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public AsyncFeatureVariantBuilder<TRequest, TResult> WithProvider(FeatureConfigurationProvider provider)
        {
            SetProvider(provider);
            return this;
        }
    }
}
