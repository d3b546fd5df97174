/*
 * Keeps a TCP connection to a Source-style RCON server, logs in with a password, and matches
 * server replies to the requests that caused them. Connect checks its arguments, opens the socket
 * after a fixed delay, starts the background reader loop and then logs in. Any socket, read or
 * parse failure goes to Reconnect, which runs Disconnect and then Connect again with the stored
 * host, port and password. ReadSocket turns each length-prefixed frame into a packet and raises
 * events, and the request methods wait for replies by subscribing temporary handlers to
 * DataReceived, keyed by packet ID in PacketQueue. Two cancellation sources are shared by every
 * loop and send: one linked to the caller's startup token, and an internal one that Disconnect
 * cancels.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using ModuleShared;

namespace RCONPlugin
{
    public class SourceRconClient : IRconClient
    {
        /// <summary>
        /// Both are replaced on every Connect; the reader, the senders and Disconnect all use
        /// whichever pair is current.
        /// </summary>
        private TcpClient? client;
        private Stream? stream;

        /// <summary>
        /// Maps a request's packet ID to the DataReceived handler waiting for its reply, so the
        /// handler can be found and unsubscribed when the reply arrives or the wait is cancelled.
        /// It is created fresh on each Connect, so it is null until the first Connect gets past the
        /// semaphore.
        /// </summary>
        private ConcurrentDictionary<int, EventHandler<SourceRconPacket>>? PacketQueue;
        /// <summary>
        /// True while Disconnect runs; while it is set, Connect, Reconnect, the reader loop and all
        /// send methods back out.
        /// </summary>
        private bool Disconnecting;

        /// <summary>
        /// Mirrors TcpClient.Connected, which reports the state as of the last socket operation,
        /// and is false before the first Connect.
        /// </summary>
        public bool Connected => client?.Connected ?? false;
        /// <summary>
        /// Set only after a successful login and cleared whenever Disconnect finishes.
        /// </summary>
        public bool StartupCheck { get; private set; }

        /// <summary>
        /// Host, port and password are stored by Connect so that Reconnect can repeat the same
        /// connection.
        /// </summary>
        private string Password = "";

        private IPAddress Host = IPAddress.Loopback;
        private int Port = 7777;

        private readonly ILogger log;
        private readonly SemaphoreSlim ConnectSemaphore = new(1, 1);

        /// <summary>
        /// Cancelled by Disconnect; SendMessage waits for replies on this token, so a disconnect
        /// releases every pending request.
        /// </summary>
        private CancellationTokenSource? internalTokenSource;
        private CancellationToken internalToken;

        /// <summary>
        /// Linked to the token passed to Connect; all stream reads and writes and the startup
        /// delays use it. Reconnect passes CancellationToken.None, so the source created by a
        /// reconnect has no outside token to follow.
        /// </summary>
        private CancellationTokenSource? startupTokenSource;
        private CancellationToken startupToken;

        /// <summary>
        /// Upper bound for the 4-byte length prefix of an incoming frame; a frame declaring a
        /// larger or a negative length is not read.
        /// </summary>
        private const int MaxPacketLen = 262144; // 256KB

        public SourceRconClient(ILogger? log = null)
        {
            this.log = log ?? Utilities.DefaultLogger;
        }

        public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken,
            string username = "")
        {
            try
            {
                // Returning here instead of throwing stops a Reconnect that overlaps with
                // Disconnect from opening a new socket.
                if (Disconnecting)
                {
                    log.Error("Source RCON is disconnecting, not connecting...");
                    return;
                }

                // These argument checks throw ArgumentException subclasses, which the catch below
                // only logs, so bad input never leads to a Reconnect.
                if (string.IsNullOrWhiteSpace(password))
                {
                    throw new ArgumentException("Password cannot be null or empty", nameof(password));
                }

                if (port is < 1 or > 65535)
                {
                    throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");
                }

                Host = remoteAddress ?? throw new ArgumentNullException(nameof(remoteAddress));
                Port = port;
                Password = password;

                // The token fields are overwritten before the semaphore wait, so they change even
                // while another Connect still holds it.
                startupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
                startupToken = startupTokenSource.Token;
                internalTokenSource = new CancellationTokenSource();
                internalToken = internalTokenSource.Token;

                // Only one Connect runs past this point at a time; the finally block releases the
                // semaphore.
                await ConnectSemaphore.WaitAsync(startupToken);
                
                PacketQueue = new ConcurrentDictionary<int, EventHandler<SourceRconPacket>>();

                log.Debug($"Source RCON connecting to {remoteAddress}:{port}...");

                client = new TcpClient();

                // Startup timeline: 5 s before the TCP connect, 2 s after the reader starts and 5
                // s more before Login. A successful login therefore comes at least 12 s after
                // Connect is called. Each delay throws OperationCanceledException if the startup
                // token is cancelled, which ends Connect with no retry.
                await Task.Delay(5000, startupToken);
                
                // A refused or unreachable endpoint surfaces here as a SocketException, which the
                // catch below logs before calling Reconnect.
                await client.ConnectAsync(remoteAddress, port);

                if (!Connected && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    log.Warning("Source RCON failed to connect. Reconnecting...");
                    Reconnect();
                    return;
                }

                stream = client?.GetStream();

                stream.ReadTimeout = 10000;
                stream.WriteTimeout = 10000;

                // Started without awaiting, so the reader loop runs on its own from its first
                // await. It must already be running before Login, because the login reply arrives
                // through its DataReceived event.
                ReadSocket();

                await Task.Delay(2000, startupToken);

                bool login = false;

                if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    await Task.Delay(5000, startupToken);
                    login = await Login();
                }

                // A failed login is retried only while neither token is cancelled; when
                // cancellation is what stopped it, the socket is closed and no retry follows.
                if (!login && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    log.Warning("Source RCON failed to login. Reconnecting...");
                    Reconnect();
                    return;
                }

                if (!login)
                {
                    client?.Close();
                    return;
                }

                log.Debug("Source RCON logged in successfully");

                StartupCheck = true;
            }
            catch (SocketException e)
            {
                log.Error($"Source RCON failed to connect: {e.Message}. Reconnecting...");
                Reconnect();
            }
            catch (OperationCanceledException)
            {
                log.Debug("Source RCON connection cancelled");
            }
            catch (ArgumentException e)
            {
                log.Error($"Source RCON failed to connect: {e.Message}");
            }
            catch (Exception e)
            {
                log.Error($"Source RCON failed to connect: {e.Message}");
                log.WriteException(e);
                Reconnect();
            }
            finally
            {
                // The semaphore has a maximum count of 1, so releasing it while it is already free
                // would throw SemaphoreFullException. This check also covers the paths that return
                // or throw before WaitAsync.
                if (ConnectSemaphore.CurrentCount == 0)
                {
                    ConnectSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Runs synchronously. It marks the client as disconnecting and cancels the internal token
        /// so pending SendMessage waits and the reader loop stop. It then blocks the calling thread
        /// for one second before closing the stream and socket.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                log.Info("Source RCON disconnecting...");

                Disconnecting = true;

                internalTokenSource?.Cancel();
                
                Thread.Sleep(1000);
                
                if (Connected)
                {
                    try
                    {
                        client?.GetStream().Close();
                        client?.Close();

                        log.Info("Source RCON disconnected");
                    }
                    catch
                    {
                        log.Error("Source RCON failed to disconnect");
                    }

                    // Raised only when the socket still reported connected, after the close
                    // attempt whether or not that attempt succeeded.
                    RConDisconnected.InvokeSafe(this, EventArgs.Empty);
                }

                Disconnecting = false;
            }
            catch (OperationCanceledException)
            {
                log.Debug("Source RCON disconnect cancelled");
            }
            catch (Exception e)
            {
                log.Error($"Source RCON failed to disconnect: {e.Message}");
                log.WriteException(e);
            }
            finally
            {
                // StartupCheck is cleared even if the close path throws.
                StartupCheck = false;
            }
        }

        /// <summary>
        /// Declared async void, so callers do not wait for it. Each call site checks the same three
        /// conditions first, and they are checked again here. Disconnect sets Disconnecting back to
        /// false before returning, which lets the following Connect go ahead and create fresh token
        /// sources.
        /// </summary>
        private async void Reconnect()
        {
            try
            {
                log.Info("Source RCON reconnecting...");

                if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    Disconnect();
                    await Connect(Host, Port, Password, CancellationToken.None);
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug("Source RCON reconnect cancelled");
            }
            catch (Exception e)
            {
                log.Error($"Source RCON failed to reconnect: {e.Message}");
                log.WriteException(e);
            }
        }

        private async void ReadSocket()
        {
            try
            {
                // Each pass reads one frame: a 4-byte length, then that many bytes of packet data,
                // which SourceRconPacket.TryParse turns into a packet.
                while (Connected && !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    if (stream == null)
                    {
                        log.Error("Source RCON stream is null, reconnecting...");
                        if (!Disconnecting && !startupToken.IsCancellationRequested &&
                            !internalToken.IsCancellationRequested)
                        {
                            Reconnect();
                        }

                        return;
                    }

                    byte[] packetLen = new byte[4];
                    try
                    {
                        log.Debug("Source RCON ReadSocket waiting for packet...");
                        // ReadExactlyAsync waits until all 4 bytes arrive or throws, including
                        // EndOfStreamException when the server closes the connection. Any failure
                        // other than disposal leads to Reconnect.
                        await stream.ReadExactlyAsync(packetLen, 0, 4, startupToken);
                    }
                    catch (ObjectDisposedException)
                    {
                        log.Warning("Source RCON ReadSocket failed to read packet due to object being disposed of. If the server was stopped, this is normal.");
                        return;
                    }
                    catch
                    {
                        log.Error("Source RCON failed to read packet length. Reconnecting...");
                        if (!Disconnecting && !startupToken.IsCancellationRequested &&
                            !internalToken.IsCancellationRequested)
                        {
                            Reconnect();
                        }

                        return;
                    }

                    // BitConverter uses the machine's byte order. On a little-endian host the
                    // bytes 0A 00 00 00 give a length of 10, and the next 10 bytes are read as the
                    // packet.
                    int len = BitConverter.ToInt32(packetLen, 0);

                    // Accepted lengths are 0 to 262144 inclusive. For a value outside that range
                    // no data is read; the loop logs and goes on to read the next 4 bytes.
                    if (len <= MaxPacketLen && len >= 0)
                    {
                        byte[] data = new byte[len];

                        if (stream != null)
                        {
                            try
                            {
                                log.Debug("Source RCON reading data from packet...");
                                await stream.ReadExactlyAsync(data, 0, len, startupToken);
                            }
                            catch
                            {
                                log.Error("Source RCON failed to read packet data. Reconnecting...");
                                if (!Disconnecting && !startupToken.IsCancellationRequested &&
                                    !internalToken.IsCancellationRequested)
                                {
                                    Reconnect();
                                }

                                return;
                            }
                        }

                        // A zero-length frame is skipped without raising any event.
                        if (data.Length == 0)
                        {
                            log.Debug("Source RCON packet data empty. Skipping...");
                            continue;
                        }

                        // A frame that TryParse rejects ends this loop and triggers Reconnect
                        // instead of being skipped.
                        if (!SourceRconPacket.TryParse(data, out SourceRconPacket? srconPacket))
                        {
                            log.Error("Source RCON unable to parse packet. Reconnecting...");
                            if (!Disconnecting && !startupToken.IsCancellationRequested &&
                                !internalToken.IsCancellationRequested)
                            {
                                Reconnect();
                            }

                            return;
                        }

                        if (srconPacket == null)
                        {
                            log.Error("Source RCON packet is null. Reconnecting... (How did this even happen?)");
                            if (!Disconnecting && !startupToken.IsCancellationRequested &&
                                !internalToken.IsCancellationRequested)
                            {
                                Reconnect();
                            }

                            return;
                        }

                        // DataReceived is raised first because SendMessage and
                        // SendMismatchedMessage attach their reply matchers to it.
                        // RConDataReceived then carries the same packet as an IRconPacket, and
                        // Response or ExecCommand follows by packet type unless a disconnect has
                        // started.
                        DataReceived.InvokeSafe(this, srconPacket);

                        RConDataReceived.InvokeSafe(this, srconPacket);

                        if (srconPacket.Type == SourceRconPacket.PacketType.Response && !Disconnecting)
                        {
                            Response.InvokeSafe(this, srconPacket);
                        }

                        if (srconPacket.Type == SourceRconPacket.PacketType.ExecCommandOrAuthResponse && !Disconnecting)
                        {
                            ExecCommand.InvokeSafe(this, srconPacket);
                        }

                        continue;
                    }

                    log.Error("Source RCON received malformed packet. Length too long or too short. Skipping packet...");
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug("Source RCON ReadSocket cancelled");
            }
            catch (Exception e)
            {
                log.Error($"Source RCON failed to ReadSocket: {e.Message}");
                log.WriteException(e);
            }
        }

        public async Task SendMessage(string Message)
        {
            // Wraps the text in an ExecCommandOrAuthResponse packet, sending null as an empty
            // body, and does not wait for a reply.
            await SendPacket(new SourceRconPacket(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, Message ?? ""));
        }

        /// <summary>
        /// Serialises the packet with GetBytes, then writes and flushes it. A write or flush
        /// failure is reported through the Error event instead of being thrown. Nothing is sent
        /// when the socket is not connected or either token is cancelled.
        /// </summary>
        private async Task SendPacket(SourceRconPacket data)
        {
            try
            {
                log.Debug("Here20");

                if (!Connected)
                {
                    log.Debug("Source RCON tried to send packet when disconnected. Not sending...");
                    return;
                }

                log.Debug("Here21");

                log.Debug($"Data: {data}");
                
                byte[] sendData = data.GetBytes();

                log.Debug("Here22");

                if (stream != null && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    try
                    {
                        log.Debug("Here23");
                            
                        await stream.WriteAsync(sendData, 0, sendData.Length, startupToken);

                        log.Debug("Here24");

                        await stream.FlushAsync(startupToken);
                        
                        log.Debug("Here25");
                    }
                    catch (Exception e)
                    {
                        log.Debug("Here26");

                        Error.InvokeSafe(this, new ErrorEventArgs(e));
                    }
                }

                log.Debug("Here27");
            }
            catch (OperationCanceledException)
            {
                log.Debug("Source RCON SendPacket cancelled");
            }
            catch (Exception e)
            {
                log.Error($"Source RCON failed to SendPacket: {e.Message}");
                log.WriteException(e);
            }
        }

        public event EventHandler<SourceRconPacket>? DataReceived;
        public event EventHandler<IRconPacket>? RConDataReceived;
        public event EventHandler<SourceRconPacket>? ExecCommand;
        public event EventHandler<SourceRconPacket>? Response;

        public event EventHandler<ErrorEventArgs>? Error;

        public event EventHandler<EventArgs>? RConDisconnected;

        /// <summary>
        /// Fire-and-forget form of SendMessage: no reply handler is registered and the result is
        /// always null.
        /// </summary>
        public async Task PostMessage(SourceRconPacket data)
        {
            await SendMessage(data, true);
        }

        /// <summary>
        /// Returns the first received packet whose ID equals the request's ID. It returns null when
        /// the send is skipped, when ignoreResponse is set, or when the wait is cancelled.
        /// </summary>
        public async Task<SourceRconPacket?> SendMessage(SourceRconPacket data, bool ignoreResponse = false)
        {
            try
            {
                if (Disconnecting)
                {
                    log.Debug("Source RCON is disconnecting, not sending message...");
                    return null;
                }

                if (!Connected)
                {
                    log.Debug("Source RCON not connected when sending message. Not sending...");
                    return null;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug("Source RCON SendMessage cancelled");
                    return null;
                }

                log.Info("Here1");

                TaskCompletionSource<SourceRconPacket> tcs = new();

                log.Info("Here3");

                // The handler is registered before the packet is written, so a reply that arrives
                // at once is still caught through the reader's DataReceived event.
                if (!ignoreResponse)
                {
                    log.Info("Here4");

                    EventHandler<SourceRconPacket> handler = (s, e) =>
                    {
                        if (e.ID == data.ID)
                        {
                            log.Info("Here2");

                            // The handler removes its own queue entry and unsubscribes the stored
                            // delegate, so at most one result is set; TrySetResult ignores any
                            // later match.
                            PacketQueue!.TryRemove(data.ID, out EventHandler<SourceRconPacket>? queued);

                            DataReceived -= queued;

                            tcs.TrySetResult(e);
                        }
                    };

                    PacketQueue!.TryAdd(data.ID, handler);
                    
                    DataReceived += handler;
                }

                log.Info("Here5");

                await SendPacket(data);

                log.Info("Here6");

                if (ignoreResponse)
                {
                    log.Info("Here7");
                    return null;
                }

                log.Info("Here8");

                // No timeout applies here: the wait ends only on a matching reply or when
                // Disconnect cancels the internal token.
                return await tcs.Task.WaitAsync(internalToken);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the queued handler is removed and unsubscribed so it does not
                // stay attached to DataReceived.
                PacketQueue!.TryRemove(data.ID, out EventHandler<SourceRconPacket>? queued);
                DataReceived -= queued;
                log.Debug("Source RCON SendMessage cancelled");
                return null;
            }
            catch (Exception e)
            {
                log.Error($"Source RCON failed to SendMessage: {e.Message}");
                log.WriteException(e);
                return null;
            }
        }

        /// <summary>
        /// Works like SendMessage, but it also accepts a reply carrying AlternateID and counts only
        /// ExecCommandOrAuthResponse packets. It gives up after 10 seconds; the timeout raises
        /// TimeoutException, which the general catch turns into null after removing the handler.
        /// </summary>
        private async Task<SourceRconPacket?> SendMismatchedMessage(SourceRconPacket data, int AlternateID)
        {
            try
            {
                if (Disconnecting)
                {
                    log.Debug("Source RCON is disconnecting, not sending mismatched message...");
                    return null;
                }

                if (!Connected)
                {
                    log.Debug("Source RCON not connected when sending mismatched message. Not sending...");
                    return null;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug("Source RCON SendMismatchedMessage cancelled");
                    return null;
                }

                TaskCompletionSource<SourceRconPacket> tcs = new();

                EventHandler<SourceRconPacket> handler = (s, e) =>
                {
                    if ((e.ID == data.ID || e.ID == AlternateID) && e.Type == SourceRconPacket.PacketType.ExecCommandOrAuthResponse)
                    {
                        PacketQueue!.TryRemove(data.ID, out EventHandler<SourceRconPacket>? queued);
                        DataReceived -= queued;
                        tcs.TrySetResult(e);
                    }
                };

                PacketQueue!.TryAdd(data.ID, handler);
                DataReceived += handler;

                await SendPacket(data);
                return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(10), startupToken);
            }
            catch (OperationCanceledException)
            {
                PacketQueue!.TryRemove(data.ID, out EventHandler<SourceRconPacket>? queued);
                DataReceived -= queued;
                log.Debug("Source RCON SendMismatchedMessage cancelled");
                return null;
            }
            catch (Exception e)
            {
                PacketQueue!.TryRemove(data.ID, out EventHandler<SourceRconPacket>? queued);
                DataReceived -= queued;
                log.Error($"Source RCON failed to SendMismatchedMessage: {e.Message}");
                log.WriteException(e);
                return null;
            }
        }

        public async Task<bool> Login()
        {
            try
            {
                if (Disconnecting)
                {
                    log.Debug("Source RCON is disconnecting, not logging in...");
                    return false;
                }

                if (!Connected)
                {
                    log.Error("Source RCON not connected, cannot login...");
                    return false;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug("Source RCON Login cancelled");
                    return false;
                }

                log.Debug("Source RCON sending login request...");

                // Auth packet carrying the stored password with ID 0.
                SourceRconPacket loginPacket = new()
                {
                    Type = SourceRconPacket.PacketType.Auth, Body = Password, ID = 0
                };

                try
                {
                    // A matching reply with ID 0 yields true. A reply with ID -1, a 10-second
                    // timeout or a cancelled wait yields null or a different ID, and so false.
                    return (await SendMismatchedMessage(loginPacket, -1))?.ID == loginPacket.ID;
                }
                catch (InvalidOperationException)
                {
                    log.Debug("Tried to send a login packet while not connected. Connection was probably dropped very quickly.");

                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug("Source RCON Login cancelled");
                return false;
            }
            catch (Exception e)
            {
                log.Error($"Source RCON failed to Login: {e.Message}");
                log.WriteException(e);
                return false;
            }
        }
    }
}
