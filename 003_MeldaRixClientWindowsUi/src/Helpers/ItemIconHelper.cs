/*
 * Resolves the icon URI shown for a file, folder, connector or other item. An item is mapped to an
 * ItemIconId by ItemIconMap.GetIconId, and that id is looked up in IconMap. When Large is
 * requested, the resource URI is switched to the larger image set. A file path takes the same
 * route after being wrapped in a File object.
 */
using System;
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// Holds only static members, so instances carry no state.
    /// </summary>
    public class ItemIconHelper
    {
        /// <summary>
        /// Static lookup from icon id to image resource URI; several ids can share one image, as
        /// OneDrive and OneDriveBusiness365 do. An id missing from this table falls back to the
        /// Unknown entry in GetImageUri(ODataObject) but makes GetImageUri(ItemIconId) throw
        /// KeyNotFoundException, so any id passed to that overload must appear here.
        /// </summary>
        private static readonly Dictionary<ItemIconId, Uri> IconMap = new Dictionary<ItemIconId, Uri>
                                                                    {
                                                                        {
                                                                            ItemIconId.MyFilesAndFolders,
                                                                            ImageResources.FileTypes.MyFiles
                                                                        },
                                                                        {
                                                                            ItemIconId.Favorites,
                                                                            ImageResources.FileTypes.Favorites
                                                                        },
                                                                        {
                                                                            ItemIconId.AllShared,
                                                                            ImageResources.FileTypes.AllShared
                                                                        },
                                                                        {
                                                                            ItemIconId.NetworkShares,
                                                                            ImageResources.FileTypes.Connector_CIFS
                                                                        },
                                                                        {
                                                                            ItemIconId.SharePoint,
                                                                            ImageResources.FileTypes.Connector_SP
                                                                        },
                                                                        {
                                                                            ItemIconId.PersonalCloud,
                                                                            ImageResources.FileTypes.Connector_PersonalCloud
                                                                        },
                                                                        {
                                                                            ItemIconId.Office365,
                                                                            ImageResources.FileTypes.Connector_Office365
                                                                        },
                                                                        {
                                                                            ItemIconId.ShareConnect,
                                                                            ImageResources.FileTypes.Connector_ShareConnect
                                                                        },
                            { ItemIconId.Documentum, ImageResources.FileTypes.Connector_Documentum },
                            { ItemIconId.Box, ImageResources.FileTypes.Connector_Box },
                            { ItemIconId.Dropbox, ImageResources.FileTypes.Connector_Dropbox },
                            { ItemIconId.OneDrive, ImageResources.FileTypes.Connector_OneDrive },
                            { ItemIconId.GoogleDrive, ImageResources.FileTypes.Connector_GoogleDrive },
                            { ItemIconId.SharePoint365, ImageResources.FileTypes.Connector_SharePoint365 },
                            { ItemIconId.OneDriveBusiness365, ImageResources.FileTypes.Connector_OneDrive },
                            { ItemIconId.Folder, ImageResources.FileTypes.Folder },
                            { ItemIconId.Note, ImageResources.FileTypes.Note },
                            { ItemIconId.FileBox, ImageResources.FileTypes.FileBox },
                            { ItemIconId.WindowsDrive, ImageResources.FileTypes.WindowsDrive },
                            { ItemIconId.MacDrive, ImageResources.FileTypes.MacDrive },
                            { ItemIconId.AdobeIllustrator, ImageResources.FileTypes.Ai },
                            { ItemIconId.AdobeAir, ImageResources.FileTypes.Air },
                            { ItemIconId.Audio, ImageResources.FileTypes.Audio },
                            { ItemIconId.Code, ImageResources.FileTypes.Code },
                            { ItemIconId.Dwg, ImageResources.FileTypes.Dwg },
                            { ItemIconId.Eps, ImageResources.FileTypes.Eps },
                            { ItemIconId.Excel, ImageResources.FileTypes.Excel },
                            { ItemIconId.Flash, ImageResources.FileTypes.Flash },
                            { ItemIconId.AdobeIndesign, ImageResources.FileTypes.Ind },
                            { ItemIconId.Key, ImageResources.FileTypes.Key },
                            { ItemIconId.Mdb, ImageResources.FileTypes.Mdb },
                            { ItemIconId.Movie, ImageResources.FileTypes.Movie },
                            { ItemIconId.Mpp, ImageResources.FileTypes.Mpp },
                            { ItemIconId.Numbers, ImageResources.FileTypes.Numbers },
                            { ItemIconId.Nwc, ImageResources.FileTypes.Nwc },
                            { ItemIconId.Nwd, ImageResources.FileTypes.Nwd },
                            { ItemIconId.Nwf, ImageResources.FileTypes.Nwf },
                            { ItemIconId.Pages, ImageResources.FileTypes.Pages },
                            { ItemIconId.Pdf, ImageResources.FileTypes.Pdf },
                            { ItemIconId.Picture, ImageResources.FileTypes.Picture },
                            { ItemIconId.PowerPoint, ImageResources.FileTypes.Powerpoint },
                            { ItemIconId.AdobePhotoshop, ImageResources.FileTypes.Ps },
                            { ItemIconId.Publisher, ImageResources.FileTypes.Publisher },
                            { ItemIconId.Qbb, ImageResources.FileTypes.Qbb },
                            { ItemIconId.Qbw, ImageResources.FileTypes.Qbw },
                            { ItemIconId.Rvt, ImageResources.FileTypes.Rvt },
                            { ItemIconId.Txt, ImageResources.FileTypes.Txt },
                            { ItemIconId.Link, ImageResources.FileTypes.Link },
                            { ItemIconId.Vsd, ImageResources.FileTypes.Vsd },
                            { ItemIconId.Word, ImageResources.FileTypes.Word },
                            { ItemIconId.Zip, ImageResources.FileTypes.Zip },
                            { ItemIconId.Unknown, ImageResources.FileTypes.Unknown },
                            { ItemIconId.RequestList, ImageResources.FileTypes.RequestList }
                                                                    };

        public enum IconSize
        {
            /// <summary>
            /// Small has the value 0, the enum default, so an unset IconSize means Small.
            /// </summary>
            Small = 0,
            /// <summary>
            /// ConvertPathToSize treats Medium like Small; only Large changes the URI.
            /// </summary>
            Medium,
            Large
        }

        /// <summary>
        /// Only FileName is set on the new File, so the chosen icon can depend only on that path
        /// and the File defaults.
        /// </summary>
        public static Uri GetImageFromFilePath(string path, IconSize size = IconSize.Small)
        {
            return GetImageUri(new File { FileName = path }, size);
        }

        /// <summary>
        /// A null size is treated as Small.
        /// </summary>
        public static Uri GetImageUri(ODataObject item, IconSize? size = IconSize.Small)
        {
            // The item-to-id mapping happens outside this class; this method only turns the id
            // into an image URI.
            var iconId = ItemIconMap.GetIconId(item);

            // Any id with no entry gets the Unknown icon, so this overload returns a URI for every
            // id while the Unknown entry is present.
            if (!IconMap.TryGetValue(iconId, out Uri uri))
            {
                uri = IconMap[ItemIconId.Unknown];
            }

            // Size is applied after the fallback, so the Unknown icon also switches to its large
            // variant.
            return ConvertPathToSize(uri, size ?? IconSize.Small);
        }

        public static Uri GetImageUri(ItemIconId iconId, IconSize? size = IconSize.Small)
        {
            // Direct indexer lookup: an unmapped id throws KeyNotFoundException here instead of
            // falling back to Unknown.
            var uri = IconMap[iconId];
            return ConvertPathToSize(uri, size ?? IconSize.Small);
        }

        /// <summary>
        /// For Large, the segment "/FileTypes_24/" is replaced with "/FileTypes_62/", so
        /// ".../FileTypes_24/pdf.png" becomes ".../FileTypes_62/pdf.png". A URI without that
        /// segment comes back unchanged as a new Uri.
        /// </summary>
        private static Uri ConvertPathToSize(Uri path, IconSize size)
        {
            return size != IconSize.Large ? path : new Uri(path.ToString().Replace(@"/FileTypes_24/", @"/FileTypes_62/"));
        }
    }
}
