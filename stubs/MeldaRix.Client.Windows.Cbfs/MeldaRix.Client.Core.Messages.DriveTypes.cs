// Stand-in for the product's client core library: the messenger messages that carry the drive engine's types (MeldaRix.Client.Core.Messages).
using MeldaRix.Client.Windows.Cbfs.Mount;

namespace MeldaRix.Client.Core.Messages
{
    public class DriveMountFailureMessage
    {
        public DriveMountFailureMessage(DriveMountFailure failureReason, string mountPoint)
        {
            FailureReason = failureReason;
            MountPoint = mountPoint;
        }

        public DriveMountFailure FailureReason { get; }

        public string MountPoint { get; }
    }
}
