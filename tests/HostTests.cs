/*
 * Runs the real host builder on an in-memory test server, once without plugins and once with the
 * stub plugin's build output. The tests drive it over plain HTTP and over WebSockets, using small
 * UTF-8 send and receive helpers.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace assistant.host.Tests {
    public class HostTests
    {
        static async Task<TestServer> Start(params string[] args)
        {
            // The in-memory test server takes the place of a real network listener, and StartAsync
            // returns once the host is running.
            IHost host = await Program.CreateHostBuilder(args)
            .ConfigureWebHost(web => web.UseTestServer())
            .StartAsync();
            return host.GetTestServer();
        }

        static Task Send(WebSocket client, string text, WebSocketMessageType type, bool endOfMessage)
        {
            return client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), type, endOfMessage, CancellationToken.None);
        }

        static async Task<string> Receive(WebSocket client)
        {
            var buffer = new byte[100];
            // The 10-second token makes a missing reply fail the test instead of hanging it, and
            // the 100-byte buffer holds the short replies expected here.
            WebSocketReceiveResult result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
            // The reply must fit in one read and arrive as a whole message.
            Assert.True(result.EndOfMessage);
            return result.MessageType + " " + Encoding.UTF8.GetString(buffer, 0, result.Count);
        }

        [Fact]
        public async Task PlainRequestGoesOnDownThePipeline()
        {
            TestServer server = await Start();
            var response = await server.CreateClient().GetAsync("/");
            // With no plugins loaded, a plain GET passes through the middleware, and with nothing
            // after it the pipeline answers 404.
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        [Fact]
        public async Task EachClientGetsItsOwnWholeMessagesBack()
        {
            // This swaps the tests' bin folder for the stub's, so .../tests/bin/Debug/x/ becomes
            // .../stubs/Business.Plugin/bin/Debug/x/.
            string plugins = AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("stubs", "Business.Plugin", "bin"));
            TestServer server = await Start("--plugins", plugins);
            var log = new StringWriter();
            // Console output is captured so the stub's "disconnected" line can be detected.
            Console.SetOut(log);
            WebSocket a = await server.CreateWebSocketClient().ConnectAsync(new Uri("ws://localhost/"), CancellationToken.None);
            WebSocket b = await server.CreateWebSocketClient().ConnectAsync(new Uri("ws://localhost/"), CancellationToken.None);

            // The first reply must read "Text hello", so the empty message produces no echo and
            // the two fragments come back joined into one.
            await Send(a, "", WebSocketMessageType.Text, true);
            await Send(a, "hel", WebSocketMessageType.Text, false);
            await Send(a, "lo", WebSocketMessageType.Text, true);
            await Send(b, "other", WebSocketMessageType.Binary, true);

            Assert.Equal("Text hello", await Receive(a));
            Assert.Equal("Binary other", await Receive(b));

            b.Abort();
            // Polls up to 100 times at 100 ms intervals, about 10 seconds in all, because the
            // abort is handled asynchronously.
            for (int i = 0; i < 100 && !log.ToString().Contains("disconnected"); i++)
                await Task.Delay(100);
            Assert.Contains("disconnected", log.ToString());

            await a.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            Assert.Equal(WebSocketCloseStatus.NormalClosure, a.CloseStatus);
            // The test expects the server's close reply to carry "Closing" rather than the "bye"
            // sent by the client.
            Assert.Equal("Closing", a.CloseStatusDescription);
        }
    }
}
