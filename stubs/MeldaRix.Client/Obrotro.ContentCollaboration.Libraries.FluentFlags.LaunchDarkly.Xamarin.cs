// Stand-in for FluentFlags' LaunchDarkly adapter: Obrotro.ContentCollaboration.Libraries.FluentFlags.LaunchDarkly.Xamarin.
using global::LaunchDarkly.Client;
using global::LaunchDarkly.Xamarin;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.LaunchDarkly.Xamarin
{
    /// <summary>
    /// Answers flags from the LaunchDarkly client, which evaluates them for the user it was last
    /// identified with.
    /// </summary>
    public class LaunchDarklyProvider : FeatureConfigurationProvider
    {
        private readonly ILdClient ldClient;

        public LaunchDarklyProvider(ILdClient ldClient)
        {
            this.ldClient = ldClient;
        }

        public override bool IsEnabled(string featureName, UserContext context)
        {
            return ldClient.BoolVariation(featureName, false);
        }

        public override string GetVariant(string featureName, UserContext context)
        {
            return ldClient.StringVariation(featureName, string.Empty);
        }

        public override int GetInt(string featureName, int defaultValue, UserContext context)
        {
            return ldClient.IntVariation(featureName, defaultValue);
        }
    }

    /// <summary>
    /// Turns a FluentFlags user context into a LaunchDarkly user: identifier as key, email,
    /// anonymity, and every other context value as a custom attribute.
    /// </summary>
    public class UserBuilderFactory
    {
        public IUserBuilder GetUserBuilder(UserContext context)
        {
            var builder = User.Builder(context.Identifier).Anonymous(context.Anonymous);
            if (context.EmailAddress != null)
            {
                builder.Email(context.EmailAddress);
            }

            foreach (var value in context.Values)
            {
                if (value.Key != UserContext.DefaultKeys.Identifier
                    && value.Key != UserContext.DefaultKeys.EmailAddress
                    && value.Key != UserContext.DefaultKeys.Anonymous)
                {
                    builder.Custom(value.Key, value.Value);
                }
            }

            return builder;
        }
    }
}
