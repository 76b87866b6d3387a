// Stand-in for the MeldaRix API client library: the records the API sends (MeldaRix.Api.Client.Models).
using System;
using System.Collections.Generic;

namespace MeldaRix.Api.Client.Models
{
    public enum AppCodes
    {
        VelvaNo
    }

    public class ToolSurvey
    {
        public Uri url { get; set; }
        public string SurveyURL { get; set; }
        public int? MinimumNumberOfDaysToSurveyUserAgain { get; set; }
    }

    /// <summary>
    /// An enum value as the API sends it: the value when the client knows it, else null.
    /// </summary>
    public struct SafeEnum<T> : IEquatable<SafeEnum<T>> where T : struct
    {
        public SafeEnum(T value)
        {
            this.Enum = value;
        }

        public T? Enum { get; }

        public static implicit operator SafeEnum<T>(T value)
        {
            return new SafeEnum<T>(value);
        }

        public static bool operator ==(SafeEnum<T> left, SafeEnum<T> right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SafeEnum<T> left, SafeEnum<T> right)
        {
            return !left.Equals(right);
        }

        public bool Equals(SafeEnum<T> other)
        {
            return Nullable.Equals(Enum, other.Enum);
        }

        public override bool Equals(object obj)
        {
            return obj is SafeEnum<T> other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Enum.GetHashCode();
        }

        public override string ToString()
        {
            return Enum?.ToString() ?? string.Empty;
        }
    }

    public static class ShareAccessRightTypeExtensions
    {
        /// <summary>
        /// The watermarked counterpart of a right when watermarked, else the plain one.
        /// </summary>
        public static SafeEnum<ShareAccessRightType> Convert(this SafeEnum<ShareAccessRightType> type, bool watermarked)
        {
            switch (type.Enum)
            {
                case ShareAccessRightType.ViewOnline:
                case ShareAccessRightType.ViewWatermarked:
                    return watermarked ? ShareAccessRightType.ViewWatermarked : ShareAccessRightType.ViewOnline;
                case ShareAccessRightType.FullControl:
                case ShareAccessRightType.DownloadWatermarked:
                    return watermarked ? ShareAccessRightType.DownloadWatermarked : ShareAccessRightType.FullControl;
                default:
                    return type;
            }
        }
    }

    /// <summary>
    /// The id of a record, as the client keeps it.
    /// </summary>
    public struct MeldaRixId : IEquatable<MeldaRixId>
    {
        private readonly string value;

        public MeldaRixId(string value)
        {
            this.value = value;
        }

        public static implicit operator MeldaRixId(string value)
        {
            return new MeldaRixId(value);
        }

        public static implicit operator string(MeldaRixId id)
        {
            return id.value;
        }

        public bool Equals(MeldaRixId other)
        {
            return string.Equals(value, other.value, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is MeldaRixId other && Equals(other);
        }

        public override int GetHashCode()
        {
            return value == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(value);
        }

        public override string ToString()
        {
            return value;
        }
    }

    public enum ExceptionReason
    {
        NotFound,
        Forbidden,
        Conflict,
        FileUploadConflict,
        UnsupportedVosFileType,
        UnsupportedVosWithImgFileType
    }

    public enum ShareAccessLevel
    {
        Anonymous,
        RequireUserInfo,
        RequireLogin,
        RequireLoginEmployeesAndClients,
        RequireLoginEmployeesOnly
    }

    public enum ShareAccessRightType
    {
        FullControl,
        ViewOnline,
        EditOnline,
        ViewWatermarked,
        DownloadWatermarked
    }

    public enum ShareActionType
    {
        General,
        Email,
        Link,
        CopyLink,
        SendLink
    }

    public enum ShareSubType
    {
        Email
    }

    public enum ShareType
    {
        Send,
        Request
    }

    [Flags]
    public enum ItemAction
    {
        CanView = 1 << 0,
        CanDownload = 1 << 1,
        CanUpload = 1 << 2,
        CanAddFolder = 1 << 3,
        CanAddNote = 1 << 4,
        CanSend = 1 << 5,
        CanDeleteCurrentItem = 1 << 6,
        CanDeleteChildItems = 1 << 7,
        CanManagePermissions = 1 << 8
    }

    public enum AddressListType
    {
        Personal,
        Shared,
        Group
    }

    public enum UserRole
    {
        Client,
        CanUseFileBox
    }

    public enum WorkflowRole
    {
        Active,
        Passive
    }

    public enum WorkflowStatus
    {
        InProgress,
        RequestedChange
    }

    public enum WorkflowType
    {
        Approval,
        Feedback,
        RequestList
    }

