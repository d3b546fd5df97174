using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;
using Stubs;
using Xunit;

namespace RCONPlugin.Tests
{
    // Connecting takes about 12 s by the client's own delays; each test waits for them.
    public class SourceRconClientTests : IDisposable
    {
        /// <summary>
        /// Not readonly because restart tests swap in a new server on the same port. Dispose then
        /// stops whichever server is current.
        /// </summary>
        private SourceRconServer server = new("secret");
        /// <summary>
        /// Fixed by Start(0) at construction. Restarted servers bind this same port so the client
        /// can find them again.
        /// </summary>
        private readonly int port;
        private readonly RecordingLogger log = new();
        private readonly SourceRconClient client;

        public SourceRconClientTests()
        {
            port = server.Start(0);
            client = new SourceRconClient(log);
        }

        /// <summary>
        /// The client is disconnected before the server stops. A server stopping under a live
        /// client is the dropped-link case that DroppedLinkIsReconnected expects to trigger
        /// reconnecting.
        /// </summary>
        public void Dispose()
        {
            client.Disconnect();
            server.Stop();
        }

        private Task Connect(string password = "secret", CancellationToken token = default)
        {
            return client.Connect(IPAddress.Loopback, port, password, token);
        }

        /// <summary>
        /// Polls up to 400 times at 100 ms, about 40 s. The final Assert makes a condition that
        /// never holds fail the test instead of passing silently.
        /// </summary>
        private static async Task WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 400 && !condition(); i++)
            {
                await Task.Delay(100);
            }

