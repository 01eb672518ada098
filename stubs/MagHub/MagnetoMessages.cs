// Stand-in for the cloud hub's shared library: messages between a session and the hub's viewers.
namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    public interface IMagnetoMessageForSession
    {
        long SessionID { get; }
    }

    public class CloseMessage : IMagnetoMessageForSession
    {
        public long SessionID { get; set; }
    }
}
