/*
 * Synchronous counterpart of the async variant builders, with three classes for Action,
 * Func<TResult> and Func<TRequest, TResult> variants. Each class gathers delegates under unique
 * variant keys. It is reached through InitialFeatureVariantBuilder.AddVariant, which copies the
 * name, provider and callback into it, and further AddVariant calls chain on the same instance.
 * DefaultVariant validates the chosen key and the provider before creating the FeatureFlag. That
 * flag keeps a read-only view of these variants and picks one per call from the provider's answer.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.VariantBuilder
{
    public class FeatureVariantBuilder : BaseFeatureBuilder
    {
        /// <summary>
        /// Keys are case-sensitive, so "A" and "a" are separate variants.
        /// </summary>
        private Dictionary<string, Action> _variants;
        public FeatureVariantBuilder AddVariant(string variantValue, Action variantAction)
        {
            // A duplicate key throws ArgumentException; a null key throws from ContainsKey.
            FeatureVariantBuildValidator.AddVariantValidation(_variants.ContainsKey, variantValue);
            _variants.Add(variantValue, variantAction);
            return this;
        }

        /// <summary>
        /// Properties are assigned directly, so a provider from the initial builder arrives without
        /// passing through SetProvider.
        /// </summary>
        public FeatureVariantBuilder(InitialFeatureVariantBuilder builder)
            : base(builder.FeatureName)
        {
            ConfigurationProvider = builder.ConfigurationProvider;
            OnExecution = builder.OnExecution;
            _variants = new Dictionary<string, Action>();
        }

        /// <summary>
        /// Each read creates a fresh wrapper over the same dictionary. FeatureFlag&lt;TRequest,
        /// TResult&gt; stores this view, so it sees the dictionary as it is at each execution.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyDictionary<string, Action> Variants => new(_variants);
        public FeatureFlag DefaultVariant(string defaultVariant)
        {
            // With variants "on" and "off", DefaultVariant("x") throws "Default Variant Not
            // Found.". DefaultVariant("on") passes that check but still throws if no provider was
            // set.
            FeatureVariantBuildValidator.DefaultVariantValidation(_variants.ContainsKey, defaultVariant, ConfigurationProvider);
            return new FeatureFlag(this, defaultVariant);
        }

        /// <summary>
        /// Define Execution Context
        /// </summary>
        /// <param name="onExecution"></param>
        /// <returns></returns>
        public FeatureVariantBuilder WithOnExecution(Action<FlagExecutionContext> onExecution)
        {
            // Overwrites the callback; the last call wins.
            OnExecution = onExecution;
            return this;
        }

        /// <summary>
        /// Provide Feature Provider
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public FeatureVariantBuilder WithProvider(FeatureConfigurationProvider provider)
        {
            // Throws ArgumentException if a provider was already set here or on the initial
            // builder.
            SetProvider(provider);
            return this;
        }
    }

    /// <summary>
    /// Each variant returns a TResult, and the flag created by DefaultVariant is a
    /// FeatureFlag&lt;TResult&gt;.
    /// </summary>
    public class FeatureVariantBuilder<TResult> : BaseFeatureBuilder
    {
        private Dictionary<string, Func<TResult>> _variants;
        public FeatureVariantBuilder<TResult> AddVariant(string variantValue, Func<TResult> variantAction)
        {
            FeatureVariantBuildValidator.AddVariantValidation(_variants.ContainsKey, variantValue);
            _variants.Add(variantValue, variantAction);
            return this;
        }

        public FeatureVariantBuilder(InitialFeatureVariantBuilder<TResult> builder)
            : base(builder.FeatureName)
        {
            ConfigurationProvider = builder.ConfigurationProvider;
            OnExecution = builder.OnExecution;
            _variants = new Dictionary<string, Func<TResult>>();
        }

        public System.Collections.ObjectModel.ReadOnlyDictionary<string, Func<TResult>> Variants => new(_variants);
        public FeatureFlag<TResult> DefaultVariant(string defaultVariant)
        {
            FeatureVariantBuildValidator.DefaultVariantValidation(_variants.ContainsKey, defaultVariant, ConfigurationProvider);
            return new FeatureFlag<TResult>(this, defaultVariant);
        }

        /// <summary>
        /// Define Execution Context
        /// </summary>
        /// <param name="onExecution"></param>
        /// <returns></returns>
        public FeatureVariantBuilder<TResult> WithOnExecution(System.Action<FlagExecutionContext> onExecution)
        {
            OnExecution = onExecution;
            return this;
        }

        /// <summary>
        /// Provide Feature Provider
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public FeatureVariantBuilder<TResult> WithProvider(FeatureConfigurationProvider provider)
        {
            SetProvider(provider);
            return this;
        }
    }

    /// <summary>
    /// Variants take the request and return a result. DefaultVariant produces a
    /// FeatureFlag&lt;TRequest, TResult&gt;, whose Execute runs the chosen delegate with the
    /// caller's request.
    /// </summary>
    public class FeatureVariantBuilder<TRequest, TResult> : BaseFeatureBuilder
    {
        private Dictionary<string, Func<TRequest, TResult>> _variants;
        public FeatureVariantBuilder<TRequest, TResult> AddVariant(string variantValue, Func<TRequest, TResult> variantAction)
        {
            FeatureVariantBuildValidator.AddVariantValidation(_variants.ContainsKey, variantValue);
            _variants.Add(variantValue, variantAction);
            return this;
        }

        public FeatureVariantBuilder(InitialFeatureVariantBuilder<TRequest, TResult> builder)
            : base(builder.FeatureName)
        {
            ConfigurationProvider = builder.ConfigurationProvider;
            OnExecution = builder.OnExecution;
            _variants = new Dictionary<string, Func<TRequest, TResult>>();
        }

        public System.Collections.ObjectModel.ReadOnlyDictionary<string, Func<TRequest, TResult>> Variants => new(_variants);
        public FeatureFlag<TRequest, TResult> DefaultVariant(string defaultVariant)
        {
            FeatureVariantBuildValidator.DefaultVariantValidation(_variants.ContainsKey, defaultVariant, ConfigurationProvider);
            // The flag sets its type to StringVariant and takes the variants view and the default
            // key from this builder.
            return new FeatureFlag<TRequest, TResult>(this, defaultVariant);
        }

        /// <summary>
        /// Define Execution Context
        /// </summary>
        /// <param name="onExecution"></param>
        /// <returns></returns>
        public FeatureVariantBuilder<TRequest, TResult> WithOnExecution(System.Action<FlagExecutionContext> onExecution)
        {
            OnExecution = onExecution;
            return this;
        }

        /// <summary>
        /// Provide Feature Provider
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public FeatureVariantBuilder<TRequest, TResult> WithProvider(FeatureConfigurationProvider provider)
        {
            SetProvider(provider);
            return this;
        }
    }
}
