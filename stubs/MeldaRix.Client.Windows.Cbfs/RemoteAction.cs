// Stand-in for the product's remote action queue: MeldaRix.Client.Windows.Cbfs.RemoteAction.
using System;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.RemoteAction
{
    [Flags]
    public enum QueueState
    {
        None = 0,
        HasRunnableActions = 1
    }

    public class RemoteActionStatus
    {
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// A change made on the drive that still has to be applied on the server.
    /// </summary>
    public interface IRemoteAction
    {
        LocalId Id { get; }

        RemoteActionStatus Status { get; }

        string GetItemName();

        string GetNewItemName();

        ItemType GetItemType();
    }

    public interface IRemoteActionQueue
    {
        QueueState State { get; }

        event EventHandler<QueueState> StateChanged;

        event EventHandler<int> ActionCountChanged;
    }

    public abstract class RemoteActionBase : IRemoteAction
    {
        protected RemoteActionBase(LocalId id, InternalPath path)
        {
            Id = id;
            Path = path;
        }

        public LocalId Id { get; }

        public InternalPath Path { get; }

        public RemoteActionStatus Status { get; } = new RemoteActionStatus();

        public virtual string GetItemName()
        {
            return Path.GetFileName().ToString();
        }

        public virtual string GetNewItemName()
        {
            return GetItemName();
        }

        public abstract ItemType GetItemType();
    }

    /// <summary>
    /// A rename of a file or folder on the drive.
    /// </summary>
    public class RenameItem : RemoteActionBase
    {
        private readonly string originalName;
        private readonly ItemType itemType;

        public RenameItem(LocalId id, InternalPath originalPath, InternalPath newPath, ItemType itemType)
            : base(id, newPath)
        {
            originalName = originalPath.GetFileName().ToString();
            this.itemType = itemType;
        }

        public override string GetItemName()
        {
            return originalName;
        }

        public override string GetNewItemName()
        {
            return Path.GetFileName().ToString();
        }

        public override ItemType GetItemType()
        {
            return itemType;
        }

        public override string ToString()
        {
            return $"Rename {originalName} to {GetNewItemName()}";
        }
    }
}
