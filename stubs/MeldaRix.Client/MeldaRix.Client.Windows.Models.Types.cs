// Stand-in for the product's drive model value types: MeldaRix.Client.Windows.Models.Types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldaRix.Client.Windows.Models.Enums;

namespace MeldaRix.Client.Windows.Models.Types
{
    /// <summary>
    /// The name of one item of the drive; names compare as Windows compares them, ignoring case.
    /// </summary>
    public struct FileName : IEquatable<FileName>
    {
        private readonly string value;

        public FileName(string value)
        {
            this.value = value;
        }

        public static implicit operator FileName(string value)
        {
            return new FileName(value);
        }

        public bool Equals(FileName other)
        {
            return string.Equals(value ?? string.Empty, other.value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is FileName other && Equals(other);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(value ?? string.Empty);
        }

        public static bool operator ==(FileName left, FileName right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(FileName left, FileName right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return value ?? string.Empty;
        }
    }

    /// <summary>
    /// A path inside the drive, from its root: "\A\B\f.txt". The default value is the root.
    /// </summary>
    public struct InternalPath : IEquatable<InternalPath>
    {
        private const char Separator = '\\';
        private readonly string[] segments;

        public InternalPath(string path)
        {
            segments = (path ?? string.Empty)
                .Split(new[] { Separator, '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private InternalPath(string[] segments)
        {
            this.segments = segments;
        }

        public static InternalPath Root => default(InternalPath);

        public IEnumerable<FileName> Segments => (segments ?? new string[0]).Select(s => new FileName(s));

        public FileName GetFileName()
        {
            return segments == null || segments.Length == 0 ? default(FileName) : new FileName(segments[segments.Length - 1]);
        }

        public InternalPath GetChildPath(FileName name)
        {
            return new InternalPath((segments ?? new string[0]).Concat(new[] { name.ToString() }).ToArray());
        }

        /// <summary>
        /// True when this path lies below the other one, not when both are the same.
        /// </summary>
        public bool IsDescendantOfExclusive(InternalPath ancestor)
        {
            var own = Segments.ToList();
            var other = ancestor.Segments.ToList();
            return own.Count > other.Count && own.Take(other.Count).SequenceEqual(other);
        }

        /// <summary>
        /// True when the other path lies below this one, not when both are the same.
        /// </summary>
        public bool IsAncestorOfExclusive(InternalPath descendant)
        {
            return descendant.IsDescendantOfExclusive(this);
        }

        public bool Equals(InternalPath other)
        {
            return Segments.SequenceEqual(other.Segments);
        }

        public override bool Equals(object obj)
        {
            return obj is InternalPath other && Equals(other);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());
        }

        public static bool operator ==(InternalPath left, InternalPath right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(InternalPath left, InternalPath right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return Separator + string.Join(Separator.ToString(), segments ?? new string[0]);
        }
    }

    /// <summary>
    /// The id the drive's database gives an item. The default value holds no id.
    /// </summary>
    public struct LocalId : IEquatable<LocalId>
    {
        private readonly uint? value;

        public LocalId(uint value)
        {
            this.value = value;
        }

        /// <summary>
        /// Throws when no id is held.
        /// </summary>
        public uint Value => value.Value;

        public bool Equals(LocalId other)
        {
            return value == other.value;
        }

        public override bool Equals(object obj)
        {
            return obj is LocalId other && Equals(other);
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        public static bool operator ==(LocalId left, LocalId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(LocalId left, LocalId right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return value?.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// A full path on the machine, under one of the drive's mount points or anywhere else.
    /// </summary>
    public struct MountPointPath : IEquatable<MountPointPath>
    {
        private readonly string value;

        public MountPointPath(string value)
        {
            if (!IsValidMountPointPath(value))
            {
                throw new ArgumentException($"Not a full path: {value}", nameof(value));
            }

            this.value = value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (this.value.Length == 0 || this.value.EndsWith(":"))
            {
                this.value += Path.DirectorySeparatorChar;
            }
        }

        public static bool IsValidMountPointPath(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && path.IndexOfAny(Path.GetInvalidPathChars()) < 0
                && Path.IsPathRooted(path);
        }

        public bool Equals(MountPointPath other)
        {
            return string.Equals(value, other.value, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is MountPointPath other && Equals(other);
        }

        public override int GetHashCode()
        {
            return value == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(value);
        }

        public static bool operator ==(MountPointPath left, MountPointPath right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(MountPointPath left, MountPointPath right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return value ?? string.Empty;
        }
    }

    /// <summary>
    /// Why a path of the drive is kept offline or online only.
    /// </summary>
    public class PathSyncRule
    {
        public PathSyncRule(InternalPath path, SyncReason reason)
        {
            Path = path;
            Reason = reason;
        }

        public InternalPath Path { get; }

        public SyncReason Reason { get; }
    }
}
