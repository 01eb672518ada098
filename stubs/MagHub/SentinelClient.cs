// Stand-in for the cloud hub's client, with the hub itself in process: DeliverAsync plays a message
// from the hub to the handlers the program registered, and Sent keeps, in order, every message the
// program sent to the hub, for a run or a test to read. Nothing leaves the machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MagHubShared.SessionSyncState;

namespace MagHubClient
{
    /// <summary>
    /// A handler for a message from the hub; true when it handled the message.
    /// </summary>
    public delegate Task<bool> AsyncMessageReceivedHandler(object message);

    public class ClientSentinelInfo
    {
        public string SentinelUniqueID { get; set; }
        public string MachineName { get; set; }
    }

    public class SentinelClient
    {
        private readonly List<AsyncMessageReceivedHandler> handlers = new List<AsyncMessageReceivedHandler>();

        public SentinelClient(string sentinelUniqueID)
        {
            this.SentinelUniqueID = sentinelUniqueID;
        }

        public string SentinelUniqueID { get; }

        public bool IsConnected { get; set; } = true;

        public ConcurrentQueue<object> Sent { get; } = new ConcurrentQueue<object>();

        /// <summary>
        /// The platform's network interfaces, handed in by the program.
        /// </summary>
        public NetworkInterfacePlatformSpecificLogic NetworkInterfaceLogic { get; set; }

        public ConcurrentQueue<SentinelSessionSyncState> SessionSyncStates { get; } = new ConcurrentQueue<SentinelSessionSyncState>();

        public void AddMessageHandler(AsyncMessageReceivedHandler handler)
        {
            lock (this.handlers) this.handlers.Add(handler);
        }

        public void RemoveMessageHandler(AsyncMessageReceivedHandler handler)
        {
            lock (this.handlers) this.handlers.Remove(handler);
        }

        /// <summary>
        /// The hub's side: offers the message to each handler until one handles it.
        /// </summary>
        public async Task<bool> DeliverAsync(object message)
        {
            AsyncMessageReceivedHandler[] current;
            lock (this.handlers) current = this.handlers.ToArray();
            foreach (AsyncMessageReceivedHandler handler in current)
            {
                if (await handler(message)) return true;
            }
            return false;
        }

        public Task SendOutboundMessage(object message)
        {
            if (!this.IsConnected) throw new InvalidOperationException(this.SentinelUniqueID);
            this.Sent.Enqueue(message);
            return Task.CompletedTask;
        }

        public void PostOutboundMessage(object message)
        {
            _ = this.SendOutboundMessage(message);
        }

        public void AddSessionSyncState(SentinelSessionSyncState state)
        {
            this.SessionSyncStates.Enqueue(state);
        }

        public void SendClientDetails()
        {
            this.PostOutboundMessage(new ClientSentinelInfo { SentinelUniqueID = this.SentinelUniqueID, MachineName = Environment.MachineName });
        }
    
        /// <summary>
        /// Answers the hub's request with the platform's interface data.
        /// </summary>
        public void SendSentinelNetworkInterfaceData(string requestId)
        {
            NetworkInterfacePlatformSpecificLogic logic = this.NetworkInterfaceLogic;
            this.PostOutboundMessage(new CommandResultsMessage
            {
                Success = logic != null,
                RequestId = requestId,
                MessageResultJson = logic == null ? null : JsonSerializer.Serialize(new
                {
                    Interfaces = logic.InterfaceNamesInOrder(),
                    Names = logic.GetRegisteredNameForInterface(),
                    Types = logic.GetInterfaceTypeForInterfaceMap(),
                    Wireless = logic.GetWirelessNetworkInterfaceSignalQuality(),
                }),
            });
        }

        public void SendAutoUpdateProgress(string message)
        {
            this.PostOutboundMessage(new AutoUpdateProgressMessage { Message = message });
        }
    }
}
