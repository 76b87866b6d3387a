// Stand-in for the product's drive mount points: MeldaRix.Client.Windows.Cbfs.Mount.
using System;
using System.Collections.Generic;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Mount
{
    public enum DriveMountFailure
    {
        Unknown,
        Forced,
        RunningAsAdmin
    }

    /// <summary>
    /// One place on the machine where the drive is mounted: the drive's root shows at its root
    /// path, so "S:\A\f.txt" is the drive's "\A\f.txt".
    /// </summary>
    public class MountPoint
    {
        private static readonly char[] Separators = { '\\', '/' };

        public MountPoint(MountPointPath rootPath)
        {
            RootPath = rootPath;
        }

        public MountPointPath RootPath { get; }

        public bool TryGetInternalPath(MountPointPath mountPointPath, out InternalPath internalPath)
        {
            var root = RootPath.ToString().TrimEnd(Separators);
            var path = mountPointPath.ToString();
            // "S:\AB" is not under "S:\A": the root must end where a separator or the path ends.
            var isUnderRoot = root.Length > 0
                && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && (path.Length == root.Length || Array.IndexOf(Separators, path[root.Length]) >= 0);
            if (!isUnderRoot)
            {
                internalPath = default(InternalPath);
                return false;
            }

            internalPath = new InternalPath(path.Substring(root.Length));
            return true;
        }

        public bool TryGetMountPointPath(InternalPath internalPath, out MountPointPath mountPointPath)
        {
            var root = RootPath.ToString().TrimEnd(Separators);
            if (root.Length == 0)
            {
                mountPointPath = default(MountPointPath);
                return false;
            }

            mountPointPath = new MountPointPath(root + internalPath.ToString().Replace('\\', System.IO.Path.DirectorySeparatorChar));
            return true;
        }
    }

    public interface IMountPointService
    {
        IReadOnlyList<MountPoint> GetMountPoints();

        bool TryGetInternalPath(MountPointPath mountPointPath, out InternalPath internalPath);

        bool TryGetMountPointPath(InternalPath internalPath, out MountPointPath mountPointPath);
    }

    /// <summary>
    /// The drive's mount points are where the file system provider has mounted it; none while it
    /// is not mounted.
    /// </summary>
    public class MountPointService : IMountPointService
    {
        private readonly IFilesystemProvider filesystemProvider;

        public MountPointService(IFilesystemProvider filesystemProvider)
        {
            this.filesystemProvider = filesystemProvider;
        }

        public IReadOnlyList<MountPoint> GetMountPoints()
        {
            if (!filesystemProvider.IsMounted())
            {
                return new MountPoint[0];
            }

            return new[] { new MountPoint(filesystemProvider.GetCurrentMountPoint()) };
        }

        public bool TryGetInternalPath(MountPointPath mountPointPath, out InternalPath internalPath)
        {
            foreach (var mountPoint in GetMountPoints())
            {
                if (mountPoint.TryGetInternalPath(mountPointPath, out internalPath))
                {
                    return true;
                }
            }

            internalPath = default(InternalPath);
            return false;
        }

        public bool TryGetMountPointPath(InternalPath internalPath, out MountPointPath mountPointPath)
        {
            foreach (var mountPoint in GetMountPoints())
            {
                if (mountPoint.TryGetMountPointPath(internalPath, out mountPointPath))
                {
                    return true;
                }
            }

            mountPointPath = default(MountPointPath);
            return false;
        }
    }

    /// <summary>
    /// Makes the drive's mount points: as a drive letter, or through Windows' projected file
    /// system where a feature flag turns that on.
    /// </summary>
    public interface IMountPointFactory
    {
    }

    public class MountPointFactory : IMountPointFactory
    {
    }

    public class ProjFSMountPointFactory : IMountPointFactory
    {
    }
}
