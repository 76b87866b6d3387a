/*
 * Builds the Windows client's analytics events. Each static method returns an EventAction that
 * pairs an EventCategory with an action name from Strings and, in some cases, a label and a
 * numeric value. The constructors are private, so outside this class these factory methods are the
 * only way to create instances. One base constructor form takes a plain string label. The other
 * takes an object label plus a defaultLabel string and is used where the label is an enum value.
 * Item counts travel as the event value.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services.Analytics;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.Services.Analytics
{
    public class SFWindowsEventAction : EventAction
    {
        /// <summary>
        /// The string-label form. A missing label stays null and a missing value stays 0, which is
        /// how most settings and app events are built.
        /// </summary>
        private SFWindowsEventAction(
            EventCategory category,
            string action,
            string label = null,
            long value = 0)
            : base(category: category, action: action, label: label, value: value)
        {
        }

        /// <summary>
        /// The object-label form passes the object label and its defaultLabel text to the base
        /// together. Callers pass an enum as label and a string form of that enum as defaultLabel.
        /// </summary>
        private SFWindowsEventAction(
           EventCategory category,
           string action,
           object label,
           string defaultLabel,
           long value = 0)
           : base(category: category, action: action, label: label, defaultLabel: defaultLabel, value: value)
        {
        }

        public static EventAction GetSendFeedBack() =>
            new SFWindowsEventAction(
                EventCategory.App,
                action: Strings.ACTIONNAME_SEND_FEEDBACK);

        /// <summary>
        /// The two open-in-web events differ only in the source label handed to GetOpenInMeldaRix:
        /// dashboard or context menu.
        /// </summary>
        public static EventAction GetOpenInWeb_Dashboard() => GetOpenInMeldaRix(Strings.LABEL_DASHBOARD);

        public static EventAction GetOpenInWeb_ContextMenu() => GetOpenInMeldaRix(Strings.LABEL_CONTEXT_MENU);

        /// <summary>
        /// Both open-explorer events share one action name. The label records where the user
        /// started from: the dashboard here, the tray icon below.
        /// </summary>
        public static EventAction GetOpenExplorer_Dashboard() =>
            new SFWindowsEventAction(
                EventCategory.View,
                action: Strings.ACTIONNAME_OPEN_EXPLORER,
                label: Strings.LABEL_DASHBOARD);

        public static EventAction GetOpenExplorer_TrayIcon() =>
            new SFWindowsEventAction(
                EventCategory.View,
                action: Strings.ACTIONNAME_OPEN_EXPLORER,
                label: Strings.LABEL_TRAY_ICON);

        public static EventAction GetRefreshContent() =>
         new SFWindowsEventAction(
             EventCategory.App,
             action: Strings.ACTIONNAME_REFRESH_CONTENT);

        public static EventAction GetShareWithEmailApp(IEnumerable<Item> items)
        {
            // The items yield an ItemType, used as the label, and an item count, written through
            // itemCount and used as the event value.
            ItemType selectionType = ItemArrayToItemType(items, out int itemCount);

            // The defaultLabel is the enum name in lower case, so a member named Folder would
            // report "folder". The context menu events below keep the original case.
            return new SFWindowsEventAction(
                EventCategory.Share,
                action: Strings.ACTIONNAME_EMAILAPP,
                label: selectionType, defaultLabel: selectionType.ToString().ToLower(),
                value: itemCount);
        }

        public static EventAction GetRequestWithEmailApp() =>
            new SFWindowsEventAction(
                EventCategory.Request,
                action: Strings.ACTIONNAME_EMAILAPP);

        /// <summary>
        /// Uses the enum as label and its unchanged ToString text as defaultLabel. The item count
        /// becomes the value, so selecting 3 items gives value 3.
        /// </summary>
        public static EventAction GetContextMenuDownload(
           ContextMenu.Actions.ItemsSelectionType label,
           int itemCount) =>
           new SFWindowsEventAction(
               EventCategory.Transfer,
               action: Strings.ACTIONNAME_DOWNLOAD_CONTEXTMENU,
               label: label,
               defaultLabel: label.ToString(),
               value: itemCount);

        /// <summary>
        /// Mirrors GetContextMenuDownload with the upload action name.
        /// </summary>
        public static EventAction GetContextMenuUpload(
            ContextMenu.Actions.ItemsSelectionType label,
            int itemCount) =>
            new SFWindowsEventAction(
                EventCategory.Transfer,
                action: Strings.ACTIONNAME_UPLOAD_CONTEXTMENU,
                label: label,
                defaultLabel: label.ToString(),
                value: itemCount);

        /// <summary>
        /// The four conflict resolution events share EventCategory.ConflictResolution and differ
        /// only in action name. The caller's actionName becomes the label.
        /// </summary>
        public static EventAction GetSaveACopyConflictResolutionAction(string actionName) =>
            new SFWindowsEventAction(
                EventCategory.ConflictResolution,
                action: Strings.ACTIONNAME_SAVEACOPY,
                label: actionName);

        public static EventAction GetDiscardConflictResolutionAction(string actionName) =>
            new SFWindowsEventAction(
                EventCategory.ConflictResolution,
                action: Strings.ACTIONNAME_DISCARD,
                label: actionName);

        public static EventAction GetOverwriteConflictResolutionAction(string actionName) =>
            new SFWindowsEventAction(
                EventCategory.ConflictResolution,
                action: Strings.ACTIONNAME_OVERWRITE,
                label: actionName);

        public static EventAction GetRenameConflictResolutionAction(string actionName) =>
            new SFWindowsEventAction(
                EventCategory.ConflictResolution,
                action: Strings.ACTIONNAME_RENAME,
                label: actionName);

        /// <summary>
        /// This and the following settings events carry only a category and an action name, so
        /// their label stays null and their value 0.
        /// </summary>
        public static EventAction GetOpenSettingsFromTaskbarAction() =>
            new SFWindowsEventAction(
                EventCategory.Settings,
                action: Strings.ACTIONNAME_OPEN_FROM_TASKBAR);

        public static EventAction GetOpenSettingsFromDashboardAction() =>
            new SFWindowsEventAction(
                EventCategory.Settings,
                action: Strings.ACTIONNAME_OPEN_FROM_DASHBOARD);

        public static EventAction GetLogoutAction() =>
            new SFWindowsEventAction(
                EventCategory.Settings,
                action: Strings.ACTIONNAME_LOGOUT);

        public static EventAction GetEnableLaunchOnStartupAction() =>
            new SFWindowsEventAction(
                EventCategory.Settings,
                action: Strings.ACTIONNAME_ENABLE_AUTOLAUNCH);

        public static EventAction GetDisableLaunchOnStartupAction() =>
            new SFWindowsEventAction(
                EventCategory.Settings,
                action: Strings.ACTIONNAME_DISABLE_AUTOLAUNCH);

        public static EventAction GetResetAppAction() =>
            new SFWindowsEventAction(
                EventCategory.Settings,
                action: Strings.ACTIONNAME_RESETAPP);

        /// <summary>
        /// The drive letter the user picked is sent as the label text.
        /// </summary>
        public static EventAction GetDriveLetterChangedAction(string selectedLetter) =>
            new SFWindowsEventAction(
                EventCategory.Settings,
                action: Strings.ACTIONNAME_CHANGE_DRIVELETTER,
                label: selectedLetter);

        public static EventAction GetClearCacheAction() =>
            new SFWindowsEventAction(
                EventCategory.Settings,
                action: Strings.ACTIONNAME_CLEARCACHE);

        /// <summary>
        /// The new size is sent as label text with " MB" appended, for example 2048 becomes "2048
        /// MB". It is not passed as the value, so the value stays 0.
        /// </summary>
        public static EventAction GetCacheSizeChangedAction(long newCacheSize) =>
            new SFWindowsEventAction(
                EventCategory.Settings,
                action: Strings.ACTIONNAME_CHANGE_CACHESIZE,
                label: $"{newCacheSize} MB");

        public static EventAction GetDashboardOpenedAction() => new SFWindowsEventAction(
                EventCategory.App,
                action: Strings.ACTIONNAME_DASHBOARD_OPENED);

        public static EventAction GetChangeMessageOptionsAction() =>
            new SFWindowsEventAction(
                EventCategory.Settings,
                action: Strings.ACTIONNAME_CHANGE_MESSAGEOPTIONS);

        /// <summary>
        /// One factory covers both directions: true selects the enable action name and false the
        /// disable one.
        /// </summary>
        public static EventAction GetToggleBetaFeaturesAction(bool betaFeaturesEnabledByUser)
        {
            string action = betaFeaturesEnabledByUser ? Strings.ACTIONNAME_ENABLE_BETA_FEATURES : Strings.ACTIONNAME_DISABLE_BETA_FEATURES;
            return new SFWindowsEventAction(
                EventCategory.Settings,
                action: action);
        }

        /// <summary>
        /// A SyncReason of Sync gives the add-to-sync action; any other reason gives
        /// remove-from-sync. The label goes through ToString, so the string constructor is used,
        /// and items.Count becomes the value.
        /// </summary>
        public static EventAction GetSyncAction(IReadOnlyCollection<Models.App.IFileSystemItem> items, Models.Enums.SyncReason syncReason, ContextMenu.Actions.ItemsSelectionType label)
        {
            return new SFWindowsEventAction(
               category: EventCategory.Sync,
               action: syncReason == Models.Enums.SyncReason.Sync ? Strings.ACTIONNAME_ADDTOSYNC : Strings.ACTIONNAME_REMOVEFROMSYNC,
               label: label.ToString(),
               value: items.Count);
        }

        public static EventAction GetPauseSync()
        {
            // Pause and resume pass their action name as the label too, so both fields carry the
            // same text.
            return new SFWindowsEventAction(
                 category: EventCategory.Sync,
                 action: Strings.ACTIONNAME_PAUSE_SYNC,
                 label: Strings.ACTIONNAME_PAUSE_SYNC);
        }

        public static EventAction GetResumeSync()
        {
            return new SFWindowsEventAction(
                category: EventCategory.Sync,
                action: Strings.ACTIONNAME_RESUME_SYNC,
                label: Strings.ACTIONNAME_RESUME_SYNC);
        }

        /// <summary>
        /// Saving a sync selection and opening the manage-sync view are plain Sync-category events
        /// with no label or value.
        /// </summary>
        public static EventAction GetSyncSelectionSaved()
        {
            return new SFWindowsEventAction(
                category: EventCategory.Sync,
                action: Strings.ACTIONNAME_SYNCSELECTION_SAVED);
        }

        public static EventAction GetManageSyncOpenedAction()
        {
            return new SFWindowsEventAction(
                category: EventCategory.Sync,
                action: Strings.ACTIONNAME_MANAGE_SYNC_VIEW_OPENED);
        }

        /// <summary>
        /// The UPM redirection events use the "upm" constant as the action and a successful or
        /// unsuccessful constant as the label.
        /// </summary>
        public static EventAction GetSuccessfulRedirectionToUpm() =>
            new SFWindowsEventAction(
                EventCategory.App,
                action: Strings.LABEL_PROFILECONTAINER_UPM,
                label: Strings.LABEL_PROFILEREDIRECTION_SUCCESSFUL);

        public static EventAction GetUnsuccessfulRedirectionToUpm() =>
            new SFWindowsEventAction(
                EventCategory.App,
                action: Strings.LABEL_PROFILECONTAINER_UPM,
                label: Strings.LABEL_PROFILEREDIRECTION_UNSUCCESSFUL);
    }
}
