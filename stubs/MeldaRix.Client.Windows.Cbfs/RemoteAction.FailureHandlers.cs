// Stand-in for the product's remote action failure handlers: MeldaRix.Client.Windows.Cbfs.RemoteAction.FailureHandlers.
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Local.DirectoryEntries;
using MeldaRix.Client.Windows.Cbfs.Local.Items;

namespace MeldaRix.Client.Windows.Cbfs.RemoteAction.FailureHandlers
{
    public interface IRemoteDeleteFailureHandler
    {
    }

    public class RemoteDeleteFailureHandler : IRemoteDeleteFailureHandler
    {
    }

    public interface IUploadFailureHandler
    {
    }

    public class UploadFailureHandler : IUploadFailureHandler
    {
    }

    public interface IRemoteMoveFailureHandler
    {
    }

    public class RemoteMoveFailureHandler : IRemoteMoveFailureHandler
    {
    }

    public interface IRemoteRenameFailureHandler
    {
    }

    public class RemoteRenameFailureHandler : IRemoteRenameFailureHandler
    {
    }

    public interface IRemoteCreateFolderFailureHandler
    {
    }

    public class RemoteCreateFolderFailureHandler : IRemoteCreateFolderFailureHandler
    {
    }

    public interface IActionFailureHandler
    {
    }

    public class ActionFailureHandler : IActionFailureHandler
    {
    }

    /// <summary>
    /// The limits of the search for move cycles, read from app config at startup.
    /// </summary>
    public class CyclicDependencyHandlerConfig
    {
        public const string SearchItemLimitKey = "CyclicDependencySearchItemLimit";
        public const string SearchDepthLimitKey = "CyclicDependencySearchDepthLimit";

        // No search for move cycles runs here, so the limits are not kept.
        public CyclicDependencyHandlerConfig(int searchDepthLimit, int searchItemLimit)
        {
        }
    }

    public interface ICyclicDependencyHandler
    {
    }

    public class CyclicDependencyHandler : ICyclicDependencyHandler
    {
        private readonly ILockedLocalItemService localItemService;
        private readonly IDirectoryEntryStore directoryEntryStore;
        private readonly ILogger logger;
        private readonly CyclicDependencyHandlerConfig config;

        public CyclicDependencyHandler(ILockedLocalItemService localItemService, IDirectoryEntryStore directoryEntryStore, ILogger logger, CyclicDependencyHandlerConfig config)
        {
            this.localItemService = localItemService;
            this.directoryEntryStore = directoryEntryStore;
            this.logger = logger;
            this.config = config;
        }
    }
}
