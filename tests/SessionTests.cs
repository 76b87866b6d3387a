using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.Windows.Cbfs.Auth;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.WebPop;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.ConnectorAuth;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using MeldaRix.Client.Windows.Ui.Auth;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Config;
using MeldaRix.Client.Windows.Ui.Settings;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Sign-in, session and account: the token kept fresh and handed back when the server revokes
    /// it, the device id, the connection and proxy checks, and the user's connected state. The
    /// login window, the sign-in pages and SfWindowsApp are WPF and do not load under Mono.
    /// </summary>
    [Collection("ServiceLocator")]
    public class SessionTests
    {
        [Fact]
        public async Task AnAlmostExpiredTokenIsRefreshedOnceForCallersAtTheSameTime()
        {
            // Every refresh through this service waits until Release, so both calls below start
            // while the first refresh is still pending.
            var oAuthService = new GatedOAuthService();
            var session = new Session(oAuthService);
            // The test treats a token with two minutes left as due for refresh, unlike the
            // eight-hour token later on.
            session.SignIn(TimeSpan.FromMinutes(2));
            var oldToken = session.Token;

            // Neither call is awaited yet, so the second is made while the first refresh is
            // blocked at the gate.
            var first = session.Refresher.RefreshIfExpired();
            var second = session.Refresher.RefreshAfterAuthFailure(oldToken);
            // The gate opens only after both calls have started, so neither can finish before the
            // other has reached the refresher.
            oAuthService.Release();
            await Task.WhenAll(first, second);

            // A count of one shows that the two callers shared a single refresh rather than each
            // starting their own.
            Assert.Equal(1, oAuthService.Refreshes);
            // The refreshed token is stored under the OAuthTokenPath of the local user that
            // Session places in its identity.
            Assert.Equal("token-id", session.Store.Stored.Single().tokenId);
            Assert.NotEqual(oldToken.AccessToken, session.Token.AccessToken);
            // The stored instance is the same one the client now uses as its bearer credential.
            Assert.Same(session.Token, session.Store.Stored.Single().token);

            // A failed token that is no longer the current one is not refreshed, and neither is a
            // token with hours left.
            await session.Refresher.RefreshAfterAuthFailure(oldToken);
            // Signing in again replaces the client's credential with a token that has eight hours
            // left, which RefreshIfExpired leaves alone, so the count stays at one.
            session.SignIn(TimeSpan.FromHours(8));
            await session.Refresher.RefreshIfExpired();
            Assert.Equal(1, oAuthService.Refreshes);
        }

        [Fact]
        public async Task AFailedRefreshReachesTheCallerAndDoesNotBlockTheNext()
        {
            // With no service passed in, Session refreshes through the real OAuthService over its
            // own client.
            var session = new Session();
            // A null refresh token makes the refresh fail, and the test expects the
            // OAuthErrorException to be passed through to the awaiting caller.
            session.SignIn(TimeSpan.FromHours(8), refreshToken: null);

            await Assert.ThrowsAsync<OAuthErrorException>(() => session.Refresher.RefreshAfterAuthFailure(session.Token));

            // A fresh sign-in that has a refresh token succeeds, so the earlier failure left
            // nothing pending. Only this refresh reaches the store, which gives a count of one.
            session.SignIn(TimeSpan.FromHours(8));
            await session.Refresher.RefreshAfterAuthFailure(session.Token);
            Assert.Equal(1, session.Store.Stored.Count);
        }

        [Fact]
        public async Task ARevokedTokenIsRefreshedAndTheCallRunAgain()
        {
            var session = new Session();
            session.SignIn(TimeSpan.FromHours(8));
            var oldToken = session.Token;
            var calls = 0;
            // The query throws invalid_grant on its first run and returns a user on later runs, so
            // calls counts the runs and two means exactly one retry.
            var query = new Query<User>(session.Client, _ => ++calls == 1
                ? throw new OAuthErrorException(new OAuthError { Error = "invalid_grant" })
                : new User { Id = "u1" });

            var user = await session.Client.ExecuteAsync(query);

            Assert.Equal("u1", user.Id);
            Assert.Equal(2, calls);
            // The retry ran with a new access token, so the client refreshed before running the
            // query again.
            Assert.NotEqual(oldToken.AccessToken, session.Token.AccessToken);
            // The retried call succeeded, so no credential status message was published.
            Assert.Empty(session.CredentialMessages);
        }

        [Fact]
        public async Task ACredentialTheServerRefusesEndsTheSessionAndOtherErrorsReachTheCaller()
        {
            var session = new Session();
            session.SignIn(TimeSpan.FromHours(8));
            var oldToken = session.Token;
            // A 401 whose request address lies under the client's BaseUri, so it is attributed to
            // the provider's own service.
            var refused = new WebAuthenticationException("401", Enumerable.Empty<System.Net.Http.Headers.AuthenticationHeaderValue>(), null)
            {
                RequestUri = new Uri(session.Client.BaseUri, "Items(x)")
            };

            // The client reacts to the refusal but still rethrows the exception to the caller.
            await Assert.ThrowsAsync<WebAuthenticationException>(() => session.Client.ExecuteAsync(new Query<User>(session.Client, _ => throw refused)));

            // The Failed status arrives on the Session messenger and is collected into
            // CredentialMessages. TryTake waits up to five seconds in case the message is
            // published asynchronously.
            Assert.True(session.CredentialMessages.TryTake(out var message, 5000));
            Assert.Equal(CredentialStatus.Failed, message.Status);
            // The app signs out only for a failure of its own provider's address.
            Assert.True(CoreUtils.IsMeldaRixProvider(message.ResourceUri));
            // A refused credential is not refreshed: the client keeps the same token instance.
            Assert.Same(oldToken, session.Token);

            // A record the server does not hold fails as the callers expect, with no sign-out.
            var notFound = await Assert.ThrowsAsync<ODataException>(() => session.Client.ExecuteAsync(session.Client.Users.Get("nobody")));
            Assert.Equal(HttpStatusCode.NotFound, notFound.Code);
            // Waiting 300 ms with nothing taken shows the NotFound produced no credential message.
            Assert.False(session.CredentialMessages.TryTake(out _, 300));
        }

        [Fact]
        public void TheDeviceIdIsKeptForTheNextRun()
        {
            // Both providers share this settings file on the real file system, so the second
            // provider reads what the first one wrote.
            var settings = new SettingsProvider("session-tests.settings", new FileSystem(), new Lazy<ILogger>(() => new Log()));
            var deviceId = Guid.NewGuid().ToString("N");

            // One provider writes the id, and a second provider built from scratch must read the
            // same value back.
            new DeviceIdProvider(new FileSystem(), new Log(), settings, new AuthRegistryWrapper(), null).DeviceId = deviceId;

            Assert.Equal(deviceId, new DeviceIdProvider(new FileSystem(), new Log(), settings, new AuthRegistryWrapper(), null).DeviceId);
        }

        [Fact]
        public void TheAppIsOnlineOnlyWhileTheStatusHostAnswersAndIsOfflineWhenAskedTo()
        {
            // StatusHost listens on a free loopback port and stops listening when it is disposed.
            using (var statusHost = new StatusHost())
            {
                // ConnectionService reaches the logger and identity through the static locator, so
                // the locator is set before the service is built.
                SetLocator(new IdentityService());
                var proxyHandler = new ProxyHandlerProbe();
                var settings = new SettingsProvider("session-tests.settings", new FileSystem(), new Lazy<ILogger>(() => new Log()));
                var connection = new ConnectionService(proxyHandler, new Log(), settings, new DefaultConnectionCapabilities(), null);
                // Change events are queued so that each one can be awaited with a timeout, even if
                // it is raised on another thread.
                var changes = new BlockingCollection<ConnectionChangedEventArgs>();
                connection.ConnectionChanged += (_, e) => changes.Add(e);
                // CurrentHost is static, and the finally block resets it so later tests do not
                // inherit the local address.
                ConnectionService.CurrentHost = statusHost.Uri;
                try
                {
                    statusHost.Reply = "MeldaRix";
                    connection.EvaluateConnectionState();
                    Assert.True(connection.IsConnected());
                    Assert.True(changes.TryTake(out var online, 5000));
                    Assert.True(online.IsConnected);
                    // The upload capability is allowed only while the connection is up. The
                    // offline step below expects false.
                    Assert.True(connection.UserAllowsForConnectionCapability(ConnectionCapability.FileUploadRequests, null));
                    // Coming online reconfigures the client with the system proxy.
                    Assert.Equal(1, proxyHandler.Refreshes);
                    // The address that answered is saved under LastHost in the settings.
                    Assert.True(settings.TryGetValue("LastHost", out string lastHost));
                    Assert.Equal(statusHost.Uri.ToString(), lastHost);

                    // Any other answer, a captive portal's page say, reads as offline.
                    statusHost.Reply = "<html>Sign in to the hotel network</html>";
                    connection.EvaluateConnectionState();
                    Assert.False(connection.IsConnected());
                    // Going offline also raises ConnectionChanged, this time with IsConnected
                    // false.
                    Assert.True(changes.TryTake(out var offline, 5000));
                    Assert.False(offline.IsConnected);
                    Assert.False(connection.UserAllowsForConnectionCapability(ConnectionCapability.FileUploadRequests, null));

                    statusHost.Reply = "MeldaRix";
                    // Coming back online reconfigures the proxy a second time, which gives the
                    // count of two checked below.
                    connection.EvaluateConnectionState();
                    Assert.True(connection.IsConnected());
                    // The simulated offline flag makes IsConnected false without a new evaluation,
                    // and it does not add a proxy refresh.
                    connection.SimulateOfflineMode = true;
                    Assert.False(connection.IsConnected());
                    Assert.Equal(2, proxyHandler.Refreshes);
                }
                finally
                {
                    ConnectionService.CurrentHost = null;
                }
            }
        }

        [Fact]
        public void ProxyCredentialsAndAChangedSystemProxyReconfigureTheSignedInClient()
        {
            var identity = new IdentityService();
            // The client is registered in the locator because the handler reconfigures the client
            // it finds there, as the ProxyConfiguration assertion shows.
            var client = new InternalMeldaRixClient();
            var messenger = new Messenger();
            SetLocator(identity, client);
            var changed = 0;
            // Counts the client-changed messages sent on this messenger, one for each
            // reconfiguration the handler makes.
            messenger.Register<MeldaRixClientChangedMessage>(this, _ => changed++);
            var handler = new ProxyAuthHandler(new Log(), messenger, new DefaultConfigurationFactory(new Log()));
            var host = new Uri("https://status.example/server/status");
            // The probe sends every address through the given proxy until Proxy is set to null.
            var proxy = new ProxyProbe { Proxy = new Uri("http://proxy.example:8080") };
            var credential = new NetworkCredential("user", "secret");

            // Before sign-in the proxy is not looked at.
            handler.CheckAndUpdateCurrentProxy(proxy, host);
            Assert.Equal(0, changed);

            // Setting AppUser is what makes the handler treat the user as signed in.
            identity.AppUser = new User { Id = "u1" };
            try
            {
                // FinishProxyAuth stores the credential in the static ProxyCredentials, which the
                // finally block clears for later tests.
                handler.FinishProxyAuth(proxy, credential);
                Assert.Same(credential, ConnectionService.ProxyCredentials);
                Assert.Same(proxy, client.Configuration.ProxyConfiguration);
                Assert.Equal(1, changed);

                // Together these two checks add only one change, taking the count from one to two,
                // so repeating a check with nothing new changes nothing.
                handler.CheckAndUpdateCurrentProxy(proxy, host);
                handler.CheckAndUpdateCurrentProxy(proxy, host);
                Assert.Equal(2, changed);
                // A different proxy address triggers a reconfiguration.
                proxy.Proxy = new Uri("http://other-proxy.example:8080");
                handler.CheckAndUpdateCurrentProxy(proxy, host);
                // Dropping the proxy triggers one more, and repeating that check does not, which
                // takes the count from two to four.
                proxy.Proxy = null;
                handler.CheckAndUpdateCurrentProxy(proxy, host);
                handler.CheckAndUpdateCurrentProxy(proxy, host);
                Assert.Equal(4, changed);
            }
            finally
            {
                ConnectionService.ProxyCredentials = null;
            }
        }

        [Fact]
        public async Task TheUserIsConnectedOnlyWhileSignedInAndOnline()
        {
            using (var statusHost = new StatusHost())
            {
                var messenger = new Messenger();
                // The client already has a current user, so signing in has someone to connect as.
                var client = new InternalMeldaRixClient { CurrentUser = new User { Id = "u1", Email = "ann@acme.example" } };
                var identity = new IdentityService();
                SetLocator(identity);
                var settings = new SettingsProvider("session-tests.settings", new FileSystem(), new Lazy<ILogger>(() => new Log()));
                // A LoginService over the real DbPathProvider, with an application config that has
                // remembered login details turned on.
                var loginService = new LoginService(messenger, client, identity, new RoamingLocalUserService(), new AppConfig(
                    oAuthClientId: "id", oAuthClientSecret: "secret", connectors: ConnectorGroups.KnownConnectors, cbfsAppName: "VelvaNo.exe",
                    displayName: "VelvaNo", appFolderName: "VelvaNo", rememberLoginDetails: true), new DbPathProvider(new CacheRootPathProvider(new GpoService(), settings, new Log())));
                // The login window answers with the authorization the sign-in page got.
                messenger.Register<StartWebPopAuthMessage>(this, _ => messenger.Send(new FinishWebPopAuthMessage(
                    new OAuthAuthorizationCode { Code = "code", Subdomain = "acme", ApplicationControlPlane = "cloud-app.example" })));
                // A separate ConnectionService whose proxy refreshes go to a probe, so no real
                // proxy settings are touched.
                var connection = new ConnectionService(new ProxyHandlerProbe(), new Log(), settings, new DefaultConnectionCapabilities(), null);
                // UserConnectionService combines the connection state with the login state. The
                // checks after each change below poll with SpinWait because its updates can arrive
                // later.
                var userConnection = new UserConnectionService(connection, loginService, new Log(), TaskScheduler.Default);
                ConnectionService.CurrentHost = statusHost.Uri;
                try
                {
                    statusHost.Reply = "MeldaRix";
                    userConnection.Initialize();
                    connection.EvaluateConnectionState();
                    // The host answers, but no one has signed in yet, so the user does not count
                    // as connected.
                    Assert.False(userConnection.IsUserConnected);

                    // CreateSession runs the web-pop exchange through the messenger handler
                    // registered above and must report success.
                    Assert.True(await loginService.CreateSession(false));
                    Assert.True(SpinWait.SpinUntil(() => userConnection.IsUserConnected, 5000));

                    // Simulated offline mode alone should drop the user's connected state, and
                    // clearing the flag should restore it.
                    connection.SimulateOfflineMode = true;
                    Assert.True(SpinWait.SpinUntil(() => !userConnection.IsUserConnected, 5000));
                    connection.SimulateOfflineMode = false;
                    Assert.True(SpinWait.SpinUntil(() => userConnection.IsUserConnected, 5000));

                    // Right after DeleteSession the user must already be disconnected, so this
                    // check does not poll.
                    await loginService.DeleteSession(LogoutReason.UserLoggedOut);
                    Assert.False(userConnection.IsUserConnected);
                }
                finally
                {
                    ConnectionService.CurrentHost = null;
                }
            }
        }

        [Fact]
        public async Task ACodeSignsItsUserInAndEachUserWorksOnDatabasesOfTheirOwnThatSigningOutClosesAndClearingTheCacheDeletes()
        {
            // Builds the full application container and points the global locator at it.
            var app = new App();

            // The code sent back to the login window is the user id itself, so this signs that
            // user in.
            await app.SignIn("ann");
            Assert.Equal("ann", app.Identity.AppUser.Id);
            Assert.Equal("acme", app.Identity.LocalUser.Subdomain);
            var annFolder = app.UserFolder;
            // Every user database opens its file, named after the database, inside the signed-in
            // user's own folder.
            Assert.All(app.Databases.UserDatabases, db => Assert.Equal(Path.Combine(annFolder, db.Name), db.GetAsyncConnection().DatabasePath));
            // The token file lives in the same per-user folder.
            Assert.Equal(annFolder, Path.GetDirectoryName(app.Identity.LocalUser.OAuthTokenPath));

            // Signing out with the cache cleared closes the databases and deletes the whole user
            // folder.
            await app.SignOut(LogoutReason.UserLoggedOutWithCacheCleared);
            Assert.All(app.Databases.UserDatabases, db => Assert.False(db.IsInitialized));
            Assert.False(Directory.Exists(annFolder));
            // The next sign-in compares its user with this one to restart for a user switch.
            Assert.Equal("ann", app.Identity.AppUser.Id);

            // The second user gets a folder of their own, separate from the first user's.
            await app.SignIn("bob");
            var bobFolder = app.UserFolder;
            Assert.NotEqual(annFolder, bobFolder);
            Assert.All(app.Databases.UserDatabases, db => Assert.Equal(Path.Combine(bobFolder, db.Name), db.GetAsyncConnection().DatabasePath));

            // Every sign-out closes the user's databases; only clearing the cache deletes them.
            await app.SignOut(LogoutReason.UserLoggedOut);
            Assert.All(app.Databases.UserDatabases, db => Assert.False(db.IsInitialized));
            Assert.True(Directory.Exists(bobFolder));
            // A plain sign-out leaves the folder in place, so the test deletes it itself.
            Directory.Delete(bobFolder, true);
        }

        /// <summary>
        /// The app's container as Ioc.Setup builds it, on the in-memory server, with the login
        /// window answering each sign-in with the code of the user signing in, and sign-in and
        /// sign-out taken in SfWindowsApp's steps.
        /// </summary>
        private class App
        {
            /// <summary>
            /// Each App has its own container, so services registered by one App never leak into
            /// another.
            /// </summary>
            private readonly SimpleIoc ioc = new SimpleIoc();
            /// <summary>
            /// The authorization code that the login-window handler sends back. SignIn sets it
            /// before each session is created.
            /// </summary>
            private string code;

            public App()
            {
                // The global locator is pointed at this container, so static lookups made by the
                // registered services resolve here.
                CommonServiceLocator.ServiceLocator.SetLocatorProvider(() => ioc);
                new ServiceRegister().RegisterServices(ioc, null);
                // Each sign-in request is answered at once with the current code and a fixed
                // subdomain and control plane.
                Messenger.Register<StartWebPopAuthMessage>(this, _ => Messenger.Send(new FinishWebPopAuthMessage(
                    new OAuthAuthorizationCode { Code = code, Subdomain = "acme", ApplicationControlPlane = "cloud-app.example" })));
            }

            /// <summary>
            /// Each property resolves from the container on every read, so it returns whatever
            /// instance the container holds at that moment.
            /// </summary>
            public IMessenger Messenger => ioc.GetInstance<IMessenger>();

            public ILoginService Login => ioc.GetInstance<ILoginService>();

            public IIdentityService Identity => ioc.GetInstance<IIdentityService>();

            /// <summary>
            /// The cast to the concrete manager gives the tests access to UserDatabases.
            /// </summary>
            public SFWindowsDatabaseManager Databases => (SFWindowsDatabaseManager)ioc.GetInstance<ISFWindowsDatabaseManager>();

            public IRemoteWipeService Wipe => ioc.GetInstance<IRemoteWipeService>();

            /// <summary>
            /// Combines the database folder path with the local user's database guid. It needs a
            /// signed-in LocalUser.
            /// </summary>
            public string UserFolder => Path.Combine(ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Database.IDbPathProvider>().DbFolderPath, Identity.LocalUser.UserDBGuid);

            /// <summary>
            /// Runs the remote-wipe check, creates the session and opens the user's databases, in
            /// that order.
            /// </summary>
            public async Task SignIn(string user)
            {
                code = user;
                await Wipe.CheckAndPerformRemoteWipeIfNeeded();
                Assert.True(await Login.CreateSession(false));
                await Databases.InitializeUserDatabases(Identity.LocalUser);
            }

            public async Task SignOut(LogoutReason reason)
            {
                // The logout action chosen for the reason runs first, and the session is deleted
                // after it.
                await ioc.GetInstance<ILogoutActionFactory>().GetLogoutAction(reason).ExecuteAsync();
                await Login.DeleteSession(reason);
            }
        }

        /// <summary>
        /// The app's locator, as Ioc.Setup sets it, holding what the code under test reaches
        /// statically: the logger, the identity and, once built, the API client.
        /// </summary>
        private static void SetLocator(IIdentityService identity, IMeldaRixClient client = null)
        {
            // A new container on every call replaces whatever locator an earlier test installed.
            var ioc = new SimpleIoc();
            ioc.Register<ILogger>(() => new Log());
            ioc.Register(() => identity);
            // The client is registered only when it is given, so callers that need no client leave
            // it out.
            if (client != null)
            {
                ioc.Register(() => client);
            }

            CommonServiceLocator.ServiceLocator.SetLocatorProvider(() => ioc);
        }

        /// <summary>
        /// The API client as ServiceRegister builds it, over the in-memory server, with a signed-in
        /// user whose token is stored under "token-id".
        /// </summary>
        private class Session
        {
            public Session(IOAuthService oAuthService = null)
            {
                var messenger = new Messenger();
                messenger.Register<CredentialStatusMessage>(this, CredentialMessages.Add);
                // The lazy delegate captures the variable, not its value, so it returns the client
                // assigned further down. CurrentTokenWrapper and OAuthService must not evaluate it
                // before that assignment.
                SFWindowsMeldaRixClient client = null;
                var clientLazy = new Lazy<IMeldaRixClient>(() => client);
                var tokenWrapper = new CurrentTokenWrapper(clientLazy);
                // The gated service is used when one is passed in, and the real OAuthService
                // otherwise.
                var oAuthServiceFactory = new OAuthServiceFactory(new Lazy<IOAuthService>(() => oAuthService ?? new OAuthService(client, "id", "secret")));
                // OAuthTokenPath is "token-id", and the tests expect refreshed tokens to be stored
                // under that id.
                var identity = new IdentityService { LocalUser = new GlobalDbUser { Id = "u1", OAuthTokenPath = "token-id" } };
                // Store can be used here because auto-property initializers run before the
                // constructor body.
                Refresher = new TokenRefresher(oAuthServiceFactory, Store, identity, new RoamingLocalUserService(), tokenWrapper, new Log());
                // A connection service with null settings, used only so the client can be built.
                var connection = new ConnectionService(new ProxyHandlerProbe(), new Log(), null, new DefaultConnectionCapabilities(), null);
                client = new SFWindowsMeldaRixClient(new DefaultConfigurationFactory(new Log()), Refresher, tokenWrapper, new ApiCallHeaders(new Reporting()),
                    messenger, DefaultClientCapabilities.Default, new HardQuotaService(), new HardQuotaExceptionDecider(), connection, new RequestExecutor());
                Client = client;
            }

            public SFWindowsMeldaRixClient Client { get; }

            public TokenRefresher Refresher { get; }

            public TokenStore Store { get; } = new TokenStore();

            public BlockingCollection<CredentialStatusMessage> CredentialMessages { get; } = new BlockingCollection<CredentialStatusMessage>();

            /// <summary>
            /// Reads the bearer credential registered for BaseUri. The result is null when there is
            /// no credential or it is not an OAuth2 credential.
            /// </summary>
            public OAuthToken Token => (Client.GetCredential(Client.BaseUri, "Bearer") as MeldaRix.Api.Client.Credentials.OAuth2Credential)?.OAuthToken;

            /// <summary>
            /// Each call attaches a new random access token that expires lifetime from now. Passing
            /// a null refreshToken makes any refresh fail.
            /// </summary>
            public void SignIn(TimeSpan lifetime, string refreshToken = "refresh")
            {
                Client.AddOAuthCredentials(new OAuthToken { AccessToken = Guid.NewGuid().ToString("N"), RefreshToken = refreshToken, ExpirationDate = DateTimeOffset.Now + lifetime });
            }
        }

        /// <summary>
        /// Refreshes tokens only once released, so that callers can meet a refresh in progress.
        /// </summary>
        private class GatedOAuthService : IOAuthService
        {
            /// <summary>
            /// The gate completes once, so Release can be called only once per instance.
            /// </summary>
            private readonly TaskCompletionSource<bool> gate = new TaskCompletionSource<bool>();
            private int refreshes;

            public int Refreshes => refreshes;

            public string ClientId { get; set; }

            public string ClientSecret { get; set; }

            public void Release()
            {
                gate.SetResult(true);
            }

            public async Task<OAuthToken> RefreshOAuthTokenAsync(OAuthToken token, CancellationToken cancellationToken = default(CancellationToken))
            {
                // The count goes up before the wait, so Refreshes includes refreshes that are
                // still blocked.
                Interlocked.Increment(ref refreshes);
                await gate.Task;
                // The new token keeps the old refresh token and lasts eight hours.
                return new OAuthToken { AccessToken = Guid.NewGuid().ToString("N"), RefreshToken = token.RefreshToken, ExpirationDate = DateTimeOffset.Now.AddHours(8) };
            }

            public string GetAuthorizationUrl(string domain, string responseType, string clientId, string redirectUrl, string state, System.Collections.Generic.Dictionary<string, string> additionalQueryStringParams, string subdomain)
            {
                // Members the tests never reach throw to make any unexpected use visible.
                throw new NotSupportedException();
            }

            public IQuery<OAuthToken> GetRefreshOAuthTokenQuery(OAuthToken token)
            {
                throw new NotSupportedException();
            }
        }

        private class TokenStore : ICredentialStorageProvider
        {
            /// <summary>
            /// A ConcurrentBag because refreshes may store tokens from thread-pool threads. Every
            /// call adds an entry, with no removal of duplicates.
            /// </summary>
            public ConcurrentBag<(OAuthToken token, string tokenId)> Stored { get; } = new ConcurrentBag<(OAuthToken token, string tokenId)>();

            public void StoreOAuthToken(OAuthToken token, string tokenId)
            {
                Stored.Add((token, tokenId));
            }
        }

        /// <summary>
        /// Answers GET on its address with Reply, as the server's status page does.
        /// </summary>
        private class StatusHost : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            public StatusHost()
            {
                // Binding to port 0 lets the system choose a free port, which is read back and
                // then released for the HttpListener.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Uri = new Uri($"http://localhost:{port}/server/status");
                // HttpListener prefixes must end with a slash, and the status address falls under
                // this one.
                listener.Prefixes.Add($"http://localhost:{port}/server/");
                listener.Start();
                // The serving loop runs on the thread pool so the constructor can return.
                Task.Run(Serve);
            }

            public Uri Uri { get; }

            public string Reply { get; set; }

            public void Dispose()
            {
                listener.Close();
            }

            private async Task Serve()
            {
                // The loop ends when the listener closes: GetContextAsync then throws, and the
                // catch returns.
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    // Reply is read for each request, so changing it affects the next answer. A
                    // null Reply gives an empty body.
                    var body = Encoding.UTF8.GetBytes(Reply ?? string.Empty);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
        }

        private class ProxyHandlerProbe : IProxyAuthHandler
        {
            /// <summary>
            /// Counts client reconfigurations. The other members do nothing.
            /// </summary>
            public int Refreshes { get; private set; }

            public void StartProxyAuth(Uri proxyHost)
            {
            }

            public void FinishProxyAuth(IWebProxy proxy, NetworkCredential proxyCredential)
            {
            }

            public void CheckAndUpdateCurrentProxy(IWebProxy proxy, Uri host)
            {
            }

            public void RefreshMeldaRixClientConfiguration(IWebProxy proxy)
            {
                Refreshes++;
            }
        }

        /// <summary>
        /// A system proxy: Proxy for every address, or none when it is null.
        /// </summary>
        private class ProxyProbe : IWebProxy
        {
            public Uri Proxy { get; set; }

            public ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination)
            {
                // When there is no proxy, the destination itself is returned and IsBypassed
                // reports true.
                return Proxy ?? destination;
            }

            public bool IsBypassed(Uri host)
            {
                return Proxy == null;
            }
        }
    }
}
