/*
 * Exposes WPF pack URIs for images embedded in a referenced assembly as static Uri properties,
 * grouped into general icons, ApprovalIcons and FileTypes. Each URI is a folder prefix constant
 * joined with a file name, so moving the assets means editing the prefixes. Several properties
 * resolve to the same image.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Resources
{
    /// <summary>
    /// Static pack URIs for images compiled into the VelvaNo assembly; each Uri is built once, when
    /// the class is first touched.
    /// </summary>
    public static class ImageResources
    {
        /// <summary>
        /// Reading the const UriPrefix before its declaration works because constants are
        /// substituted at compile time; if the prefixes became static readonly fields, these two
        /// initializers would run first, see null, and pass relative strings that new Uri rejects,
        /// failing the type initializer.
        /// </summary>
        public static Uri Info { get; } = new Uri(UriPrefix + "i_info-warning.png");
        
        public static Uri Warning { get; } = new Uri(UriPrefix + "warning-orange.png");

        /// <summary>
        /// Prefix of the WorkspaceAssets folder, used here for the .ico files: the window, app and
        /// error icons.
        /// </summary>
        public const string AppAssetsUriPrefix = "pack://application:,,,/VelvaNo;component/Assets/WorkspaceAssets/";
        /// <summary>
        /// Prefix of the Common folder, used by most images in this class, by ApprovalIcons and, as
        /// a copied literal, by FileTypes.
        /// </summary>
        public const string UriPrefix = "pack://application:,,,/VelvaNo;component/Assets/Common/";
        /// <summary>
        /// Window Icon.
        /// </summary>
        public static Uri WindowIcon { get; } = new Uri(AppAssetsUriPrefix + "window_icon.ico");
        /// <summary>
        /// Icon for the App.
        /// </summary>
        public static Uri AppIcon { get; } = new Uri(AppAssetsUriPrefix + "app_icon.ico");
        /// <summary>
        /// Group Avatar Icon.
        /// </summary>
        public static Uri GroupAvatar { get; } = new Uri(UriPrefix + "groups-avatar.png");
        /// <summary>
        /// Search icon.
        /// </summary>
        public static Uri Search { get; } = new Uri(UriPrefix + "search_18.png");
        /// <summary>
        /// Search, Dark Mode icon.
        /// </summary>
        public static Uri SearchDark { get; } = new Uri(UriPrefix + "search_18_d.png");

        /// <summary>
        /// Unlike the neighbouring PNG images, this icon comes from the WorkspaceAssets folder.
        /// </summary>
        public static Uri ErrorIcon { get; } = new Uri(AppAssetsUriPrefix + "error.ico");

        /// <summary>
        /// Same URI as FileTypes.Folder, since FileTypesUriPrefix equals UriPrefix plus
        /// FileTypes_24/; the two are separate Uri instances that compare equal by value.
        /// </summary>
        public static Uri FolderIcon24 { get; } = new Uri(UriPrefix + "FileTypes_24/folder.png");

        public static Uri Success { get; } = new Uri(UriPrefix + "success_green.png");

        public static Uri InfoLarge { get; } = new Uri(UriPrefix + "info_48.png");

        /// <summary>
        /// Nested static classes have their own static initialization, separate from the outer
        /// class's properties.
        /// </summary>
        public static class ApprovalIcons
        {
            /// <summary>
            /// All five approval states are PNGs in the Common folder, named approval_ followed by
            /// the state.
            /// </summary>
            public static Uri Approved { get; } = new Uri(UriPrefix + "approval_approved.png");

            public static Uri InProgress { get; } = new Uri(UriPrefix + "approval_in-progress.png");

            public static Uri Cancelled { get; } = new Uri(UriPrefix + "approval_cancelled.png");

            public static Uri Rejected { get; } = new Uri(UriPrefix + "approval_rejected.png");

            public static Uri RequestedChange { get; } = new Uri(UriPrefix + "approval_requested_change.png");
        }

        /// <summary>
        /// Images from the FileTypes_24 folder, one per file kind plus folder, drive and connector
        /// entries.
        /// </summary>
        public static class FileTypes
        {
            /// <summary>
            /// This is a copy of the UriPrefix text rather than a reference to it, so changing
            /// UriPrefix leaves these paths unchanged.
            /// </summary>
            private const string FileTypesUriPrefix = "pack://application:,,,/VelvaNo;component/Assets/Common/" + "FileTypes_24/";
            /// <summary>
            /// Single construction point for every URI in this nested class.
            /// </summary>
            private static Uri CreateUri(string uri)
            {
                return new Uri(uri);
            }

            public static Uri Ai { get; } = CreateUri(FileTypesUriPrefix + "ai.png");

            public static Uri Air { get; } = CreateUri(FileTypesUriPrefix + "air.png");

            public static Uri Audio { get; } = CreateUri(FileTypesUriPrefix + "audio.png");

            public static Uri Code { get; } = CreateUri(FileTypesUriPrefix + "code.png");

            public static Uri Dwg { get; } = CreateUri(FileTypesUriPrefix + "dwg.png");

            public static Uri Eps { get; } = CreateUri(FileTypesUriPrefix + "eps.png");

            public static Uri Excel { get; } = CreateUri(FileTypesUriPrefix + "excel.png");

            /// <summary>
            /// File and Unknown both use unknown.png.
            /// </summary>
            public static Uri File { get; } = CreateUri(FileTypesUriPrefix + "unknown.png");

            public static Uri FileBox { get; } = CreateUri(FileTypesUriPrefix + "filebox.png");

            public static Uri Flash { get; } = CreateUri(FileTypesUriPrefix + "flash.png");

            public static Uri Folder { get; } = CreateUri(FileTypesUriPrefix + "folder.png");

            public static Uri Ind { get; } = CreateUri(FileTypesUriPrefix + "ind.png");

            public static Uri Key { get; } = CreateUri(FileTypesUriPrefix + "key.png");

            public static Uri Mdb { get; } = CreateUri(FileTypesUriPrefix + "mdb.png");

            public static Uri Mpp { get; } = CreateUri(FileTypesUriPrefix + "mpp.png");

            public static Uri Note { get; } = CreateUri(FileTypesUriPrefix + "note.png");

            public static Uri Numbers { get; } = CreateUri(FileTypesUriPrefix + "numbers.png");

            public static Uri Nwc { get; } = CreateUri(FileTypesUriPrefix + "nwc.png");

            public static Uri Nwd { get; } = CreateUri(FileTypesUriPrefix + "nwd.png");

            public static Uri Nwf { get; } = CreateUri(FileTypesUriPrefix + "nwf.png");

            public static Uri Pages { get; } = CreateUri(FileTypesUriPrefix + "pages.png");

            public static Uri Pdf { get; } = CreateUri(FileTypesUriPrefix + "pdf.png");

            public static Uri Picture { get; } = CreateUri(FileTypesUriPrefix + "picture.png");

            public static Uri Powerpoint { get; } = CreateUri(FileTypesUriPrefix + "powerpoint.png");

            public static Uri Ps { get; } = CreateUri(FileTypesUriPrefix + "ps.png");

            public static Uri Publisher { get; } = CreateUri(FileTypesUriPrefix + "publisher.png");

            public static Uri Qbb { get; } = CreateUri(FileTypesUriPrefix + "qbb.png");

            public static Uri Qbw { get; } = CreateUri(FileTypesUriPrefix + "qbw.png");

            public static Uri Rvt { get; } = CreateUri(FileTypesUriPrefix + "rvt.png");

            public static Uri Sketch { get; } = CreateUri(FileTypesUriPrefix + "sketch.png");

            public static Uri Txt { get; } = CreateUri(FileTypesUriPrefix + "txt.png");

            public static Uri Unknown { get; } = CreateUri(FileTypesUriPrefix + "unknown.png");

            /// <summary>
            /// Link maps to url.png, as Movie below maps to video.png, so property and file names
            /// differ here.
            /// </summary>
            public static Uri Link { get; } = CreateUri(FileTypesUriPrefix + "url.png");

            public static Uri Movie { get; } = CreateUri(FileTypesUriPrefix + "video.png");

            public static Uri Vsd { get; } = CreateUri(FileTypesUriPrefix + "vsd.png");

            public static Uri Word { get; } = CreateUri(FileTypesUriPrefix + "word.png");

            public static Uri Zip { get; } = CreateUri(FileTypesUriPrefix + "zip.png");

            public static Uri RequestList { get; } = CreateUri(FileTypesUriPrefix + "requestlist.png");

            /// <summary>
            /// MyFiles, Favorites and AllShared reuse folder.png, the same image as Folder.
            /// </summary>
            public static Uri MyFiles { get; } = CreateUri(FileTypesUriPrefix + "folder.png");
            public static Uri Favorites { get; } = CreateUri(FileTypesUriPrefix + "folder.png");
            public static Uri AllShared { get; } = CreateUri(FileTypesUriPrefix + "folder.png");
            /// <summary>
            /// The drive and connector images below use file names with an i_ prefix, apart from
            /// networkshares.png and sharepoint.png.
            /// </summary>
            public static Uri WindowsDrive { get; } = CreateUri(FileTypesUriPrefix + "i_windows.png");
            public static Uri MacDrive { get; } = CreateUri(FileTypesUriPrefix + "i_mac.png");
            public static Uri Connector_CIFS { get; } = CreateUri(FileTypesUriPrefix + "networkshares.png");
            public static Uri Connector_SP { get; } = CreateUri(FileTypesUriPrefix + "sharepoint.png");
            public static Uri Connector_Box { get; } = CreateUri(FileTypesUriPrefix + "i_box.png");
            public static Uri Connector_Documentum { get; } = CreateUri(FileTypesUriPrefix + "i_documentum.png");
            public static Uri Connector_Dropbox { get; } = CreateUri(FileTypesUriPrefix + "i_dropbox.png");
            public static Uri Connector_GoogleDrive { get; } = CreateUri(FileTypesUriPrefix + "i_googledrive.png");
            public static Uri Connector_Office365 { get; } = CreateUri(FileTypesUriPrefix + "i_office365.png");
            public static Uri Connector_OneDrive { get; } = CreateUri(FileTypesUriPrefix + "i_onedrive.png");
            public static Uri Connector_PersonalCloud { get; } = CreateUri(FileTypesUriPrefix + "i_personalcloud.png");
            public static Uri Connector_ShareConnect { get; } = CreateUri(FileTypesUriPrefix + "i_shareconnect.png");
            public static Uri Connector_SharePoint365 { get; } = CreateUri(FileTypesUriPrefix + "i_sharepoint365.png");
        }
    }
}
