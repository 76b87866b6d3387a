// Stand-in for the product's sign-in: MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.
using System;
using System.IO;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.WebPop;
using MeldaRix.Client.Windows.Cbfs.Database;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;

namespace MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth
{
    public interface IAppUsagePermissionService
    {
        Task<bool> CanUseApp();
    }

    /// <summary>
    /// Nothing here can confirm that this installation may be used, so the check never passes.
    /// </summary>
    public class AppUsagePermissionService : IAppUsagePermissionService
    {
        public Task<bool> CanUseApp()
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Keeps the device id and the user id under the app's registry key.
    /// </summary>
    public class AuthRegistryWrapper : IAuthRegistryWrapper
    {
        private const string AppKey = "SOFTWARE\\Obrotro\\VelvaNo";
        private const string DeviceIdValueName = "DeviceId";
        private const string UserIdValueName = "UserId";

        public string UserId => ReadValue(UserIdValueName);

        public string GetDeviceId()
        {
            return ReadValue(DeviceIdValueName);
        }

        public void SetDeviceId(string deviceId)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(AppKey))
            {
                key.SetValue(DeviceIdValueName, deviceId ?? string.Empty);
            }
        }

        private static string ReadValue(string valueName)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(AppKey))
            {
                var value = key?.GetValue(valueName) as string;
                return string.IsNullOrEmpty(value) ? null : value;
            }
        }
    }

    public interface ICredentialsAuthTokenProvider
    {
    }

    public class CredentialsAuthTokenProvider : ICredentialsAuthTokenProvider
    {
    }

    public interface IOAuthTokenProvider
    {
    }

    public class OAuthTokenProvider : IOAuthTokenProvider
    {
    }

    /// <summary>
    /// Creates a session from the authorization the login window hands back: its code signs its
    /// user in on the server, the client gets a token for it, and the session is a local user
    /// carrying the user the API answers with and the host the authorization names. A silent
    /// sign-in reuses the last authorization, if any.
    /// </summary>
    public class LoginService : ILoginService
    {
        private readonly IMessenger messenger;
        private readonly IMeldaRixClient client;
        private readonly IIdentityService identityService;
        private readonly ILocalUserService localUserService;
        private readonly AppConfig config;
        private readonly IDbPathProvider dbPathProvider;
        private OAuthAuthorizationCode authorization;

        public LoginService(IMessenger messenger, IMeldaRixClient client, IIdentityService identityService, ILocalUserService localUserService, AppConfig config, IDbPathProvider dbPathProvider)
        {
            this.messenger = messenger;
            this.client = client;
            this.identityService = identityService;
            this.localUserService = localUserService;
            this.config = config;
            this.dbPathProvider = dbPathProvider;
        }

        public event EventHandler LogInNewUserStarted;

        public event EventHandler<CreateSessionFinishedEventArgs> CreateSessionFinished;

        public event EventHandler<bool> DeleteSessionFinished;

        public async Task<bool> CreateSession(bool silent)
        {
            if (!silent)
            {
                LogInNewUserStarted?.Invoke(this, EventArgs.Empty);
                authorization = await RequestAuthorizationAsync();
                if (authorization != null)
                {
                    try
                    {
                        ServerRecords.Server(client).SignIn(authorization);
                    }
                    catch (OAuthErrorException)
                    {
                        // The server refused the code, so no session is made.
                        authorization = null;
                    }
                }
            }

            if (authorization != null)
            {
                // The server grants a token for the authorization; its code is the refresh token.
                client.AddOAuthCredentials(new OAuthToken { AccessToken = Guid.NewGuid().ToString("N"), RefreshToken = authorization.Code, ExpirationDate = DateTimeOffset.Now.AddHours(8) });
            }

            var user = authorization == null ? null : await GetCurrentUserAsync();
            var isSessionCreated = user != null;
            if (isSessionCreated)
            {
                var localUser = await CreateLocalUserAsync(user, authorization);
                await localUserService.UpdateUserAsync(localUser);
                identityService.AppUser = user;
                identityService.LocalUser = localUser;
            }

            CreateSessionFinished?.Invoke(this, new CreateSessionFinishedEventArgs(isSessionCreated));
            return isSessionCreated;
        }

        /// <summary>
        /// The user stays the app's last user until the next session replaces it: the app's next
        /// sign-in compares the two to restart for a user switch.
        /// </summary>
        public Task DeleteSession(LogoutReason logoutReason)
        {
            authorization = null;
            identityService.LocalUser = null;
            DeleteSessionFinished?.Invoke(this, false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A user who signed in before keeps the folder of their databases, which also holds where
        /// their token is kept.
        /// </summary>
        private async Task<ILocalUser> CreateLocalUserAsync(User user, OAuthAuthorizationCode host)
        {
            var lastUser = await localUserService.GetLastLoggedInUserAsync();
            var userDBGuid = lastUser != null && lastUser.Id == user.Id ? lastUser.UserDBGuid : Guid.NewGuid().ToString("N");
            return new GlobalDbUser
            {
                Id = user.Id,
                Username = user.Username ?? user.Email,
                Account = user.Account,
                Subdomain = host.Subdomain,
                AppControlPlane = host.ApplicationControlPlane,
                ApiControlPlane = host.ApplicationControlPlane,
                UserDBGuid = userDBGuid,
                OAuthTokenPath = Path.Combine(dbPathProvider.DbFolderPath, userDBGuid, "oauth.token")
            };
        }

        /// <summary>
        /// Opens the login window and waits for it to hand back an authorization, or null.
        /// </summary>
        private async Task<OAuthAuthorizationCode> RequestAuthorizationAsync()
        {
            var finished = new TaskCompletionSource<OAuthAuthorizationCode>();
            // Kept alive: the messenger holds a handler weakly otherwise, and a collection while the
            // user signs in would drop the answer.
            messenger.Register<FinishWebPopAuthMessage>(this, message => finished.TrySetResult(message.AuthorizationCode), keepTargetAlive: true);
            try
            {
                messenger.Send(new StartWebPopAuthMessage(config));
                return await finished.Task;
            }
            finally
            {
                messenger.Unregister<FinishWebPopAuthMessage>(this);
            }
        }

        private async Task<User> GetCurrentUserAsync()
        {
            try
            {
                return await client.Users.Get().ExecuteAsync();
            }
            catch (ODataException)
            {
                return null;
            }
        }
    }
}
