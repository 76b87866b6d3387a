// Stand-in for the product's client services library: what a provider's items allow (MeldaRix.Client.Services.Capabilities).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;

namespace MeldaRix.Client.Services.Capabilities
{
    public interface ICapabilityService
    {
        Task<IDictionary<CapabilityName, Capability>> GetCapabilitiesAsync(Item item, bool useCache = true);

        bool TryGetCapabilities(Item item, out IDictionary<CapabilityName, Capability> capabilities);

        IDictionary<CapabilityName, Capability> GetCachedCapabilities(Item item);

        Task<IDictionary<CapabilityName, Capability>> GetAccountCapabilities(bool useCache);

        Capability GetCreatePeristentShareCapability();

        bool IsCreatePersistentShareCapabilityEnabled();
    }

    /// <summary>
    /// Capabilities are a property of the provider an item belongs to (the MeldaRix cloud or a
    /// connector) and are kept per provider once known. The stand-in server supports every
    /// capability for every provider.
    /// </summary>
    public class CapabilityService : ICapabilityService
    {
        private const string AccountKey = "";
        private readonly ConcurrentDictionary<string, IDictionary<CapabilityName, Capability>> cache =
            new ConcurrentDictionary<string, IDictionary<CapabilityName, Capability>>(StringComparer.OrdinalIgnoreCase);

        public Task<IDictionary<CapabilityName, Capability>> GetCapabilitiesAsync(Item item, bool useCache = true)
        {
            return Task.FromResult(Get(ProviderOf(item), useCache));
        }

        public bool TryGetCapabilities(Item item, out IDictionary<CapabilityName, Capability> capabilities)
        {
            return cache.TryGetValue(ProviderOf(item), out capabilities);
        }

        public IDictionary<CapabilityName, Capability> GetCachedCapabilities(Item item)
        {
            return Get(ProviderOf(item), true);
        }

        public Task<IDictionary<CapabilityName, Capability>> GetAccountCapabilities(bool useCache)
        {
            return Task.FromResult(Get(AccountKey, useCache));
        }

        public Capability GetCreatePeristentShareCapability()
        {
            return cache.TryGetValue(AccountKey, out var capabilities) && capabilities.TryGetValue("CreatePersistentShare", out var capability)
                ? capability
                : null;
        }

        public bool IsCreatePersistentShareCapabilityEnabled()
        {
            return GetCreatePeristentShareCapability() != null;
        }

        private static string ProviderOf(Item item)
        {
            return CoreUtils.GetProvider(item) ?? CoreUtils.MeldaRixProvider;
        }

        private IDictionary<CapabilityName, Capability> Get(string provider, bool useCache)
        {
            if (useCache && cache.TryGetValue(provider, out var cached))
            {
                return cached;
            }

            var capabilities = Enum.GetValues(typeof(CapabilityName))
                .Cast<CapabilityName>()
                .ToDictionary(name => name, name => new Capability { Name = name });
            cache[provider] = capabilities;
            return capabilities;
        }
    }

    public static class CapabilityExtensions
    {
        public static bool SupportsGetSendLink(this IDictionary<CapabilityName, Capability> capabilities)
        {
            return capabilities.TryGetValue("GetSendLink", out _);
        }

        public static bool SupportsSharingSend(this IDictionary<CapabilityName, Capability> capabilities)
        {
            return capabilities.TryGetValue("SharingSend", out _);
        }

        /// <summary>
        /// Looks a capability up by its name, so a name the server's list lacks is simply absent.
        /// </summary>
        internal static bool TryGetValue(this IDictionary<CapabilityName, Capability> capabilities, string name, out Capability capability)
        {
            capability = null;
            return capabilities != null &&
                Enum.TryParse(name, out CapabilityName capabilityName) &&
                capabilities.TryGetValue(capabilityName, out capability);
        }
    }

    /// <summary>
    /// The capabilities of one item; the app registers its factory.
    /// </summary>
    public class ItemCapabilities
    {
        public ItemCapabilities(ICapabilityService capabilityService, Item item)
        {
        }

        public delegate ItemCapabilities Factory(Item item);
    }

    /// <summary>
    /// The capabilities the client declares to each provider's server, besides the ones it
    /// always adds itself.
    /// </summary>
    public class DefaultClientCapabilities : IEnumerable<DefaultClientCapabilities.ProviderCapabilities>
    {
        private readonly List<ProviderCapabilities> providers = new List<ProviderCapabilities>();

        public static DefaultClientCapabilities Default { get; } = new DefaultClientCapabilities();

        public IEnumerator<ProviderCapabilities> GetEnumerator()
        {
            return providers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class ProviderCapabilities
        {
            public ProviderCapabilities(string provider, IEnumerable<ClientCapability> capabilities)
            {
                Provider = provider;
                Capabilities = capabilities.ToList();
            }

            public string Provider { get; }

            public List<ClientCapability> Capabilities { get; }
        }
    }
}
