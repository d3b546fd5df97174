/*
 * Declares what a host needs from an RCON client: connecting with a password and a cancel token,
 * sending text commands, disconnecting, and getting replies and disconnections as events.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace RCONPlugin
{
    public interface IRconClient
    {
        bool Connected { get; }
        bool StartupCheck { get; }

        Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken,
            string username = "");

        void Disconnect();

        Task SendMessage(string Message);

        event EventHandler<IRconPacket>? RConDataReceived;
        event EventHandler<EventArgs>? RConDisconnected;
    }
}