    public enum ZoneType
    {
        ObrotroManaged,
        CustomerManaged
    }

    public enum FileVirusStatus
    {
        VirusWarning
    }

    public enum UploadMethod
    {
        Threaded,
        CloudNativeStandard,
        CloudNativeMultiPart
    }

    public enum MeldaRixCopyState
    {
        Started,
        Completed,
        Failed
    }

    public enum CapabilityName
    {
        SendByStream
    }

    public abstract class ODataObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public string Id { get; set; }
        public Uri url { get; set; }

        public virtual Uri GetObjectUri(bool useStreamId = false)
        {
            return url;
        }

        public void AddProperty(string key, object value)
        {
            properties[key] = value;
        }

        public bool TryGetProperty<T>(string key, out T value)
        {
            if (properties.TryGetValue(key, out var stored) && stored is T typed)
            {
                value = typed;
                return true;
            }

            value = default(T);
            return false;
        }

        public T Cast<T>()
        {
            return (T)(object)this;
        }

        internal void CopyPropertiesFrom(ODataObject other)
        {
            foreach (var property in other.properties)
            {
                properties[property.Key] = property.Value;
            }
        }
    }

    /// <summary>
    /// A list of records as the API sends it.
    /// </summary>
    public class ODataFeed<T> : ODataObject
    {
        public IEnumerable<T> Feed { get; set; } = new List<T>();
    }

    public class Zone : ODataObject
    {
        public ZoneType ZoneType { get; set; }
    }

    public class Redirection : ODataObject
    {
        public Uri Uri { get; set; }
    }

    public class Favorite : ODataObject
    {
    }

    public class ItemInfo : ODataObject
    {
        public ItemAction Actions { get; set; }
    }

    public class Item : ODataObject
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
        public long? FileSizeBytes { get; set; }
        public string StreamID { get; set; }
        public string SemanticPath { get; set; }
        public string Path { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public DateTime? ClientCreatedDate { get; set; }
        public DateTime? ClientModifiedDate { get; set; }
        public string CreatorFirstName { get; set; }
        public string CreatorLastName { get; set; }
        public bool? HasMultipleVersions { get; set; }
        public Item Parent { get; set; }
        public User Owner { get; set; }
        public Favorite Favorite { get; set; }
        public Zone Zone { get; set; }
        public ItemInfo Info { get; set; }

        /// <summary>
        /// With useStreamId, the address of the item's stream rather than of this version.
        /// </summary>
        public override Uri GetObjectUri(bool useStreamId = false)
        {
            if (useStreamId && StreamID != null && url != null && Id != null)
            {
                return new Uri(url.ToString().Replace("(" + Id + ")", "(" + StreamID + ")"));
            }

            return url;
        }
    }

    public class Folder : Item
    {
        public int? FileCount { get; set; }
        public int? ExpirationDays { get; set; }
        public bool? HasRemoteChildren { get; set; }
        public Redirection Redirection { get; set; }
    }

    public class SymbolicLink : Folder
    {
        public Uri Link { get; set; }
    }

    public class Link : Item
    {
    }

    public class Note : Item
    {
    }

    public class FileLock : ODataObject
    {
        public User Owner { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public int? ExpirationTimeInMinutes { get; set; }
    }

    public class File : Item
    {
        public string Hash { get; set; }
        public User LockedBy { get; set; }
        public FileLock FileLockInfo { get; set; }
        public SafeEnum<FileVirusStatus> VirusStatus { get; set; }
        public bool? ESignatureDocument { get; set; }
    }

    public class Principal : ODataObject
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
    }

    public class Contact : Principal
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class Group : Principal
    {
        public IList<Contact> Contacts { get; set; } = new List<Contact>();
    }

