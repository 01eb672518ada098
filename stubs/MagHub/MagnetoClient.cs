// Stand-in for the cloud hub's client to the hub's viewers: the outbox keeps what the program posts.
using System.Threading.Tasks.Dataflow;
using MagHubShared.Messaging.Messages.MagnetoMessages;

namespace MagHubClient
{
    public class MagnetoClient
    {
        public BufferBlock<IMagnetoMessageForSession> MagnetoMessageOutboxQueue { get; } = new BufferBlock<IMagnetoMessageForSession>();
    }
}
