// Stand-in for the product's drive engine: MeldaRix.Client.Windows.Cbfs.Badge (the badge of a path, asked for by the Explorer extension).
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Badge
{
    public interface IBadgeService
    {
        Badges GetBadge(MountPointPath path);
    }
}
