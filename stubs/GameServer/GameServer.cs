// Stand-in for the game's Java server (not its code), on 127.0.0.1. Each message is a 4-byte
// big-endian length and the message, which starts with a 4-byte big-endian id: 100 is answered
// with 100, 500 with 600 and the same rest, 300 goes on as 400 to every client, and anything else
// is echoed.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;

public class GameServer {
    private readonly TcpListener listener;
    private readonly List<TcpClient> clients = new List<TcpClient>();

    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    public GameServer(int port) {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    // Default port: socket 1's in the shipped settings.
    public static void Main(string[] args) {
        int port = args.Length > 0 ? int.Parse(args[0]) : (int)JsonNode.Parse(File.ReadAllText(
            Path.Combine(AppContext.BaseDirectory, "GameConfig.json")))["Sockets"]["1"]["port"];
        Console.WriteLine("game server on 127.0.0.1:" + new GameServer(port).Port);
        Thread.Sleep(Timeout.Infinite);
    }

    private void Accept() {
        try {
            while (true) {
                TcpClient client = listener.AcceptTcpClient();
                lock (clients) clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        } catch (SocketException) {
        }
    }

    private void Serve(TcpClient client) {
        try {
            NetworkStream stream = client.GetStream();
            byte[] length = new byte[4];
            while (true) {
                stream.ReadExactly(length, 0, 4);
                byte[] message = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
                stream.ReadExactly(message, 0, message.Length);
                int id = message.Length >= 4 ? BinaryPrimitives.ReadInt32BigEndian(message) : 0;
                if (id == 500) BinaryPrimitives.WriteInt32BigEndian(message, 600);
                if (id != 300) {
                    Send(client, message);
                    continue;
                }
                BinaryPrimitives.WriteInt32BigEndian(message, 400);
                lock (clients) foreach (TcpClient other in clients) Send(other, message);
            }
        } catch (Exception) {
        }
        lock (clients) clients.Remove(client);
        client.Close();
    }

    private static void Send(TcpClient client, byte[] message) {
        byte[] frame = new byte[4 + message.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, message.Length);
        message.CopyTo(frame, 4);
        lock (client) client.GetStream().Write(frame, 0, frame.Length);
    }

    /// <summary>Closes every client's connection; the server goes on listening.</summary>
    public void CloseClients() {
        lock (clients) foreach (TcpClient client in clients) client.Close();
    }

    public void Stop() {
        listener.Stop();
        CloseClients();
    }
}
