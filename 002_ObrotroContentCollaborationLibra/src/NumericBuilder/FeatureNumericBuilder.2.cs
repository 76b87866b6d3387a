using Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders;
using System;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.NumericBuilder
{
    /// <summary>
    /// Feature Numeric Builder
    /// </summary>
    public class FeatureNumericBuilder<TResult> : BaseFeatureBuilder
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="featureName"></param>
        public FeatureNumericBuilder(string featureName) : base(featureName)
        {

        }

        /// <summary>
        /// Define Feature NumericVariable Returns
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public FeatureFlag<TResult> DefaultValue(int value) => new FeatureFlag<TResult>(this, value);

        /// <summary>
        /// Define Execution Context
        /// </summary>
        /// <param name="onExecution"></param>
        /// <returns></returns>
        public FeatureNumericBuilder<TResult> WithOnExecution(Action<FlagExecutionContext> onExecution)
        {
            // Replaces any earlier callback; the last call wins.
            OnExecution = onExecution;
            return this;
        }

        /// <summary>
        /// Provide Feature Provider
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public FeatureNumericBuilder<TResult> WithProvider(FeatureConfigurationProvider provider)
        {
            // Throws if a provider was already set or if the one given is null.
            SetProvider(provider);
            return this;
        }
    }
}