            Assert.True(condition());
        }

        [Fact]
        public async Task ConnectLogsIn()
        {
            SourceRconPacket? authReply = null;
            // The login verdict has type 2, the same as a command, so it arrives through
            // ExecCommand.
            client.ExecCommand += (s, e) => authReply = e;

            await Connect();

            Assert.True(client.Connected);
            Assert.True(client.StartupCheck);
            await WaitUntil(() => authReply != null);
            Assert.Equal(0, authReply!.ID);
        }

        [Fact]
        public async Task WrongPasswordIsRefusedAndRetried()
        {
            await Connect("wrong");

            Assert.False(client.StartupCheck);
            Assert.Contains("Warning: Source RCON failed to login. Reconnecting...", log.Lines);
        }

        [Fact]
        public async Task UnansweredLoginIsRetried()
        {
            // A listener that never calls Accept still takes connections into its backlog but
            // never answers, so the login gets no verdict.
            TcpListener silent = new(IPAddress.Loopback, 0);
            silent.Start();

            // WaitAsync bounds the test at 60 s, so a hanging Connect fails rather than blocking.
            await client.Connect(IPAddress.Loopback, ((IPEndPoint)silent.LocalEndpoint).Port, "secret", default).WaitAsync(TimeSpan.FromSeconds(60));

            Assert.False(client.StartupCheck);
            Assert.Contains("Warning: Source RCON failed to login. Reconnecting...", log.Lines);
            silent.Stop();
        }

        [Fact]
        public async Task EachAwaitedCommandGetsItsOwnReply()
        {
            await Connect();

            SourceRconPacket first = new(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, "echo one");
            SourceRconPacket second = new(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, "bogus");
            // Both are sent at once with distinct counter IDs. Each awaited reply must carry its
            // own request's ID, so replies are checked by ID and not by arrival order.
            SourceRconPacket?[] replies = await Task.WhenAll(client.SendMessage(first), client.SendMessage(second));

            Assert.Equal((first.ID, "one"), (replies[0]!.ID, replies[0]!.Body));
            Assert.Equal((second.ID, "Unknown command \"bogus\""), (replies[1]!.ID, replies[1]!.Body));
        }

        [Fact]
        public async Task SentMessageIsAnsweredThroughTheEvents()
        {
            ConcurrentQueue<string> responses = new();
            ConcurrentQueue<string> received = new();
            // The string overload returns no packet, so both the Response event and the
            // interface's RConDataReceived event must see the body.
            client.Response += (s, e) => responses.Enqueue(e.Body);
            ((IRconClient)client).RConDataReceived += (s, e) => received.Enqueue(e.Body);
            await Connect();

            await client.SendMessage("echo hello");

            await WaitUntil(() => responses.Contains("hello") && received.Contains("hello"));
        }

        [Fact]
        public async Task DisconnectClosesTheLink()
        {
            bool disconnected = false;
            client.RConDisconnected += (s, e) => disconnected = true;
            // Disconnecting a client that was never connected must not throw or block the later
            // Connect.
            client.Disconnect();
            await Connect();
            Assert.True(client.StartupCheck);

            client.Disconnect();

            Assert.True(disconnected);
            Assert.False(client.Connected);
            Assert.False(client.StartupCheck);
            // After Disconnect, a send completes with null instead of throwing.
            Assert.Null(await client.SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, "echo late")));
        }

        [Fact]
        public async Task DroppedLinkIsReconnected()
        {
            bool disconnected = false;
            client.RConDisconnected += (s, e) => disconnected = true;
            await Connect();
            Task<SourceRconPacket?> unanswered = client.SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.Response, "no reply"));

            server.Stop();
            server = new SourceRconServer("secret");
            server.Start(port);

            // Dropping the link must release the pending send with null within 10 s.
            Assert.Null(await unanswered.WaitAsync(TimeSpan.FromSeconds(10)));
            await WaitUntil(() => disconnected);
            await WaitUntil(() => client.StartupCheck);
            SourceRconPacket? reply = await client.SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, "echo again"));
            Assert.Equal("again", reply!.Body);
        }

        [Fact]
        public async Task ConnectRetriesUntilTheServerIsUp()
        {
            server.Stop();
            // With nothing listening, Connect returns without a login, and the client keeps
            // retrying in the background.
            await Connect();
            Assert.False(client.StartupCheck);

            server = new SourceRconServer("secret");
            server.Start(port);

            await WaitUntil(() => client.StartupCheck);
        }

        [Fact]
        public async Task EmptyPasswordIsAnErrorWithNoConnection()
        {
            await Connect("");

            Assert.False(client.Connected);
            Assert.Contains(log.Lines, line => line.StartsWith("Error: Source RCON failed to connect: Password cannot be null or empty"));

            // The failed attempt must leave nothing behind that blocks a correct Connect.
            await Connect();
            Assert.True(client.StartupCheck);
        }

        [Fact]
        public async Task CancelledConnectStops()
        {
            using CancellationTokenSource cancel = new(500);

            // The token fires after 500 ms, well before the roughly 12 s connect can finish.
            await Connect(token: cancel.Token);

            Assert.False(client.Connected);
            Assert.Contains("Debug: Source RCON connection cancelled", log.Lines);

            // The second Connect is interrupted by Disconnect after 1 s, and awaiting it must
            // still complete.
            Task pending = Connect();
            await Task.Delay(1000);
            client.Disconnect();
            await pending;
            Assert.False(client.StartupCheck);
            Assert.False(client.Connected);
        }

        /// <summary>
        /// Uses ConcurrentQueue because the client may log from other threads while a test reads.
        /// Each line is prefixed with its level, and exceptions keep only their message.
        /// </summary>
        private class RecordingLogger : ILogger
        {
            public ConcurrentQueue<string> Lines { get; } = new();

            public void Debug(string message) => Lines.Enqueue($"Debug: {message}");
            public void Info(string message) => Lines.Enqueue($"Info: {message}");
            public void Warning(string message) => Lines.Enqueue($"Warning: {message}");
            public void Error(string message) => Lines.Enqueue($"Error: {message}");
            public void WriteException(Exception exception) => Lines.Enqueue($"Exception: {exception.Message}");
        }
    }
}
