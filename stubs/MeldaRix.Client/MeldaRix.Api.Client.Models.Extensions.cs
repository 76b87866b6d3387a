// Stand-in for the product's extension methods on the API models (namespace MeldaRix.Api.Client.Models, the one every caller imports).
using System;
using System.IO;
using System.Linq;
using MeldaRix.Client.Core;

namespace MeldaRix.Api.Client.Models
{
    /// <summary>
    /// What an item tells of itself: where it lives (the MeldaRix provider, a connector, the file
    /// box), whether it is checked out, and which online access its file type allows.
    /// </summary>
    public static class ItemModelExtensions
    {
        private const string FileBoxId = "filebox";

        /// <summary>
        /// The Office file types that can be edited online.
        /// </summary>
        private static readonly string[] EditOnlineExtensions = { ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx" };

        /// <summary>
        /// The file types that can be viewed online: the Office ones, PDF, text and images.
        /// </summary>
        private static readonly string[] ViewOnlineExtensions = EditOnlineExtensions
            .Concat(new[] { ".pdf", ".txt", ".rtf", ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff" })
            .ToArray();

        public static bool IsConnectorItem(this Item item)
        {
            return CoreUtils.IsConnectorItem(item);
        }

        public static bool IsConnectorItem(this Uri uri)
        {
            return CoreUtils.IsConnectorItem(uri);
        }

        public static bool IsMeldaRixProvider(this Item item)
        {
            return CoreUtils.IsMeldaRixProvider(item);
        }

        public static bool IsMeldaRixProvider(this Uri uri)
        {
            return CoreUtils.IsMeldaRixProvider(uri);
        }

        /// <summary>
        /// The file box is the folder whose id is "filebox"; a null item is none.
        /// </summary>
        public static bool IsFileBox(this Item item)
        {
            return string.Equals(item?.Id, FileBoxId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checked out: locked by a user or holding a file lock. A null file is not checked out.
        /// </summary>
        public static bool IsCheckedOut(this File file)
        {
            return file?.LockedBy != null || file?.FileLockInfo != null;
        }

        public static bool? IsCheckedOutByCurrentUser(this File file, IMeldaRixClient client, User user)
        {
            return CoreUtils.IsCheckedOutByCurrentUser(file, client, user);
        }

        public static bool IsEditOnlineEnable(this Item item)
        {
            return HasExtension(item, EditOnlineExtensions);
        }

        public static bool IsViewOnlyEnable(this Item item)
        {
            return HasExtension(item, ViewOnlineExtensions);
        }

        /// <summary>
        /// When the item was created on the client, else on the server; the API's dates are UTC.
        /// </summary>
        public static DateTimeOffset LocalCreatedDate(this Item item)
        {
            var created = item.ClientCreatedDate ?? item.CreationDate ?? DateTime.MinValue;
            return new DateTimeOffset(DateTime.SpecifyKind(created, DateTimeKind.Utc));
        }

        /// <summary>
        /// Only files have a type; the name is the file name, or else the item's name.
        /// </summary>
        private static bool HasExtension(Item item, string[] extensions)
        {
            var name = (item as File)?.FileName ?? (item as File)?.Name;
            return name != null && extensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);
        }
    }
}
