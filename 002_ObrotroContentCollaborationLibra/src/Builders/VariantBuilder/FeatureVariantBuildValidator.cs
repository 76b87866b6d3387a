/*
 * Shared checks used by every variant builder. Each check takes the builder's ContainsKey as a
 * delegate, so one implementation serves every dictionary type.
 */
using System;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.VariantBuilder
{
    internal static class FeatureVariantBuildValidator
    {
        /// <summary>
        /// Called before each insertion, so the following Dictionary.Add never meets a duplicate.
        /// </summary>
        public static void AddVariantValidation(Func<string, bool> containsKey, string variantValue)
        {
            if (containsKey(variantValue))
            {
                throw new System.ArgumentException($"Variant value can only be configured once.", nameof(variantValue));
            }
        }

        /// <summary>
        /// Order matters: a missing default key is reported before a missing provider.
        /// </summary>
        public static void DefaultVariantValidation(Func<string, bool> containsKey, string defaultVariant, FeatureConfigurationProvider? configurationProvider)
        {
            if (!containsKey(defaultVariant))
            {
                throw new System.ArgumentException($"Default Variant Not Found.", nameof(defaultVariant));
            }

            if (configurationProvider == null)
            {
                throw new System.ArgumentException($"You must specify a Configuration Provider.", nameof(configurationProvider));
            }
        }
    }
}
