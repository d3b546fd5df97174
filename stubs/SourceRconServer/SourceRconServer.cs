// Stand-in for a Source game server: it serves only the RCON port, on 127.0.0.1, with its own reading and
// writing of the wire format. An auth packet is answered, as Source servers do, with an empty response and then
// the auth response with the request's ID, or -1 for a wrong password;
// a command gets a response with its ID: "echo TEXT" answers TEXT, any other answers Unknown command "NAME".
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Stubs;

SourceRconServer server = new(args[1]);
Console.WriteLine($"Source RCON stand-in listening on 127.0.0.1:{server.Start(int.Parse(args[0]))}");
await Task.Delay(Timeout.Infinite);

namespace Stubs
{
    public class SourceRconServer
    {
        private readonly string password;
        private readonly ConcurrentBag<TcpClient> clients = new();
        private TcpListener? listener;

        public SourceRconServer(string password)
        {
            this.password = password;
        }

        // Port 0 binds a free port; the port bound is returned.
        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = AcceptLoop(listener);
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            listener?.Stop();
            foreach (TcpClient client in clients)
            {
                client.Close();
            }
        }

        private async Task AcceptLoop(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    clients.Add(client);
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                BinaryReader reader = new(stream);
                BinaryWriter writer = new(stream);
                while (true)
                {
                    int size = reader.ReadInt32();
                    int id = reader.ReadInt32();
                    int type = reader.ReadInt32();
                    string body = Encoding.UTF8.GetString(reader.ReadBytes(size - 10));
                    reader.ReadBytes(2);

                    // This stub answers no type 0 packet, while a Source server mirrors it back;
                    // the reconnect test relies on that silence.
                    if (type == 3)
                    {
                        Write(writer, id, 0, "");
                        Write(writer, body == password ? id : -1, 2, "");
                    }
                    else if (type == 2)
                    {
                        Write(writer, id, 0, Run(body));
                    }
                }
            }
            catch (Exception)
            {
                // The link was closed.
            }
        }

        private static string Run(string command)
        {
            string[] words = command.Split(' ', 2);
            return words[0] == "echo" ? (words.Length > 1 ? words[1] : "") : $"Unknown command \"{words[0]}\"";
        }

        private static void Write(BinaryWriter writer, int id, int type, string body)
        {
            byte[] text = Encoding.UTF8.GetBytes(body);
            writer.Write(text.Length + 10);
            writer.Write(id);
            writer.Write(type);
            writer.Write(text);
            writer.Write((short)0);
            writer.Flush();
        }
    }
}