    public class User : Principal
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FullName { get; set; }
        public string FullNameShort { get; set; }
        public string Domain { get; set; }
        public string Company { get; set; }
        public IList<UserRole> Roles { get; set; } = new List<UserRole>();
        public Account Account { get; set; }
    }

    public class AccountUser : User
    {
    }

    public class ToolInformation
    {
        public string ToolName { get; set; }
        public string Version { get; set; }
    }

    public class Account : ODataObject
    {
        public string Subdomain { get; set; }
        public string PlanName { get; set; }
        public AccountPreferences Preferences { get; set; }
        public IList<ToolInformation> ToolInformation { get; set; }
    }

    public class AccountPreferences : ODataObject
    {
        public string IndustryCode { get; set; }
        public bool? EnableDLP { get; set; }
        public bool? EnableDocumentApprovalWorkflow { get; set; }
        public bool? EnableEmployeeAndClientLoginShareLinks { get; set; }
        public bool? EnableEmployeeLoginShareLinks { get; set; }
        public bool? EnableEncryptedEmailForOutlookPlugin { get; set; }
        public bool? EnableViewOnly { get; set; }
        public bool? EnableVelvaNoBetaFeatures { get; set; }
        public bool? IsArchiveAccount { get; set; }
        public bool? IsFINRA { get; set; }
        public int? MaxItemsInPersistentLink { get; set; }
        public bool? RequireCompanyNameWithUserInfo { get; set; }
        public bool? RequireLoginOnDownload { get; set; }
        public bool? RequireLoginOnUpload { get; set; }
        public int? ShareIDMaxExpirationDays { get; set; }
    }

    public class AccessControl : ODataObject
    {
        public Item Item { get; set; }
        public Principal Principal { get; set; }
        public ItemAction Actions { get; set; }
    }

    public class ShareAccessRight : ODataObject
    {
        public SafeEnum<ShareAccessRightType> AccessRightType { get; set; }
        public string DisplayText { get; set; }
        public bool? IsEditable { get; set; }
        public bool? IsWatermarked { get; set; }
        public bool? RequiresLogin { get; set; }

        public bool IsViewOnly => AccessRightType.Enum == ShareAccessRightType.ViewOnline || AccessRightType.Enum == ShareAccessRightType.ViewWatermarked;

        /// <summary>
        /// A copy whose display text names the right.
        /// </summary>
        public ShareAccessRight WithUpdatedDisplayText()
        {
            var copy = (ShareAccessRight)MemberwiseClone();
            copy.DisplayText = AccessRightType.ToString();
            return copy;
        }
    }

    public class ShareSettings
    {
        public int? ExpireAfterNDays { get; set; }
        public bool? NotifyOnUse { get; set; }
        public bool? NotifyOnRequest { get; set; }
    }

    public class Share : ODataObject
    {
        public Uri Uri { get; set; }
        public string Client { get; set; }
        public string Application { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public int? MaxDownloads { get; set; }
        public bool? RequireLogin { get; set; }
        public bool? RequireUserInfo { get; set; }
        public bool? UsesStreamIDs { get; set; }
        public bool? IsPersistent { get; set; }
        public ShareSettings Settings { get; set; }
        public ShareAccessRight ShareAccessRight { get; set; }
        public SafeEnum<ShareAccessLevel> ShareAccessLevel { get; set; }
        public SafeEnum<ShareSubType> ShareSubType { get; set; }
        public ShareType? ShareType { get; set; }
        public Item Parent { get; set; }
        public IList<string> Recipients { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public IList<Item> Items { get; set; }
    }

    public class ShareSendParams
    {
        public IList<string> Items { get; set; }
        public IList<string> Emails { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool CcSender { get; set; }
        public int ExpirationDays { get; set; }
        public int MaxDownloads { get; set; }
        public bool NotifyOnDownload { get; set; }
        public bool RequireLogin { get; set; }
        public bool RequireUserInfo { get; set; }
        public bool SendAnon { get; set; }
        public bool IsViewOnly { get; set; }
        public bool UsesStreamIDs { get; set; }
        public ShareAccessRight ShareAccessRight { get; set; }
    }

    public class EncryptedEmail : ODataObject
    {
        public string Subject { get; set; }
        public IList<Principal> ToRecipients { get; set; }
        public bool Sent { get; set; }
    }

    public class EncryptedEmailCreateParams
    {
        public IEnumerable<Principal> ToRecipients { get; set; }
        public string Subject { get; set; }
        public int? ExpirationDays { get; set; }
        public bool? NotifyOnUse { get; set; }
        public bool? RequireLogin { get; set; }
        public bool? RequireUserInfo { get; set; }
        public bool? SendSeparateActivation { get; set; }
    }

    public class EncryptedEmailSendParams
    {
        public IList<Item> Attachments { get; set; }
        public Item Message { get; set; }
    }

    public class Workflow : ODataObject
    {
        public WorkflowType WorkflowType { get; set; }
        public WorkflowStatus Status { get; set; }
        public DateTime? Due { get; set; }
        public DateTime? LastStatusUpdate { get; set; }
        public string Message { get; set; }
        public Item Item { get; set; }
        public User Creator { get; set; }
        public IList<Principal> Participants { get; set; } = new List<Principal>();
    }

    /// <summary>
    /// The address of a workflow's page in the web app.
    /// </summary>
    public class WorkflowLink : ODataObject
    {
        public string Link { get; set; }
    }

    public class Capability : ODataObject
    {
        public SafeEnum<CapabilityName> Name { get; set; }
    }

    public class ClientCapability
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class UploadSpecification : ODataObject
    {
    }
}
