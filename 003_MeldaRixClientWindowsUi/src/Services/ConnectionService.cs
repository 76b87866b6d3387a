/*
 * Decides whether the client is online by probing a status URL, and tells subscribers when that
 * changes. Start hooks the retry timer and network-address events, picks the US or EU host from
 * the account, and runs a first evaluation. EvaluateConnectionState probes under a lock shared by
 * all instances, and the ConnectionAvailable setter logs any change, updates
 * ConnectionCapabilities and raises ConnectionChanged on a pool thread. While offline, each failed
 * evaluation restarts a one-shot two-second timer, so probing repeats until it succeeds. Host
 * list, current host and proxy state are static and shared by every instance, and other members
 * report which capabilities and network types are usable.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Windows.Cbfs.GPO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Timers;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class ConnectionService : IConnectionService
    {
        private const string LogTag = "[Connection] ";
        private const int EvaluateConnectionIntervalMs = 2000;
        /// <summary>
        /// With 30, a failed probe is logged on the first attempt after a reset and then on every
        /// 30th, roughly once a minute at 2 s spacing plus probe time.
        /// </summary>
        private const int LogFailureOnCount = 30;

        private readonly IProxyAuthHandler proxyAuthHandler;
        private readonly ILogger logger;
        private readonly ISettingsProvider settingsProvider;
        private readonly IDefaultConnectionCapabilities defaultCapabilities;
        public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;
        /// <summary>
        /// Left disabled and one-shot by the constructor; only Start attaches its Elapsed handler.
        /// </summary>
        private readonly Timer ConnectionMonitorTimer = new Timer(EvaluateConnectionIntervalMs);
        private int reconnectTryCount;
        private bool simulateOfflineMode;

        /// <summary>
        /// Static, so evaluations from every instance are serialized, matching the static host and
        /// proxy fields they touch.
        /// </summary>
        private static readonly object ConnectionLock = new object();

        /// <summary>
        /// Interfaces of these types count as cellular in IsConnectionTypeAvailable.
        /// </summary>
        private readonly HashSet<NetworkInterfaceType> mobileNetworkTypes = new HashSet<NetworkInterfaceType>
        {
            NetworkInterfaceType.Wman,
            NetworkInterfaceType.Wwanpp,
            NetworkInterfaceType.Wwanpp2
        };

        private readonly HashSet<NetworkInterfaceType> wirelessNetworkTypes = new HashSet<NetworkInterfaceType>
        {
            NetworkInterfaceType.Wireless80211
        };

        private readonly IGpoService gpoService;

        public bool SimulateOfflineMode
        {
            get { return this.simulateOfflineMode; }
            set
            {
                // Only an actual change re-evaluates: true forces offline at once, false triggers
                // a real probe.
                if (this.simulateOfflineMode != value)
                {
                    this.simulateOfflineMode = value;
                    this.EvaluateConnectionState();
                }
            }
        }

        /// <summary>
        /// null means not evaluated yet; the getter reports that as offline.
        /// </summary>
        private bool? connectionAvailable = null;
        private bool ConnectionAvailable
        {
            get { return this.connectionAvailable.GetValueOrDefault(); }
            set
            {
                // Returns early only when a value is stored and equal to the new one, so the first
                // assignment, true or false, is always logged and announced.
                if (this.connectionAvailable.GetValueOrDefault() == value && this.connectionAvailable.HasValue)
                {
                    return;
                }

                this.logger.Info($"{LogTag}{this.connectionAvailable} -> {value}");

                // Proxy settings are refreshed only when moving to online from offline or from not
                // yet known.
                if (value == true && !this.connectionAvailable.GetValueOrDefault())
                {
                    proxyAuthHandler.RefreshMeldaRixClientConfiguration(WebRequest.GetSystemWebProxy());
                }

                this.connectionAvailable = value;

                // Capabilities are updated before the event so handlers read the new flags from
                // ConnectionCapabilities.
                SetConnectionCapabilities(this.connectionAvailable ?? false);

                // Any change resets the retry count, so the first failed probe after going offline
                // logs its error.
                this.reconnectTryCount = 0;
                if (this.ConnectionChanged != null)
                {
                    // Handlers run on a pool thread outside ConnectionLock; the event field is
                    // read again there, so after Reset clears it no handler is called.
                    Task.Run(() => this.ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs()
                    {
                        IsConnected = value,
                        ConnectionCapabilities = this.ConnectionCapabilities
                    })).Forget(null);
                }
            }
        }

        public ConnectionService(IProxyAuthHandler proxyAuthHandler, ILogger logger, ISettingsProvider settingsProvider, IDefaultConnectionCapabilities defaultCapabilities, IGpoService gpoService)
        {
            this.proxyAuthHandler = proxyAuthHandler;
            this.logger = logger;
            this.settingsProvider = settingsProvider;
            this.defaultCapabilities = defaultCapabilities;
            this.gpoService = gpoService;

            // don't auto reset or we'll get hundreds of logging messages when 
            // things are offline
            this.ConnectionMonitorTimer.AutoReset = false;
            this.ConnectionMonitorTimer.Enabled = false;
        }

        public void Start()
        {
            // Handlers are attached here rather than in the constructor, so nothing is probed
            // until Start runs.
            this.ConnectionMonitorTimer.Elapsed += ConnectionMonitorTimerOnElapsed;
            NetworkChange.NetworkAddressChanged += NetworkInformation_NetworkAddressChanged;
            // SetHosts keeps only the first list it receives, so the account at the first Start
            // fixes the hosts for the process.
            SetHostsBasedOnAccount(gpoService.Account);
            this.EvaluateConnectionState();
        }

        private void SetHostsBasedOnAccount(MeldaRixAccount? account)
        {
            // No account, or a control plane that is not EU, selects the US status URL.
            if (!account.HasValue || !SFEnvironment.IsEuAppControlPlane(account.Value.AppControlPlane))
            {
                // US is our default value
                ConnectionService.SetHosts(new[] {
                    new Uri("https://status-us.example/server/status")
                });
                return;
            }

            ConnectionService.SetHosts(new[] {
                new Uri("https://status-eu.example/server/status")
            });
        }

        private void ConnectionMonitorTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Runs once per Start of the timer, since AutoReset is false.
            this.EvaluateConnectionState();
        }

        private void SetConnectionCapabilities(bool isConnected)
        {
            this.ConnectionCapabilities = isConnected ? this.defaultCapabilities.Online : this.defaultCapabilities.Offline;
        }

        private void NetworkInformation_NetworkAddressChanged(object sender, EventArgs e)
        {
            this.logger.Info($"{LogTag}Network Status Changed");

            // Address changes trigger an immediate probe, independent of the retry timer.
            this.EvaluateConnectionState();
        }

        public bool ConnectionCapabilityAvailable(ConnectionCapability connectionCapability)
        {
            // HasFlag is true only when every bit of the argument is set; a zero argument always
            // gives true.
            return this.ConnectionCapabilities.HasFlag(connectionCapability);
        }

        /// <summary>
        /// Filled by SetConnectionCapabilities with the default online or offline flags; holds the
        /// enum's default until the first evaluation.
        /// </summary>
        public ConnectionCapability ConnectionCapabilities
        {
            get;
            set;
        }

        public void EvaluateConnectionState()
        {
            lock (ConnectionLock)
            {
                // Simulated offline makes no network calls and does not advance the retry count.
                if (this.simulateOfflineMode)
                {
                    this.ConnectionAvailable = false;
                }
                else
                {
                    // Post-increment: counts 0, 30 and 60 give true, so the 1st, 31st and 61st
                    // failed probe since the last reset are logged.
                    var logError = this.reconnectTryCount++ % LogFailureOnCount == 0;

                    // && short-circuits, so no HTTP request is made when no network interface is
                    // available.
                    this.ConnectionAvailable = IsNetworkAvailable() && this.CanConnectToMeldaRix(logError);
                }

                if (!this.ConnectionAvailable)
                {
                    // One-shot timer gives exactly one more evaluation about 2 s later; each
                    // further failure restarts it, and this includes simulated offline.
                    this.ConnectionMonitorTimer.Start();
                }
                else
                {
                    this.reconnectTryCount = 0;
                }
            }
        }

        public bool IsConnected()
        {
            return this.ConnectionAvailable;
        }

        private static bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Set when a failed probe's response asks for proxy authentication; cleared after a
        /// successful probe.
        /// </summary>
        public static bool RequireProxyAuth { get; private set; }
        public static Uri ProxyServerHost { get; private set; }
        /// <summary>
        /// When set, TrySetDefaultCredentials puts these on the system proxy in place of the
        /// default credentials.
        /// </summary>
        public static NetworkCredential ProxyCredentials { get; set; }

        /// <summary>
        /// Once set, HostsToTry yields only this host.
        /// </summary>
        public static Uri CurrentHost { get; set; }

        private static Uri[] AllHosts;        

        /// <summary>
        /// First call wins; later calls with other hosts are ignored.
        /// </summary>
        public static void SetHosts(Uri[] hosts)
        {
            if (AllHosts == null)
            {
                AllHosts = hosts;
            }
        }

        /// <summary>
        /// Enumerating AllHosts requires SetHosts to have run first.
        /// </summary>
        private static IEnumerable<Uri> HostsToTry
        {
            get
            {
                if (CurrentHost != null)
                {
                    yield return CurrentHost;
                }
                else
                {
                    foreach (Uri host in AllHosts)
                    {
                        yield return host;
                    }
                }
            }
        }

        private bool CanConnectToMeldaRix(bool logError = true)
        {
            string lastHost;
            // A saved host is restored only if it appears in the configured list, so a host saved
            // from the other region's list is ignored.
            if (CurrentHost == null &&
                this.settingsProvider.TryGetValue("LastHost", out lastHost) &&
                AllHosts.Any(h => h.ToString() == lastHost))
            {
                CurrentHost = new Uri(lastHost);
            }

            foreach (Uri host in HostsToTry)
            {
                try
                {
                    var handler = new HttpClientHandler
                    {
                        Proxy = WebRequest.GetSystemWebProxy(),
                        UseProxy = true
                    };

                    // Credentials are applied before the proxy check and the request that use this
                    // proxy.
                    TrySetDefaultCredentials(handler.Proxy);

                    logger.Trace($"{LogTag} Checking system proxy: {host}");
                    proxyAuthHandler.CheckAndUpdateCurrentProxy(handler.Proxy, host);
                    logger.Trace($"{LogTag} Proxy check finished: {host}");

                    var client = new HttpClient(handler);
                    // A probe waits at most 15 s; a timeout surfaces as an exception handled
                    // below.
                    client.Timeout = TimeSpan.FromMilliseconds(15000);

                    // Current UTC ticks make each URL unique, so caches along the way cannot
                    // return an earlier answer, e.g. .../server/status?_cache=<ticks>.
                    var request = new HttpRequestMessage(HttpMethod.Get, $"{host}" + "?_cache=" + DateTime.UtcNow.Ticks);
                    // .Result blocks while ConnectionLock is held, and failures arrive wrapped in
                    // an AggregateException.
                    var response = client.SendAsync(request).Result;
                    var content = response.Content.ReadAsStringAsync().Result;

                    // Saved whenever a body was read, before checking it, so a host that answers
                    // with any body becomes the remembered one.
                    this.settingsProvider["LastHost"] = host.ToString();
                    this.settingsProvider.Save();

                    // The connection counts as up only if the body equals "MeldaRix", ignoring
                    // case. Any other reply, such as a captive portal page, reads as offline.
                    var result = "MeldaRix".Equals(content, StringComparison.OrdinalIgnoreCase);
                    if (result)
                    {
                        RequireProxyAuth = false;
                        logger.Info("[Connection] Connected to MeldaRix");
                    }

                    // The first host that answers decides; further hosts are tried only when a
                    // request throws.
                    return result;
                }
                catch (Exception ex)
                {
                    if (logError)
                    {
                        this.LogConnectionError(ex);
                    }

                    // Looks two levels down the exception chain for a WebException whose response
                    // carries a Proxy-Authenticate header, and only then starts proxy
                    // authentication.
                    if (ex.InnerException?.InnerException is WebException webException &&
                        webException.Response?.ResponseUri != null &&
                        webException.Response.Headers.AllKeys.Contains("Proxy-Authenticate"))
                    {
                        logger.Info("[Connection]  Proxy authentication required");
                        ProxyServerHost = webException.Response.ResponseUri;
                        RequireProxyAuth = true;
                        proxyAuthHandler.StartProxyAuth(ProxyServerHost);
                    }
                }
            }

            // Reached when every host threw or the list was empty.
            return false;
        }

        private void LogConnectionError(Exception ex)
        {
            // Flatten merges nested aggregates; logging their first inner exception shows the
            // actual cause rather than the wrapper.
            var actualException = ((ex as AggregateException)?.Flatten().InnerException) ?? ex;
            this.logger.Error($"{LogTag}Failed to connect to MeldaRix ---> {actualException.GetType().FullName}: {actualException.Message}");
        }

        // Try to set proxy.useDefaultCreadentials = true
        // Proxy is an instance of internal class System.net.WebProxyWrapper - so to my knowledge
        // The only way to do this is to set it using reflection
        public static void TrySetDefaultCredentials(IWebProxy proxy)
        {
            // The logger may be null, hence the ?. on every use.
            var logger = ServiceLocator.Current?.GetInstance<ILogger>();
            try
            {
                // Reads a non-public instance field named webProxy; proxies without it return
                // early after logging.
                var fieldInfo = proxy?.GetType().GetField("webProxy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (fieldInfo == null)
                {
                    logger?.Error("TrySetDefaultCredentials - Could not find 'webProxy' field");
                    return;
                }

                WebProxy webProxy = (WebProxy)fieldInfo.GetValue(proxy);
                if (webProxy == null)
                {
                    logger?.Error("TrySetDefaultCredentials - 'webProxy' was null");
                    return;
                }

                // Explicit credentials are assigned after UseDefaultCredentials, so when present
                // they replace the default ones.
                webProxy.UseDefaultCredentials = true;
                if (ProxyCredentials != null)
                    webProxy.Credentials = ProxyCredentials;
            }
            catch (Exception e)
            {
                logger?.Error(e, "Failed to set UseDefaultCredentials");
            }
        }

        public bool IsConnectionTypeAvailable(ConnectionType type)
        {
            // Keeps interfaces that are up, not described as virtual or as the loopback adapter,
            // and not of loopback type or type 131.
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(FilterNetworkInterfaces)
                .Where(x => FilterNetworkInterfaceTypes(x.NetworkInterfaceType))
                .ToList();

            // With no usable interfaces every connection type reports unavailable.
            if (networkInterfaces.Count == 0)
            {
                return false;
            }

            // Flags are tested Cellular, then Wifi, then Lan, and the first present decides, so
            // Cellular|Wifi answers only for cellular.
            if (type.HasFlag(ConnectionType.Cellular))
            {
                return networkInterfaces.Any(x => this.mobileNetworkTypes.Contains(x.NetworkInterfaceType));
            }

            if (type.HasFlag(ConnectionType.Wifi))
            {
                return networkInterfaces.Any(x => this.wirelessNetworkTypes.Contains(x.NetworkInterfaceType));
            }

            if (type.HasFlag(ConnectionType.Lan))
            {
                // Only interfaces whose type is exactly Ethernet count as LAN.
                return networkInterfaces.Any(x => x.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
            }

            return false;
        }

        private static bool FilterNetworkInterfaces(NetworkInterface networkInterface)
        {
            if (networkInterface.OperationalStatus != OperationalStatus.Up)
            {
                return false;
            }

            // Any description containing "virtual" in any letter case is dropped.
            if (networkInterface.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            if (networkInterface.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        private static bool FilterNetworkInterfaceTypes(NetworkInterfaceType type)
        {
            // Tunnel (131)
            // Loopback (24)
            if (type == NetworkInterfaceType.Loopback || (int)type == 131)
            {
                return false;
            }

            return true;
        }

        public bool UserAllowsForConnectionCapability(ConnectionCapability requiredCapability, object user)
        {
            if (requiredCapability == ConnectionCapability.FileUploadRequests ||
                requiredCapability == ConnectionCapability.FileDownloadRequests)
            {
                // The flag check comes first, so offline capabilities deny transfers before the
                // user setting is consulted.
                if (!this.ConnectionCapabilityAvailable(requiredCapability))
                {
                    return false;
                }

                var localUser = user as ILocalUser;
                if (localUser != null)
                {
                    // Cellular present and no Wi-Fi lets the user's cellular setting decide, even
                    // if Ethernet is also up.
                    if (this.IsConnectionTypeAvailable(ConnectionType.Cellular) &&
                          !this.IsConnectionTypeAvailable(ConnectionType.Wifi))
                    {
                        return localUser.CelluarDataTransferEnabled;
                    }

                    // On Wi-Fi, or with no cellular interface, transfers follow the online state.
                    return this.IsConnected();
                }
            }

            // Other capabilities, and users that are not ILocalUser, rely on the flags alone.
            return this.ConnectionCapabilityAvailable(requiredCapability);
        }

        public void Reset()
        {
            // Drops all subscribers and restarts error-log counting; the timer and network
            // handlers stay attached.
            this.ConnectionChanged = null;
            this.reconnectTryCount = 0;
        }
    }
}
