// Stand-in for the product's hard storage quota handling: MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota.
using System;
using System.Net;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota
{
    public enum HardQuotaStatus
    {
        WithinQuota,
        OverQuota
    }

    /// <summary>
    /// The server's quota enforcement settings that decide how an upload rejected for quota is
    /// retried.
    /// </summary>
    public class QuotaEnforcement
    {
        public bool SkipCloudProviderPreCheck { get; set; }
    }

    public interface IHardQuotaService
    {
        bool UserIsOverQuota { get; set; }

        event EventHandler<HardQuotaStatus> QuotaStatusChanged;

        Task<QuotaEnforcement> GetEtlAndUpdateCache();
    }

    /// <summary>
    /// Holds whether the signed-in user is over quota and tells listeners each time that changes.
    /// </summary>
    public class HardQuotaService : IHardQuotaService
    {
        private readonly object statusLock = new object();
        private bool userIsOverQuota;

        public event EventHandler<HardQuotaStatus> QuotaStatusChanged;

        public bool UserIsOverQuota
        {
            get
            {
                lock (statusLock)
                {
                    return userIsOverQuota;
                }
            }
            set
            {
                lock (statusLock)
                {
                    if (userIsOverQuota == value)
                    {
                        return;
                    }

                    userIsOverQuota = value;
                }

                QuotaStatusChanged?.Invoke(this, value ? HardQuotaStatus.OverQuota : HardQuotaStatus.WithinQuota);
            }
        }

        /// <summary>
        /// The in-memory server publishes no enforcement settings, so there are none to cache; the
        /// caller reads none as "do not skip the checks".
        /// </summary>
        public Task<QuotaEnforcement> GetEtlAndUpdateCache()
        {
            return Task.FromResult<QuotaEnforcement>(null);
        }
    }

    public interface IHardQuotaExceptionDecider
    {
        bool IsHardQuotaException(ODataException exception);
    }

    /// <summary>
    /// The server refuses a write past the hard quota with 507 Insufficient Storage.
    /// </summary>
    public class HardQuotaExceptionDecider : IHardQuotaExceptionDecider
    {
        private const HttpStatusCode InsufficientStorage = (HttpStatusCode)507;

        public bool IsHardQuotaException(ODataException exception)
        {
            return exception != null && exception.Code == InsufficientStorage;
        }
    }

    public interface IUserOverQuotaDecider
    {
        bool HardQuotaExceeded(User user);
    }

    /// <summary>
    /// A user is over the hard quota once the storage used reaches the account's limit, as the
    /// server reports both with the user.
    /// </summary>
    public class UserOverQuotaDecider : IUserOverQuotaDecider
    {
        private const string StorageLimitBytesProperty = "StorageLimitBytes";
        private const string StorageUsedBytesProperty = "StorageUsedBytes";

        public bool HardQuotaExceeded(User user)
        {
            return user != null
                && user.TryGetProperty(StorageLimitBytesProperty, out long limit)
                && user.TryGetProperty(StorageUsedBytesProperty, out long used)
                && used >= limit;
        }
    }

    public interface IHardQuotaPoller
    {
    }

    public class HardQuotaPoller : IHardQuotaPoller
    {
    }

    public interface IHardQuotaPermissionService
    {
    }

    public class HardQuotaPermissionService : IHardQuotaPermissionService
    {
    }
}
