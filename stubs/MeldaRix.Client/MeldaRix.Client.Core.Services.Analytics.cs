// Stand-in for the product's client core library: analytics events, pages and timings (MeldaRix.Client.Core.Services.Analytics).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Sync.AppModel;

namespace MeldaRix.Client.Core.Services.Analytics
{
    /// <summary>
    /// The name an enum member is reported under.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NameAttribute : Attribute
    {
        public NameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static string ReadName(Enum value, string defaultName)
        {
            var field = value?.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<NameAttribute>()?.Name ?? defaultName;
        }
    }

    public static class NameAttributeExtensions
    {
        public static string ReadName(this Enum value, string defaultName)
        {
            return NameAttribute.ReadName(value, defaultName);
        }
    }

    public enum AnalyticsPage
    {
        None,
        AddressBook,
        AddUser,
        BetaFeatures,
        ConflictResolution,
        CreateWorkflow,
        FolderPermissions,
        InitiatedWorkflows,
        Login,
        NotifyUsers,
        RequestFiles,
        SelectiveSync,
        Send,
        Settings,
        ShareAddMoreItems,
        ShareLink,
        ShareViewItems,
        SharedWorkflows,
        SyncMigration,
        Tutorial,
        VacuumDatabase,
        ViewDetails,
        ViewWorkflow
    }

    /// <summary>
    /// The custom dimensions of a session; the number is the dimension's index.
    /// </summary>
    public enum CustomDimension
    {
        AppType = 1,
        Connection = 2,
        Environment = 3,
        EnvironmentVersion = 4,
        DotNetVersion = 5,
        CacheLocationSet = 6,
        DriveMapperInstalled = 7,
        SyncInstalled = 8,
        AutoCheckoutMode = 9
    }

    public enum EventCategory
    {
        App,
        View,
        Share,
        Request,
        Transfer,
        Settings,
        ConflictResolution,
        Sync,
        SyncMigration
    }

    /// <summary>
    /// Base of the app's own analytics strings.
    /// </summary>
    public class Strings
    {
    }

    /// <summary>
    /// One analytics event: category, action, label and value.
    /// </summary>
    public class EventAction
    {
        public EventAction(EventCategory category, string action, string label = null, long value = 0)
        {
            Category = category;
            Action = action;
            Label = label;
            Value = value;
        }

        /// <summary>
        /// An enum label is reported under its name; anything else as text, or as the default
        /// label when it has none.
        /// </summary>
        public EventAction(EventCategory category, string action, object label, string defaultLabel, long value = 0)
            : this(category, action, label is Enum enumLabel ? enumLabel.ReadName(defaultLabel) : label?.ToString() ?? defaultLabel, value)
        {
        }

        public enum ItemType
        {
            [Name("file")]
            File,
            [Name("folder")]
            Folder,
            [Name("mix")]
            Mix
        }

        public EventCategory Category { get; }

        public string Action { get; }

        public string Label { get; }

        public long Value { get; }

        public static EventAction GetLaunchEvent(bool newSession) =>
            new EventAction(EventCategory.App, "launch", newSession ? "new_session" : "resumed_session");

        public static EventAction GetOpenInMeldaRix(string label = null) =>
            new EventAction(EventCategory.View, "open_in_web", label);

        public static EventAction GetViewVersions() =>
            new EventAction(EventCategory.View, "view_versions");

        public static EventAction GetDeleteVersionStart(IEnumerable<Item> versions)
        {
            var count = versions?.Count() ?? 0;
            return new EventAction(EventCategory.View, "delete_version_start", value: count);
        }

        public static EventAction GetDeleteVersionFinish(EventResult result) =>
            new EventAction(EventCategory.View, "delete_version_finish", result, result.ToString().ToLower());

        public static EventAction GetCreateWorkflow(WorkflowType workflowType, string fileExtension) =>
            new EventAction(EventCategory.Share, "create_workflow_" + workflowType.ToString().ToLower(), fileExtension);

        public static EventAction GetSaveMessageOptions(ShareActionType shareActionType, bool isShare) =>
            new EventAction(isShare ? EventCategory.Share : EventCategory.Request, "save_message_options", Convert.ToString(shareActionType));

        public static EventAction GetShareByMeldaRixStart(IEnumerable<Item> items) => GetShareStart("share_start", items);

        public static EventAction GetShareByMeldaRixFinish(EventResult result) =>
            new EventAction(EventCategory.Share, "share_finish", result, result.ToString().ToLower());

        public static EventAction GetShareByEncryptedEmailStart(IEnumerable<Item> items) => GetShareStart("share_encrypted_email_start", items);

        public static EventAction GetShareByEncryptedEmailFinish(EventResult result) =>
            new EventAction(EventCategory.Share, "share_encrypted_email_finish", result, result.ToString().ToLower());

        public static EventAction GetCreateEncryptedEmailStart() =>
            new EventAction(EventCategory.Share, "create_encrypted_email_start");

        public static EventAction GetCreateEncryptedEmailFinish(EventResult result) =>
            new EventAction(EventCategory.Share, "create_encrypted_email_finish", result, result.ToString().ToLower());

        public static EventAction GetShareRecipients(int recipientCount) =>
            new EventAction(EventCategory.Share, "share_recipients", value: recipientCount);

        public static EventAction GetUpgradeAvailable(object version) =>
            new EventAction(EventCategory.App, "upgrade_available", version?.ToString());

