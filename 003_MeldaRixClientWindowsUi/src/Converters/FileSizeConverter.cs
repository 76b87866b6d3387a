/*
 * WPF value converter that turns a bound item into the text for its size column. Links and notes
 * get a fixed label. Other items get a formatted byte size, which is computed once and stored on
 * the item as the "FormattedSize" property so later conversions reuse it. Folders can override
 * that text: folders directly under certain root ids show nothing, empty connector folders show
 * their provider's display name from ProviderMap, and file boxes or folders with no count show
 * nothing.
 */
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Core;
using MeldaRix.Api.Client;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Core.Models;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class FileSizeConverter : IValueConverter
    {
        /// <summary>
        /// Keys must stay lowercase because the provider name is lowercased before the lookup. A
        /// provider not listed here falls through to the later folder checks.
        /// </summary>
        private static readonly Dictionary<string, string> ProviderMap = new Dictionary<string, string>
        {
              { "cifs", AppResources.NetworkShares },
              { "sp", AppResources.SharePoint },
              { "shareconnect", AppResources.ShareConnect },
              { "dropbox", AppResources.Dropbox },
              { "box", AppResources.Box },
              { "onedrive", AppResources.OneDrive },
              { "googledrive", AppResources.GoogleDrive },
              { "sp365", AppResources.SharePoint365 },
              { "odb365", AppResources.OneDriveBusiness365 }
        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var item = value as Item;

            if (item == null)
            {
                return string.Empty;
            }

            if (item is Link)
            {
                return AppResources.Link;
            }
            else if (item is Note)
            {
                return AppResources.Note;
            }

            // The formatted size is cached on the item as a property. A missing FileSizeBytes is
            // formatted as zero bytes.
            if (!item.TryGetProperty("FormattedSize", out string sizeStr))
            {
                sizeStr = FileSizeHelper.GetFileSizeStringFromBytesRounded((item.FileSizeBytes ?? 0));
                item.AddProperty("FormattedSize", sizeStr);
            }

            if (item is Folder)
            {
                Folder folder = (Folder)item;

                if (folder.Parent != null)
                {
                    // Folders whose parent has one of these root ids show no size at all, before
                    // any connector or count check.
                    if (folder.Parent.Id == "top" ||
                       folder.Parent.Id == "connectors" ||
                       folder.Parent.Id == "c-pcc" ||
                       folder.Parent.Id == "c-o365")
                    {
                        return string.Empty;
                    }
                }

                // A symbolic link's own Link target takes precedence over the folder url when
                // deciding whether the folder is a connector.
                Uri link = (folder as SymbolicLink)?.Link ?? folder.url;

                if (folder.FileCount == null || folder.FileCount == 0) // no file and folder counted || item has no childen
                {
                    if (link != null && CoreUtils.IsConnectorItem(link))
                    {
                        // Connector folders whose parent id is c-shareconnect, compared
                        // case-insensitively, show nothing instead of a provider name.
                        if (String.Equals(folder.Parent?.Id, "c-shareconnect", StringComparison.OrdinalIgnoreCase))
                        {
                            return string.Empty;
                        }

                        // For example, a provider name of "OneDrive" becomes "onedrive" and maps
                        // to AppResources.OneDrive.
                        var provider = (MeldaRixClient.GetProvider(link)).ToLower();

                        string val;
                        if (ProviderMap.TryGetValue(provider, out val))
                        {
                            return val;
                        }
                    }
                }

                // This is reached by non-empty folders and by empty folders with no matching
                // provider. A folder with a FileCount of 5 that is not a file box shows the cached
                // size string.
                if (folder.IsFileBox()  || folder.FileCount == null)
                {
                    return string.Empty;
                }
            }

            return sizeStr;
        }

        /// <summary>
        /// The converter works only in one-way bindings; a two-way binding would throw here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
