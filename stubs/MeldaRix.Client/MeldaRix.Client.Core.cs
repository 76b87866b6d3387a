// Stand-in for the product's client core library: MeldaRix.Client.Core.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Exceptions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Core
{
    /// <summary>
    /// The application's configuration, as the start builds it.
    /// </summary>
    public class AppConfig
    {
        public AppConfig(
            string oAuthClientId,
            string oAuthClientSecret,
            IEnumerable<string> connectors,
            string cbfsAppName,
            string displayName,
            string appFolderName,
            bool rememberLoginDetails)
        {
            OAuthClientId = oAuthClientId;
            OAuthClientSecret = oAuthClientSecret;
            DisplayName = displayName;
            Name = displayName;
        }

        /// <summary>
        /// The display name of the configuration built last; it names the client in what it sends.
        /// </summary>
        public static string Name { get; private set; }

        public static bool BackendFeaturesEnabled { get; set; }

        public static bool SaveFileBoxExpirationOptions { get; set; }

        public string OAuthClientId { get; set; }

        public string OAuthClientSecret { get; set; }

        public string DisplayName { get; }

        /// <summary>
        /// The key under HKCU\SOFTWARE\Obrotro that holds the application's settings.
        /// </summary>
        public string RegistrySubKeyName => DisplayName;
    }

    /// <summary>
    /// A named step of the client that is logged and, on failure, names the error.
    /// </summary>
    public abstract class BreadcrumbBase
    {
        public string Breadcrumb { get; private set; }

        protected static T Create<T>(string breadcrumb) where T : BreadcrumbBase, new()
        {
            return new T { Breadcrumb = breadcrumb };
        }

        public Exception ToException(Exception exception)
        {
            return new ActionExecuteException(Breadcrumb, exception);
        }

        public override string ToString()
        {
            return Breadcrumb;
        }
    }

    public static class CoreUtils
    {
        public const string MeldaRixProvider = "sf";

        public static CredentialStatusMessage CreateCredentialStatusMessage(IMeldaRixClient client, User user, Uri resourceUri, CredentialStatus status, Exception exception)
        {
            return new CredentialStatusMessage(client, user, resourceUri, status, exception);
        }

        /// <summary>
        /// The provider of the address in lower case, e.g. "sf"; null when the URI has none.
        /// </summary>
        public static string GetProvider(Uri uri)
        {
            var provider = uri != null && uri.IsAbsoluteUri ? MeldaRixClient.GetProvider(uri) : null;
            return string.IsNullOrEmpty(provider) ? null : provider.ToLowerInvariant();
        }

        public static string GetProvider(Item item)
        {
            return GetProvider(item?.url);
        }

        public static bool IsMeldaRixProvider(Uri uri)
        {
            return GetProvider(uri) == MeldaRixProvider;
        }

        public static bool IsMeldaRixProvider(Item item)
        {
            return IsMeldaRixProvider(item?.url);
        }

        public static bool IsConnectorItem(Uri uri)
        {
            var provider = GetProvider(uri);
            return provider != null && provider != MeldaRixProvider;
        }

        public static bool IsConnectorItem(Item item)
        {
            return IsConnectorItem(item?.url);
        }

        /// <summary>
        /// Null when the lock or the user is not known.
        /// </summary>
        public static bool? IsCheckedOutByCurrentUser(File file, IMeldaRixClient client, User user)
        {
            if (file?.FileLockInfo == null)
            {
                return false;
            }

            if (user?.Id == null || file.FileLockInfo.Owner?.Id == null)
            {
                return null;
            }

            return string.Equals(file.FileLockInfo.Owner.Id, user.Id, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Runs an action on the UI thread once a delay has passed since the last call to Run.
    /// </summary>
    public class DelayedTask
    {
        private readonly Action action;
        private readonly int delayMilliseconds;
        private readonly bool repeat;
        private readonly IUIDispatcherService dispatcherService;
        private readonly object timerLock = new object();
        private Timer timer;

        public DelayedTask(Action action, int delayMilliseconds, bool repeat, IUIDispatcherService dispatcherService)
        {
            this.action = action;
            this.delayMilliseconds = delayMilliseconds;
            this.repeat = repeat;
            this.dispatcherService = dispatcherService;
        }

        public void Run()
        {
            lock (timerLock)
            {
                timer?.Dispose();
                timer = new Timer(_ => dispatcherService.CheckBeginInvokeOnUI(action), null, delayMilliseconds, repeat ? delayMilliseconds : Timeout.Infinite);
            }
        }
    }

    public enum ItemIconId
    {
        Unknown,
        MyFilesAndFolders,
        Favorites,
        AllShared,
        NetworkShares,
        SharePoint,
        PersonalCloud,
        Office365,
        ShareConnect,
        Documentum,
        Box,
        Dropbox,
        OneDrive,
        GoogleDrive,
        SharePoint365,
        OneDriveBusiness365,
        Folder,
        Note,
        FileBox,
        WindowsDrive,
        MacDrive,
        AdobeIllustrator,
        AdobeAir,
        Audio,
        Code,
        Dwg,
        Eps,
        Excel,
        Flash,
        AdobeIndesign,
        Key,
        Mdb,
        Movie,
        Mpp,
        Numbers,
        Nwc,
        Nwd,
        Nwf,
        Pages,
        Pdf,
        Picture,
        PowerPoint,
        AdobePhotoshop,
        Publisher,
        Qbb,
        Qbw,
        Rvt,
        Txt,
        Link,
        Vsd,
        Word,
        Zip,
        RequestList
    }

    /// <summary>
    /// Chooses the icon of an item from its kind and, for a file, its extension.
    /// </summary>
    public static class ItemIconMap
    {
        private static readonly Dictionary<string, ItemIconId> Extensions = new Dictionary<string, ItemIconId>(StringComparer.OrdinalIgnoreCase)
        {
            { ".ai", ItemIconId.AdobeIllustrator },
            { ".air", ItemIconId.AdobeAir },
            { ".mp3", ItemIconId.Audio }, { ".wav", ItemIconId.Audio }, { ".wma", ItemIconId.Audio }, { ".m4a", ItemIconId.Audio }, { ".aac", ItemIconId.Audio }, { ".flac", ItemIconId.Audio },
            { ".cs", ItemIconId.Code }, { ".js", ItemIconId.Code }, { ".html", ItemIconId.Code }, { ".htm", ItemIconId.Code }, { ".xml", ItemIconId.Code }, { ".json", ItemIconId.Code }, { ".css", ItemIconId.Code }, { ".java", ItemIconId.Code }, { ".py", ItemIconId.Code }, { ".c", ItemIconId.Code }, { ".cpp", ItemIconId.Code }, { ".h", ItemIconId.Code },
            { ".dwg", ItemIconId.Dwg },
            { ".eps", ItemIconId.Eps },
            { ".xls", ItemIconId.Excel }, { ".xlsx", ItemIconId.Excel }, { ".xlsm", ItemIconId.Excel }, { ".csv", ItemIconId.Excel },
            { ".swf", ItemIconId.Flash }, { ".fla", ItemIconId.Flash },
            { ".indd", ItemIconId.AdobeIndesign },
            { ".key", ItemIconId.Key },
            { ".mdb", ItemIconId.Mdb }, { ".accdb", ItemIconId.Mdb },
            { ".mp4", ItemIconId.Movie }, { ".mov", ItemIconId.Movie }, { ".avi", ItemIconId.Movie }, { ".wmv", ItemIconId.Movie }, { ".mkv", ItemIconId.Movie }, { ".mpg", ItemIconId.Movie },
            { ".mpp", ItemIconId.Mpp },
            { ".numbers", ItemIconId.Numbers },
            { ".nwc", ItemIconId.Nwc },
            { ".nwd", ItemIconId.Nwd },
            { ".nwf", ItemIconId.Nwf },
            { ".pages", ItemIconId.Pages },
            { ".pdf", ItemIconId.Pdf },
            { ".jpg", ItemIconId.Picture }, { ".jpeg", ItemIconId.Picture }, { ".png", ItemIconId.Picture }, { ".gif", ItemIconId.Picture }, { ".bmp", ItemIconId.Picture }, { ".tif", ItemIconId.Picture }, { ".tiff", ItemIconId.Picture },
            { ".ppt", ItemIconId.PowerPoint }, { ".pptx", ItemIconId.PowerPoint }, { ".pps", ItemIconId.PowerPoint }, { ".ppsx", ItemIconId.PowerPoint },
            { ".psd", ItemIconId.AdobePhotoshop },
            { ".pub", ItemIconId.Publisher },
            { ".qbb", ItemIconId.Qbb },
            { ".qbw", ItemIconId.Qbw },
            { ".rvt", ItemIconId.Rvt },
            { ".txt", ItemIconId.Txt }, { ".log", ItemIconId.Txt }, { ".rtf", ItemIconId.Txt },
            { ".url", ItemIconId.Link }, { ".lnk", ItemIconId.Link },
            { ".vsd", ItemIconId.Vsd }, { ".vsdx", ItemIconId.Vsd },
            { ".doc", ItemIconId.Word }, { ".docx", ItemIconId.Word }, { ".docm", ItemIconId.Word },
            { ".zip", ItemIconId.Zip }, { ".rar", ItemIconId.Zip }, { ".7z", ItemIconId.Zip }, { ".gz", ItemIconId.Zip }, { ".tar", ItemIconId.Zip }
        };

        public static ItemIconId GetIconId(ODataObject item)
        {
            switch (item)
            {
                case Folder _:
                    return ItemIconId.Folder;
                case Note _:
                    return ItemIconId.Note;
                case Link _:
                    return ItemIconId.Link;
                case File file:
                    var name = file.FileName ?? file.Name ?? string.Empty;
                    var dot = name.LastIndexOf('.');
                    return dot >= 0 && Extensions.TryGetValue(name.Substring(dot), out var iconId) ? iconId : ItemIconId.Unknown;
                default:
                    return ItemIconId.Unknown;
            }
        }
    }

    public enum UIAction
    {
        Create,
        Edit
    }

    /// <summary>
    /// The third-party notices that the client libraries carry: every text resource whose name ends
    /// in ThirdPartyNotices.txt in the loaded assemblies, one after another.
    /// </summary>
    public static class ThirdPartyNotices
    {
        private const string NoticesResourceSuffix = "ThirdPartyNotices.txt";

        public static string AggregateAll()
        {
            var notices = new System.Text.StringBuilder();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                foreach (var resourceName in assembly.GetManifestResourceNames().Where(n => n.EndsWith(NoticesResourceSuffix, StringComparison.OrdinalIgnoreCase)))
                {
                    using (var reader = new System.IO.StreamReader(assembly.GetManifestResourceStream(resourceName)))
                    {
                        notices.AppendLine(reader.ReadToEnd());
                    }
                }
            }

            return notices.ToString();
        }
    }
}
