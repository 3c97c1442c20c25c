// Stand-in for the business plugin that the host loads from its plugins folder: it echoes
// each client's whole messages back to that client.
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Threading;

namespace Business.Plugin.Service {
    public class WebSocketMessageDispatcher
    {
        // The host finds the handlers by TypeId, the attribute's full name written with dots.
        public abstract class Handler : Attribute
        {
            public override object TypeId => GetType().FullName.Replace('+', '.');
        }

        public class OnConnected : Handler {}
        public class OnDisConnected : Handler {}
        public class OnMessage : Handler {}

        readonly ConcurrentDictionary<string, WebSocket> clients = new ConcurrentDictionary<string, WebSocket>();

        [OnConnected]
        public void Connected(string clientId, WebSocket client)
        {
            clients[clientId] = client;
            Console.WriteLine("connected " + clientId);
        }

        [OnMessage]
        public void Message(string clientId, byte[] content, WebSocketMessageType msgType)
        {
            if (clients.TryGetValue(clientId, out WebSocket client))
                client.SendAsync(new ArraySegment<byte>(content), msgType, true, CancellationToken.None).Wait();
        }

        [OnDisConnected]
        public void DisConnected(string clientId)
        {
            clients.TryRemove(clientId, out _);
            Console.WriteLine("disconnected " + clientId);
        }
    }
}
