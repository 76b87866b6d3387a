using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// ResolveAndRefresh updates the cache as a side effect; Resolve documents none. Both can yield
    /// null, so check the result before using it as a path.
    /// </summary>
    public interface IPathResolver
    {
        /// <summary>
        /// Returns the local URI to a given resource if it exists, otherwise null. This will refresh and update Obrotro File's last resolved file system cache.
        /// </summary>
        /// <param name="fileUri">
        /// The URI, which per the SDK documentation <see cref="File.FileUri"/> may not always resolve to the same location.
        /// It is preferred that the caller caches the URI for this reason. <see cref="File.ItemID"/> may also be used as a fallback.
        /// Note that if the fallback option is used, this will force a refresh.
        /// </param>
        /// <returns>A fully qualified local path in the MeldaRix Virtual Drive.</returns>
        Task<string> ResolveAndRefresh(System.Uri fileUri);

        /// <summary>
        /// Returns a resolved path for the given file.
        /// </summary>
        /// <param name="file">The file to return a resolved path for.</param>
        /// <returns>The resolved path for the file, or null if a resolution could not be found.</returns>
        Task<MountPointPath> Resolve(File file);
    }
}
