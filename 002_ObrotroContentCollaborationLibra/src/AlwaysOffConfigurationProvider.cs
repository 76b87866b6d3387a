/*
 * Provider that reports every flag as off for any feature and user. Integer and variant lookups
 * throw NotSupportedException, so it only suits on/off flags.
 */
using System;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags
{
    public class AlwaysOffConfigurationProvider : FeatureConfigurationProvider
    {
        public override int GetInt(string featureName, int defaultValue, UserContext context)
        {
            throw new NotSupportedException();
        }

        public override bool IsEnabled(string featureName, UserContext context)
        {
            return false;
        }

        public override string GetVariant(string featureName, UserContext context)
        {
            throw new NotSupportedException();
        }
    }
}
