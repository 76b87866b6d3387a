// Stand-in for the LaunchDarkly client SDK: LaunchDarkly.Xamarin. No network: the client never connects, so it stays uninitialized and holds no flag values; every variation answers its default.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using LaunchDarkly.Client;

namespace LaunchDarkly.Xamarin
{
    /// <summary>
    /// The client is offline, so it reads nothing of its configuration.
    /// </summary>
    public class Configuration
    {
        public static ConfigurationBuilder Builder(string mobileKey)
        {
            return new ConfigurationBuilder();
        }

        public class ConfigurationBuilder
        {
            internal ConfigurationBuilder()
            {
            }

            public ConfigurationBuilder HttpMessageHandler(HttpMessageHandler handler)
            {
                return this;
            }

            public Configuration Build()
            {
                return new Configuration();
            }
        }
    }

    public interface ILdClient
    {
        bool Initialized { get; }

        bool Identify(User user, TimeSpan maxWaitTime);

        Task<bool> IdentifyAsync(User user);

        bool BoolVariation(string key, bool defaultValue = false);

        string StringVariation(string key, string defaultValue);

        int IntVariation(string key, int defaultValue = 0);
    }

    public sealed class LdClient : ILdClient
    {
        private LdClient()
        {
        }

        public bool Initialized => false;

        public static LdClient Init(Configuration configuration, User user, TimeSpan maxWaitTime)
        {
            // Returns at once and ignores the wait, unlike the SDK's Init, which blocks up to
            // maxWaitTime for the first flag values.
            return new LdClient();
        }

        public bool Identify(User user, TimeSpan maxWaitTime)
        {
            // The user is dropped, unlike the SDK, which switches the client over to it.
            return Initialized;
        }

        public Task<bool> IdentifyAsync(User user)
        {
            return Task.FromResult(Identify(user, TimeSpan.Zero));
        }

        public bool BoolVariation(string key, bool defaultValue = false)
        {
            return defaultValue;
        }

        public string StringVariation(string key, string defaultValue)
        {
            return defaultValue;
        }

        public int IntVariation(string key, int defaultValue = 0)
        {
            return defaultValue;
        }
    }
}
