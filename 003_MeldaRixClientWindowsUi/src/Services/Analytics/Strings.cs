/*
 * Defines the string constants that the Windows client reports as analytics action names and
 * labels; SFWindowsEventAction reads them. Because the class derives from the core Strings class,
 * core constants can also be reached through this type name. The constants are internal, so only
 * this assembly can use them. C# copies const values into the code that uses them at compile time,
 * so changing a value means rebuilding that code.
 */
namespace MeldaRix.Client.Windows.Ui.Services.Analytics
{
    public class Strings : MeldaRix.Client.Core.Services.Analytics.Strings
    {
        /// <summary>
        /// The sfwin_ labels name the UI entry point an action came from: dashboard, context menu
        /// or tray icon.
        /// </summary>
        internal const string LABEL_DASHBOARD = "sfwin_dashboard";
        internal const string LABEL_CONTEXT_MENU = "sfwin_contextmenu";
        internal const string LABEL_TRAY_ICON = "sfwin_tray_icon";

        /// <summary>
        /// Action names are reported exactly as written. Changing the text changes what analytics
        /// records, not just the code.
        /// </summary>
        internal const string ACTIONNAME_SEND_FEEDBACK = "feedback_send";
        internal const string ACTIONNAME_REFRESH_CONTENT = "refresh_content";
        internal const string ACTIONNAME_OPEN_EXPLORER = "open_explorer";
        internal const string ACTIONNAME_EMAILAPP = "email_app";
        internal const string ACTIONNAME_DOWNLOAD_CONTEXTMENU = "download_contextmenu";
        internal const string ACTIONNAME_UPLOAD_CONTEXTMENU = "upload_contextmenu";
        internal const string ACTIONNAME_SAVEACOPY = "save_a_copy";
        internal const string ACTIONNAME_DISCARD = "discard";
        internal const string ACTIONNAME_OVERWRITE = "overwrite";
        internal const string ACTIONNAME_RENAME = "rename";
        internal const string ACTIONNAME_OPEN_FROM_TASKBAR = "open_from_taskbar";
        internal const string ACTIONNAME_OPEN_FROM_DASHBOARD = "open_from_dashboard";
        internal const string ACTIONNAME_LOGOUT = "logout";
        internal const string ACTIONNAME_ENABLE_AUTOLAUNCH = "enable_autolaunch";
        internal const string ACTIONNAME_DISABLE_AUTOLAUNCH = "disable_autolaunch";
        internal const string ACTIONNAME_RESETAPP = "reset_app";
        internal const string ACTIONNAME_CHANGE_DRIVELETTER = "change_driveletter";
        internal const string ACTIONNAME_CLEARCACHE = "clear_cache";
        internal const string ACTIONNAME_CHANGE_CACHESIZE = "change_cachesize";
        internal const string ACTIONNAME_CHANGE_MESSAGEOPTIONS = "change_messageoptions";
        internal const string ACTIONNAME_ENABLE_BETA_FEATURES = "enable_betafeatures";
        internal const string ACTIONNAME_DISABLE_BETA_FEATURES = "disable_betafeatures";
        internal const string ACTIONNAME_DASHBOARD_OPENED = "dashboard_opened";
        /// <summary>
        /// The drive mapper action and label constants hold identical text, and so does the
        /// sync_installed pair below.
        /// </summary>
        internal const string ACTIONNAME_DRIVEMAPPER_INSTALLED = "driveMapper_installed";
        internal const string LABEL_DRIVEMAPPER_INSTALLED = "driveMapper_installed";
        internal const string ACTIONNAME_SYNC_INSTALLED = "sync_installed";
        internal const string LABEL_SYNC_INSTALLED = "sync_installed";
        /// <summary>
        /// These two values name the environment the client runs in, vda or desktop.
        /// </summary>
        internal const string ACTIONNAME_ENVIRONMENT_VDA = "vda";
        internal const string ACTIONNAME_ENVIRONMENT_DESKTOP = "desktop";
        internal const string ACTIONNAME_CACHE_LOCATION_SET = "cache_location_set";
        internal const string ACTIONNAME_ADDTOSYNC = "addtosync";
        internal const string ACTIONNAME_REMOVEFROMSYNC = "removefromsync";
        /// <summary>
        /// SFWindowsEventAction sends the pause and resume texts as both action and label.
        /// </summary>
        internal const string ACTIONNAME_PAUSE_SYNC = "pause_sync";
        internal const string ACTIONNAME_RESUME_SYNC = "resume_sync";
        internal const string ACTIONNAME_MANAGE_SYNC_VIEW_OPENED = "manage_sync_view_opened";
        /// <summary>
        /// The constant name and its text put the words in a different order; the reported value is
        /// "save_syncselection".
        /// </summary>
        internal const string ACTIONNAME_SYNCSELECTION_SAVED = "save_syncselection";

        internal const string APP_NAME = "cfwin";
        /// <summary>
        /// The UPM redirection events use these three values: "upm" as the action, and successful
        /// or unsuccessful as the label.
        /// </summary>
        internal const string LABEL_PROFILECONTAINER_UPM = "upm";
        internal const string LABEL_PROFILEREDIRECTION_SUCCESSFUL = "successful";
        internal const string LABEL_PROFILEREDIRECTION_UNSUCCESSFUL = "unsuccessful";
        internal const string FEATURE_AUTOCHECKOUT = "auto_checkout";
    }
}
