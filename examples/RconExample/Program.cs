// Plays the host's part: creates the client, connects, sends each command and prints the replies.
// Usage: dotnet run --project examples/RconExample -- HOST PORT PASSWORD COMMAND...
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using RCONPlugin;

IRconClient client = new SourceRconClient();
client.RConDataReceived += (sender, packet) => Console.WriteLine(packet.Body);

await client.Connect(IPAddress.Parse(args[0]), int.Parse(args[1]), args[2], CancellationToken.None);

foreach (string command in args[3..])
{
    await client.SendMessage(command);
}

// The two-second wait gives replies still in flight time to reach the handler before the link is
// closed.
await Task.Delay(2000);
client.Disconnect();
