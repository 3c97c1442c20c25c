/*
 * Accepts WebSocket connections and passes each client's lifecycle events and complete messages to
 * an optional handler object resolved from the container by key. The constructor looks up that
 * object and picks its connected, disconnected and message methods by attribute, then starts one
 * background loop. Each connection runs in Invoke: it calls the connected method, reassembles
 * frames into whole messages, and enqueues them. The background loop takes queued messages from
 * every client and invokes the message method one at a time, in arrival order. The disconnected
 * method runs when the connection's loop ends.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace assistant.host {
    public class WebSocketMessageDispatchMiddleware
    {
        readonly RequestDelegate _next;
        /// <summary>
        /// Stays null when nothing is registered under the key; the three MethodInfo fields then
        /// also stay null, and every hook is skipped.
        /// </summary>
        readonly object msg_dispatcher;
        MethodInfo on_client_connected;
        MethodInfo on_client_disconnected;
        MethodInfo on_client_message;

        class Message
        {
            internal string clientId;
            internal byte[] content;
            internal WebSocketMessageType msgType;
        }

        /// <summary>
        /// Unbounded queue shared by all connections as producers and the single dispatch loop as
        /// consumer.
        /// </summary>
        BlockingCollection<Message> msg_queue = new BlockingCollection<Message>();

        public WebSocketMessageDispatchMiddleware(RequestDelegate next, IServiceProvider provider)
        {
            _next = next;

            if (provider.GetService<IIndex<string, object>>()
            .TryGetValue("Business.Plugin.Service.WebSocketMessageDispatcher", out msg_dispatcher))
            {
                var meths = msg_dispatcher
                .GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                // Picks the first method carrying an attribute whose TypeId prints as the given
                // name. The default Attribute.TypeId is the attribute's type, so this matches by
                // full type name without referencing the type.
                on_client_connected = meths
                .Where(p => p.GetCustomAttributes(true)
                .OfType<Attribute>()
                .Where(t => t.TypeId != null && t.TypeId.ToString() == "Business.Plugin.Service.WebSocketMessageDispatcher.OnConnected")
                .Any()).FirstOrDefault();

                on_client_disconnected = meths
                .Where(p => p.GetCustomAttributes(true)
                .OfType<Attribute>()
                .Where(t => t.TypeId != null && t.TypeId.ToString() == "Business.Plugin.Service.WebSocketMessageDispatcher.OnDisConnected")
                .Any()).FirstOrDefault();

                on_client_message = meths
                .Where(p => p.GetCustomAttributes(true)
                .OfType<Attribute>()
                .Where(t => t.TypeId != null && t.TypeId.ToString() == "Business.Plugin.Service.WebSocketMessageDispatcher.OnMessage")
                .Any()).FirstOrDefault();
            }

            // Started once per middleware instance, so every connection shares this one consumer.
            Task.Run(MessageDispatchHandler);
        }

        void MessageDispatchHandler()
        {
            // Without a handler the loop exits at once; Invoke checks the same condition, so
            // nothing is queued in that case.
            if (msg_dispatcher == null || on_client_message == null)
                return;

            while (true)
            {
                // Blocks until a message is queued.
                Message msg = msg_queue.Take();
                try
                {
                    // The arguments must match the handler's parameters in order: client id,
                    // payload, message type.
                    on_client_message.Invoke(msg_dispatcher, new object[] { msg.clientId, msg.content, msg.msgType});
                }
                catch(Exception ex)
                {
                    // A failing handler is logged, and the loop goes on with the next message.
                    Console.WriteLine(ex.Message);
                }
            }
        }

        public async Task Invoke(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
                await _next.Invoke(context);
            else
            {
                CancellationToken ct = context.RequestAborted;
                WebSocket client = await context.WebSockets.AcceptWebSocketAsync();
                // A new GUID per connection links its connect, message and disconnect calls.
                string clientId = Guid.NewGuid().ToString();

                if (msg_dispatcher != null && on_client_connected != null)
                {
                    on_client_connected.Invoke(msg_dispatcher, new object[] { clientId, client});
                }

                try
                {
                    while (true)
                    {
                        if (ct.IsCancellationRequested)
                            break;

                        // Each receive fills at most 8192 bytes. A 20000-byte message arrives in
                        // three reads of 8192, 8192 and 3616 bytes, which are joined in the
                        // stream.
                        var buffer = new ArraySegment<byte>(new byte[8192]);
                        byte[] bytes = null;
                        WebSocketMessageType msg_type;

                        using (var ms = new MemoryStream())
                        {
                            WebSocketReceiveResult result;
                            do
                            {
                                ct.ThrowIfCancellationRequested();
                                result = await client.ReceiveAsync(buffer, ct);
                                ms.Write(buffer.Array, buffer.Offset, result.Count);
                            }
                            while (!result.EndOfMessage);

                            msg_type = result.MessageType;
                            bytes = ms.ToArray();
                        }

                        // An empty result usually comes from a close frame. The connection stays
                        // open only if the state is still Open.
                        if (bytes == null || bytes.Length == 0)
                        {
                            if (client.State == WebSocketState.Open)
                                continue;
                            else
                                break;
                        }

                        if (msg_dispatcher != null && on_client_message != null)
                            msg_queue.Add(new Message() { clientId = clientId, content = bytes, msgType = msg_type});
                    }

                    await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", ct);
                }
                finally
                {
                    // The finally block makes the disconnect hook and Dispose run even when a
                    // receive throws, for example on cancellation.
                    if (msg_dispatcher != null && on_client_disconnected != null)
                    {
                        on_client_disconnected.Invoke(msg_dispatcher, new object[] { clientId});
                    }

                    client.Dispose();
                }
            }
        }        
    }
}
