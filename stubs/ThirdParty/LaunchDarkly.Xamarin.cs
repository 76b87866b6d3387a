// Stand-in for the LaunchDarkly client SDK: LaunchDarkly.Xamarin. No network: the client never connects, so it stays uninitialized and holds no flag values; every variation answers its default.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using LaunchDarkly.Client;

namespace LaunchDarkly.Xamarin
{
    public class Configuration
    {
        private Configuration(string mobileKey, HttpMessageHandler httpMessageHandler)
        {
            MobileKey = mobileKey;
            HttpMessageHandler = httpMessageHandler;
        }

        public string MobileKey { get; }

        public HttpMessageHandler HttpMessageHandler { get; }

        public static ConfigurationBuilder Builder(string mobileKey)
        {
            return new ConfigurationBuilder(mobileKey);
        }

        public class ConfigurationBuilder
        {
            private readonly string mobileKey;
            private HttpMessageHandler httpMessageHandler;

            internal ConfigurationBuilder(string mobileKey)
            {
                this.mobileKey = mobileKey;
            }

            public ConfigurationBuilder HttpMessageHandler(HttpMessageHandler handler)
            {
                httpMessageHandler = handler;
                return this;
            }

            public Configuration Build()
            {
                return new Configuration(mobileKey, httpMessageHandler);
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
            return new LdClient();
        }

        public bool Identify(User user, TimeSpan maxWaitTime)
        {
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
