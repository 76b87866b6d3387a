// Stand-in for the product's local user model: MeldaRix.Client.Sync.AppModel.
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.SQLite.Helpers;
using SQLite;

namespace MeldaRix.Client.Sync.AppModel
{
    /// <summary>
    /// A user as this machine keeps them: the account they sign in to, where their data lies, and
    /// their saved share defaults (null where they saved none).
    /// </summary>
    public interface ILocalUser
    {
        string Id { get; }

        string Username { get; }

        string Subdomain { get; }

        string ApiControlPlane { get; }

        string AppControlPlane { get; }

        /// <summary>
        /// Names the folder of the user's databases.
        /// </summary>
        string UserDBGuid { get; }

        bool CelluarDataTransferEnabled { get; }

        /// <summary>
        /// Names where the user's sign-in token is kept.
        /// </summary>
        string OAuthTokenPath { get; }

        Account Account { get; set; }

        int? Send_Expiration { get; set; }

        bool? Send_NotifyMeOnDownload { get; set; }

        bool? Send_RequireRecipientLogin { get; set; }

        bool? Send_SendMeACopy { get; set; }

        int? Send_MaxDownloads { get; set; }

        bool? Send_LinkToLatest { get; set; }

        bool? Send_ViewOnly { get; set; }

        bool? Send_EncryptEmail { get; set; }

        ShareAccessLevel? Send_ShareAccessLevel { get; set; }

        ShareAccessRight Send_ShareAccessRight { get; set; }
    }

    /// <summary>
    /// A row of the global database of users; the row is the local user.
    /// </summary>
    [Table("Users")]
    public class GlobalDbUser : ILocalUser
    {
        [PrimaryKey]
        public string Id { get; set; }

        public string Username { get; set; }

        public string Subdomain { get; set; }

        public string ApiControlPlane { get; set; }

        public string AppControlPlane { get; set; }

        public string UserDBGuid { get; set; }

        public bool CelluarDataTransferEnabled { get; set; }

        public string OAuthTokenPath { get; set; }

        [Ignore]
        public Account Account { get; set; }

        public int? Send_Expiration { get; set; }

        public bool? Send_NotifyMeOnDownload { get; set; }

        public bool? Send_RequireRecipientLogin { get; set; }

        public bool? Send_SendMeACopy { get; set; }

        public int? Send_MaxDownloads { get; set; }

        public bool? Send_LinkToLatest { get; set; }

        public bool? Send_ViewOnly { get; set; }

        public bool? Send_EncryptEmail { get; set; }

        public ShareAccessLevel? Send_ShareAccessLevel { get; set; }

        [Ignore]
        public ShareAccessRight Send_ShareAccessRight { get; set; }

        public ILocalUser ToLocalUser(ILogger logger, IHashHelper hashHelper)
        {
            logger?.Debug($"[GlobalDbUser] Read local user {Username} of {Subdomain}");
            return this;
        }
    }

    /// <summary>
    /// A file as the client keeps it after an upload.
    /// </summary>
    public class LocalFile : File
    {
    }
}
