// Stand-in for the product's drive notification messages: MeldaRix.Client.Windows.Cbfs.Messages.
namespace MeldaRix.Client.Windows.Cbfs.Messages
{
    public class SpaceFreedNotificationMessage
    {
        public long BytesFreed { get; set; }
    }

    public class DeleteFailedNotificationMessage
    {
    }

    public class MoveFailedNotificationMessage
    {
        public bool MovedToRecoveryFolder { get; set; }
    }

    public class RenameFailedNotificationMessage
    {
        public bool MovedToRecoveryFolder { get; set; }
    }
}
