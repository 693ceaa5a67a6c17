using System;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Threading;
using LitJson;

namespace LuaFramework {
    /// <summary>
    /// One server connection. Each message travels as a 4-byte big-endian length and the message;
    /// a receive thread queues what comes in on NetworkManager.
    /// </summary>
    public class SocketClient {
        private int socketId;
        private TcpClient client;

        public TcpClient Client {
            get { return client; }
        }

        public SocketClient(int socketId) {
            this.socketId = socketId;
        }

        public void OnRegister() {
            Util.Log("socket " + socketId + " registered");
        }

        /// <summary>
        /// Connects, or reconnects, to the host and port that the settings give this socket id.
        /// </summary>
        public void SendConnect() {
            Close();
            JsonData config = GameManager.GameConfigData["Sockets"][socketId.ToString()];
            TcpClient c = new TcpClient();
            client = c;
            new Thread(() => Receive(c, (string)config["host"], (int)config["port"])) { IsBackground = true }.Start();
        }

        // Queues 10 or 11 for the connect, then every message; 12 when the server closes the
        // connection or reading fails, unless Close came first.
        private void Receive(TcpClient c, string host, int port) {
            try {
                c.Connect(host, port);
            } catch (Exception) {
                if (client == c) NetworkManager.AddEvent(socketId, 11, null);
                return;
            }
            NetworkManager.AddEvent(socketId, 10, null);
            try {
                NetworkStream stream = c.GetStream();
                while (true) {
                    int length = BinaryPrimitives.ReadInt32BigEndian(Read(stream, 4));
                    ByteBufferForJava message = new ByteBufferForJava(Read(stream, length));
                    int id = message.ReadInt();
                    if (id == 100) NetworkManager.ReceiveResponseHeartPackage(socketId);
                    else NetworkManager.AddEventForJava(socketId, id, message);
                }
            } catch (Exception) {
            }
            if (client == c) NetworkManager.AddEvent(socketId, 12, null);
        }

        private static byte[] Read(NetworkStream stream, int count) {
            byte[] data = new byte[count];
            stream.ReadExactly(data, 0, count);
            return data;
        }

        public void Close() {
            TcpClient c = client;
            client = null;
            if (c != null) c.Close();
        }

        public void SendMessage(ByteBuffer buffer) {
            Send(buffer.ToBytes());
        }

        public void SendMessageToJave(ByteBufferForJava buffer) {
            Send(buffer.ToBytes());
        }

        // Queues 13 when the message cannot be sent.
        private void Send(byte[] message) {
            byte[] frame = new byte[4 + message.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, message.Length);
            message.CopyTo(frame, 4);
            try {
                client.GetStream().Write(frame, 0, frame.Length);
            } catch (Exception) {
                NetworkManager.AddEvent(socketId, 13, null);
            }
        }
    }
}
