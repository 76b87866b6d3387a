// Stand-in for the product's conflict handling: MeldaRix.Client.Windows.Cbfs.Conflict.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Conflict
{
    public class ConflictDetectionEventArgs : EventArgs
    {
        public ConflictDetectionEventArgs(InternalPath filePath, FileConflictType conflictType, string creatorShortName)
        {
            FilePath = filePath;
            ConflictType = conflictType;
            CreatorShortName = creatorShortName;
        }

        public InternalPath FilePath { get; }

        public FileConflictType ConflictType { get; }

        public string CreatorShortName { get; }
    }

    /// <summary>
    /// A local file whose upload met a newer remote version; ItemTask yields that remote item.
    /// </summary>
    public class ConflictedFile
    {
        public ConflictedFile(FileConflictType conflictType, Task<Item> itemTask)
        {
            ConflictType = conflictType;
            ItemTask = itemTask;
        }

        public FileConflictType ConflictType { get; }

        public Task<Item> ItemTask { get; }
    }

    public interface IConflictDetectionService
    {
        event EventHandler<ConflictedActionCollectionChangedEventArgs> ConflictedActionCollectionChanged;

        event EventHandler<ConflictDetectionEventArgs> FileConflictDetected;

        IEnumerable<IRemoteAction> ConflictedActions { get; }

        bool TryGetConflictedAction(LocalId id, out IRemoteAction action);

        bool TryGetCurrentConflictedFile(LocalId id, out ConflictedFile conflictedFile);

        Task ApplyPendingAddinChanges(string filePath);
    }

    /// <summary>
    /// Conflicts come from remote actions, and no remote action runs here, so there is none.
    /// </summary>
    public class ConflictDetectionService : IConflictDetectionService
    {
        public event EventHandler<ConflictedActionCollectionChangedEventArgs> ConflictedActionCollectionChanged;

        public event EventHandler<ConflictDetectionEventArgs> FileConflictDetected;

        public IEnumerable<IRemoteAction> ConflictedActions => new IRemoteAction[0];

        public bool TryGetConflictedAction(LocalId id, out IRemoteAction action)
        {
            action = null;
            return false;
        }

        public bool TryGetCurrentConflictedFile(LocalId id, out ConflictedFile conflictedFile)
        {
            conflictedFile = null;
            return false;
        }

        /// <summary>
        /// The newer remote version is taken as it stands; there is nothing pending to merge here.
        /// </summary>
        public Task ApplyPendingAddinChanges(string filePath)
        {
            return Task.CompletedTask;
        }
    }

    public interface IConflictResolutionService
    {
        Task SaveACopy(UploadFile uploadFile);

        Task Overwrite(UploadFile uploadFile);

        Task Discard(IRemoteAction action);

        Task<FileName> Rename(IRemoteAction action);
    }

    /// <summary>
    /// Resolving needs the sync engine, which is not rebuilt: each choice completes at once, and a
    /// rename keeps the name the action was given.
    /// </summary>
    public class ConflictResolutionService : IConflictResolutionService
    {
        public Task SaveACopy(UploadFile uploadFile)
        {
            return Task.CompletedTask;
        }

        public Task Overwrite(UploadFile uploadFile)
        {
            return Task.CompletedTask;
        }

        public Task Discard(IRemoteAction action)
        {
            return Task.CompletedTask;
        }

        public Task<FileName> Rename(IRemoteAction action)
        {
            return Task.FromResult(new FileName(action.GetNewItemName()));
        }
    }

    public interface IAutoConflictResolutionService
    {
        FileConflictResolutionType ConfliguredResolutionType { get; set; }

        bool TryResolve(UploadFile uploadFile);
    }

    public interface IConflictHandlingRequirement
    {
    }

    public class ConflictHandlingRequirementFilesFolders : IConflictHandlingRequirement
    {
    }
}