        public static EventAction GetUpgradeStart(UpgradeStartMethod method) =>
            new EventAction(EventCategory.App, "upgrade_start", method, method.ToString().ToLower());

        public static EventAction GetUpgradeFinish(EventResult result) =>
            new EventAction(EventCategory.App, "upgrade_finish", result, result.ToString().ToLower());

        /// <summary>
        /// Files only, folders only or a mix; itemCount is the number of items.
        /// </summary>
        protected static ItemType ItemArrayToItemType(IEnumerable<Item> items, out int itemCount)
        {
            var list = items?.ToList() ?? new List<Item>();
            itemCount = list.Count;
            var folders = list.Count(i => i is Folder);
            if (folders == 0)
            {
                return ItemType.File;
            }

            return folders == list.Count ? ItemType.Folder : ItemType.Mix;
        }

        private static EventAction GetShareStart(string action, IEnumerable<Item> items)
        {
            var type = ItemArrayToItemType(items, out var count);
            return new EventAction(EventCategory.Share, action, type, type.ToString().ToLower(), count);
        }
    }

    /// <summary>
    /// A measured span. Two timings are the same measurement when category and name agree; the
    /// label tells how it ended.
    /// </summary>
    public class EventTiming
    {
        public EventTiming(EventCategory category, string name, string label = null)
        {
            Category = category;
            Name = name;
            Label = label;
        }

        public EventCategory Category { get; }

        public string Name { get; }

        public string Label { get; }

        public static EventTiming GetLaunchTiming() => new EventTiming(EventCategory.App, "launch");

        public static EventTiming GetShareByMeldaRixTiming(EventResult result) => new EventTiming(EventCategory.Share, "share", result.ToString().ToLower());

        public static EventTiming GetShareByEncryptedEmailTiming(EventResult result) => new EventTiming(EventCategory.Share, "share_encrypted_email", result.ToString().ToLower());

        public static EventTiming GetCreateEncryptedEmailTiming(EventResult result) => new EventTiming(EventCategory.Share, "create_encrypted_email", result.ToString().ToLower());

        public static EventTiming GetShareByCopyLinkTiming() => new EventTiming(EventCategory.Share, "share_copy_link");

        public override bool Equals(object obj)
        {
            return obj is EventTiming other && other.Category == Category && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return ((int)Category * 397) ^ (Name?.GetHashCode() ?? 0);
        }
    }

    public interface IAnalyticsService
    {
        void NewSession(ILocalUser localUser, ConnectionMode connectionMode);

        void SetCustomDimension(CustomDimension dimension, string value);

        void SetStartSession(bool value);

        void Dispatch();

        void SendEvent(EventAction action);

        void SendView(AnalyticsPage page);

        void StartTiming(EventTiming timing);

        TimeSpan? StopAndSendTiming(EventTiming timing);
    }

    /// <summary>
    /// Measures timings and starts sessions; sending is left to the tracker of a subclass.
    /// </summary>
    public abstract class MeldaRixAnalyticsService : IAnalyticsService
    {
        private readonly ConcurrentDictionary<EventTiming, Stopwatch> timings = new ConcurrentDictionary<EventTiming, Stopwatch>();

        /// <summary>
        /// Whether the standard share and email events and timings are sent.
        /// </summary>
        public static bool UseDefaultTimings { get; set; } = true;

        /// <summary>
        /// E.g. "Report.PDF" gives ".pdf"; no extension gives an empty string.
        /// </summary>
        public static string GetLowercasePathExtension(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            var dot = path.LastIndexOf('.');
            var separator = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            return dot > separator ? path.Substring(dot).ToLowerInvariant() : string.Empty;
        }

        public void NewSession(ILocalUser localUser, ConnectionMode connectionMode)
        {
            SetCustomDimension(CustomDimension.Connection, connectionMode.ReadName(connectionMode.ToString().ToLower()));
            SetStartSession(true);
        }

        public void StartTiming(EventTiming timing)
        {
            timings[timing] = Stopwatch.StartNew();
        }

        public TimeSpan? StopAndSendTiming(EventTiming timing)
        {
            if (!timings.TryRemove(timing, out var stopwatch))
            {
                return null;
            }

            stopwatch.Stop();
            SendTiming(timing, stopwatch.Elapsed);
            return stopwatch.Elapsed;
        }

        public abstract void SetCustomDimension(CustomDimension dimension, string value);

        public abstract void SetStartSession(bool value);

        public abstract void Dispatch();

        public abstract void SendEvent(EventAction action);

        public abstract void SendView(AnalyticsPage page);

        public abstract void SendTiming(EventTiming timing, TimeSpan time);

        public abstract void SendException(Exception ex, bool isFatal);
    }

    /// <summary>
    /// The analytics service the client runs with: it measures, and sends nothing anywhere.
    /// </summary>
    public class MeldaRixAnalyticsServiceStub : MeldaRixAnalyticsService
    {
        public override void SetCustomDimension(CustomDimension dimension, string value)
        {
        }

        public override void SetStartSession(bool value)
        {
        }

        public override void Dispatch()
        {
        }

        public override void SendEvent(EventAction action)
        {
        }

        public override void SendView(AnalyticsPage page)
        {
        }

        public override void SendTiming(EventTiming timing, TimeSpan time)
        {
        }

        public override void SendException(Exception ex, bool isFatal)
        {
        }
    }
}
