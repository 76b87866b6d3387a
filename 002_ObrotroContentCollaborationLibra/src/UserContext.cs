using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags
{
    /// <summary>
    /// Includes context that the feature provider may need
    /// </summary>
    public class UserContext
    {
        /// <summary>
        /// Gets the values
        /// </summary>
        /// <value>The values.</value>
        public ImmutableDictionary<string, object> Values { get; }

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public string Identifier { get; }

        /// <summary>
        /// Gets the email address.
        /// </summary>
        /// <value>The email address.</value>
        public string EmailAddress { get; }

        /// <summary>
        /// Gets the tenant identifier.
        /// </summary>
        /// <value>The tenant identifier.</value>
        public string TenantId { get; }

        /// <summary>
        /// Gets the tenant geo.
        /// </summary>
        /// <value>The tenant geo.</value>
        public string TenantGeo { get; }

        /// <summary>
        /// Gets the tenant name.
        /// </summary>
        /// <value>The tenant name.</value>
        public string TenantName { get; }

        /// <summary>
        /// Gets the ip address.
        /// </summary>
        /// <value>The ip address.</value>
        public string IPAddress { get; }

        /// <summary>
        /// Gets the user agent.
        /// </summary>
        /// <value>The user agent.</value>
        public string UserAgent { get; }

        /// <summary>
        /// Gets a flag indicating if the user is anonymous (not logged in).
        /// </summary>
        /// <value>The a flag indicating if the user is anonymous (not logged in).</value>
        public bool Anonymous { get; }

        /// <summary>
        /// Initializes a <see cref="ContextBuilder"/> to build a <see cref="UserContext"/> object
        /// </summary>
        /// <value>The builder.</value>
        public static ContextBuilder Builder(string identifier) => new ContextBuilder(identifier);

        /// <summary>
        /// Built only through ContextBuilder.Build(), which copies the builder's current state.
        /// </summary>
        private UserContext(ContextBuilder b)
        {
            Identifier = b.Identifier;
            EmailAddress = b.EmailAddress;
            TenantId = b.TenantId;
            TenantGeo = b.TenantGeo;
            TenantName = b.TenantName;
            IPAddress = b.IPAddress;
            UserAgent = b.UserAgent;
            Anonymous = b.Anonymous;
            // Takes an immutable snapshot, so later calls on the same builder do not change
            // contexts already built.
            Values = b.Values.ToImmutableDictionary();
        }

        /// <summary>
        /// Facilitates building the <see cref="UserContext"/> class
        /// </summary>
        public class ContextBuilder
        {
            /// <summary>
            /// Keys that have their own With method. WithCustom refuses these names so a typed
            /// property and its dictionary entry cannot disagree.
            /// </summary>
            internal static readonly ImmutableList<string> DefaultKeysList = new[]
            {
                DefaultKeys.Identifier, DefaultKeys.EmailAddress,
                DefaultKeys.TenantId,
                DefaultKeys.TenantGeo,
                DefaultKeys.TenantName, DefaultKeys.IPAddress,DefaultKeys.UserAgent
            }.ToImmutableList();

            /// <summary>
            /// Mirrors the typed properties under their DefaultKeys names and also holds custom
            /// entries. Dictionary.Add throws on a duplicate key, so each With method can be called
            /// at most once per builder.
            /// </summary>
            private readonly Dictionary<string, object> _contextValues;

            internal string Identifier { get; private set; }
            internal string EmailAddress { get; private set; }
            internal string TenantId { get; private set; }
            internal string TenantGeo { get; private set; }
            internal string TenantName { get; private set; }
            internal string IPAddress { get; private set; }
            internal string UserAgent { get; private set; }
            internal bool Anonymous { get; private set; }

            /// <summary>
            /// Wraps the live dictionary rather than copying it. UserContext makes the copy.
            /// </summary>
            internal ReadOnlyDictionary<string, object> Values
            {
                get { return new ReadOnlyDictionary<string, object>(_contextValues); }
            }

            public ContextBuilder(string identifier)
            {
                Identifier = identifier ?? throw new ArgumentNullException(nameof(identifier));
                // The identifier is always present in Values, under DefaultKeys.Identifier.
                _contextValues = new Dictionary<string, object>
                {
                    { DefaultKeys.Identifier, identifier }
                };
            }

            public ContextBuilder WithEmailAddress(string email)
            {
                EmailAddress = email ?? throw new ArgumentNullException(nameof(email));
                _contextValues.Add(DefaultKeys.EmailAddress, email);
                return this;
            }

            public ContextBuilder WithTenantId(string tenantId)
            {
                TenantId = tenantId ?? throw new ArgumentNullException(nameof(tenantId));
                _contextValues.Add(DefaultKeys.TenantId, tenantId);
                return this;
            }

            public ContextBuilder WithTenantGeo(string tenantGeo)
            {
                TenantGeo = tenantGeo ?? throw new ArgumentNullException(nameof(tenantGeo));
                _contextValues.Add(DefaultKeys.TenantGeo, tenantGeo);
                return this;
            }

            public ContextBuilder WithTenantName(string tenantName)
            {
                TenantName = tenantName ?? throw new ArgumentNullException(nameof(tenantName));
                _contextValues.Add(DefaultKeys.TenantName, tenantName);
                return this;
            }

            public ContextBuilder WithIPAddress(string ipAddress)
            {
                IPAddress = ipAddress ?? throw new ArgumentNullException(nameof(ipAddress));
                _contextValues.Add(DefaultKeys.IPAddress, ipAddress);
                return this;
            }

            public ContextBuilder WithUserAgent(string userAgent)
            {
                UserAgent = userAgent ?? throw new ArgumentNullException(nameof(userAgent));
                _contextValues.Add(DefaultKeys.UserAgent, userAgent);
                return this;
            }

            /// <summary>
            /// Used to set custom key, value pairs that are not part of the base context
            /// </summary>
            /// <param name="customValueKey">The custom key</param>
            /// <param name="customValue">The custom value</param>
            public ContextBuilder WithCustom(string customValueKey, object customValue)
            {
                // The match is exact and case-sensitive, so only the listed names are refused.
                // "Anonymous" is not in the list.
                if (DefaultKeysList.Contains(customValueKey))
                    throw new ArgumentException($"{customValueKey} is first class property. Use With{customValueKey}() to initialize.", nameof(customValueKey));

                // Custom values must be non-null. The key is checked first, so a reserved key with
                // a null value reports the key error.
                if (customValue == null)
                    throw new ArgumentNullException(nameof(customValue));

                _contextValues.Add(customValueKey, customValue);
                return this;
            }

            public ContextBuilder WithAnonymous(bool anonymous)
            {
                Anonymous = anonymous;
                // This uses the same string as DefaultKeys.Anonymous, so a second call, or a
                // custom "Anonymous" entry, makes Add throw.
                _contextValues.Add("Anonymous", anonymous);
                return this;
            }

            public UserContext Build() => new UserContext(this);
        }

        /// <summary>
        /// Used to provide the well known default keys used by this package.
        /// </summary>
        public static class DefaultKeys
        {
            public const string Identifier = "Identifier";
            public const string EmailAddress = "EmailAddress";
            public const string TenantId = "TenantId";
            public const string TenantGeo = "TenantGeo";
            public const string TenantName = "TenantName";
            public const string IPAddress = "IPAddress";
            public const string UserAgent = "UserAgent";
            public const string Anonymous = "Anonymous";
        }

        /// <summary>
        /// Returns a new instance of `UserContext` containing the default key values.
        /// This instance will be anonymous and does not have a default identifier
        /// </summary>
        public static UserContext Default()
        {
            // Uses the fixed identifier "anon" and marks the context anonymous. The flag Execute()
            // overloads with no argument use this context.
            return Builder("anon").WithAnonymous(true)
                .Build();
        }
    }
}
