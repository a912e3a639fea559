// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): only the members the mod and
// examples/Game call. The host listens on 127.0.0.1 at Port and each client joins it over TCP, in
// its own process; named messages travel as frames of name, length and bytes. Every callback into
// the mod runs under CallbackLock, so the mod is never entered from two threads at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable, ReliableSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static readonly object CallbackLock = new object();

        public static NetworkManager Singleton { get; private set; }
        /// <summary>
        /// Netcode for GameObjects keeps the port on its transport, not on NetworkManager as this
        /// stub does.
        /// </summary>
        public int Port = 7777;
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public event Action OnClientStarted;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;

        // The host's clients by id; on a client, the host under ServerClientId.
        internal readonly Dictionary<ulong, NetworkStream> Peers = new Dictionary<ulong, NetworkStream>();
        private TcpListener listener;

        private void Awake() { Singleton = this; }

        public bool StartHost()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            // Only OnClientStarted fires for the host in this stub; Netcode for GameObjects also
            // raises OnClientConnectedCallback for the host's own id 0.
            Started(true);
            new Thread(Accept) { IsBackground = true }.Start();
            return true;
        }

        public bool StartClient()
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, Port);
            // A client in this stub never raises OnClientConnectedCallback, while in Netcode for
            // GameObjects it also fires on the client once the host accepts it.
            Started(false);
            Listen(ServerClientId, tcp.GetStream());
            return true;
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            bool wasHost = IsServer;
            IsListening = IsServer = false;
            listener?.Stop();
            foreach (NetworkStream stream in Peers.Values.ToList()) stream.Close();
            Peers.Clear();
            CustomMessagingManager = null;
            if (wasHost) OnServerStopped?.Invoke(true);
            OnClientStopped?.Invoke(wasHost);
        }

        private void Started(bool server)
        {
            IsServer = server;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            OnClientStarted?.Invoke();
        }

        // Each client that joins gets the next id, 1, 2, ...
        private void Accept()
        {
            ulong nextId = 1;
            try
            {
                while (true)
                {
                    NetworkStream stream = listener.AcceptTcpClient().GetStream();
                    lock (CallbackLock)
                    {
                        ulong id = nextId++;
                        Listen(id, stream);
                        OnClientConnectedCallback?.Invoke(id);
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Listen(ulong peer, NetworkStream stream)
        {
            Peers[peer] = stream;
            new Thread(() =>
            {
                var reader = new BinaryReader(stream);
                try
                {
                    while (true)
                    {
                        string name = reader.ReadString();
                        byte[] payload = reader.ReadBytes(reader.ReadInt32());
                        lock (CallbackLock) CustomMessagingManager?.Deliver(name, peer, payload);
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                // A dropped connection only leaves Peers in this stub; Netcode for GameObjects
                // raises OnClientDisconnectCallback for it.
                lock (CallbackLock) Peers.Remove(peer);
            }) { IsBackground = true }.Start();
        }

        internal void Write(ulong peer, string name, byte[] payload)
        {
            if (!Peers.TryGetValue(peer, out NetworkStream stream)) return;
            var frame = new MemoryStream();
            var writer = new BinaryWriter(frame);
            writer.Write(name);
            writer.Write(payload.Length);
            writer.Write(payload);
            try { stream.Write(frame.ToArray()); }
            catch (IOException) { Peers.Remove(peer); }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }

        // The host's message to itself reaches its own handler at once.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (manager.IsServer && clientId == NetworkManager.ServerClientId) Deliver(messageName, NetworkManager.ServerClientId, messageStream.ToArray());
            else manager.Write(clientId, messageName, messageStream.ToArray());
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong clientId in manager.Peers.Keys.Prepend(NetworkManager.ServerClientId).ToList())
                SendNamedMessage(messageName, clientId, messageStream, networkDelivery);
        }

        internal void Deliver(string name, ulong sender, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(payload));
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream buffer = new MemoryStream();
        private readonly int capacity;

        public FastBufferWriter(int size, Allocator allocator) { capacity = size; }

        public void WriteValueSafe(in int value) { Write(BitConverter.GetBytes(value)); }
        public void WriteBytesSafe(byte[] value) { Write(value); }
        public byte[] ToArray() { return buffer.ToArray(); }
        public void Dispose() { }

        private void Write(byte[] bytes)
        {
            if (buffer.Length + bytes.Length > capacity) throw new OverflowException("Writing past the end of the buffer");
            buffer.Write(bytes);
        }
    }

    public class FastBufferReader
    {
        private readonly byte[] data;

        public FastBufferReader(byte[] data) { this.data = data; }

        public int Length { get { return data.Length; } }
        public int Position { get; private set; }

        public void ReadValueSafe(out int value) { value = BitConverter.ToInt32(Take(4)); }
        public void ReadBytesSafe(ref byte[] value, int bytesToRead) { Take(bytesToRead).CopyTo(value, 0); }

        private byte[] Take(int count)
        {
            if (count < 0 || Position + count > data.Length) throw new OverflowException("Reading past the end of the buffer");
            Position += count;
            return data[(Position - count)..Position];
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        // The RPC stage: a ServerRpc's body runs in Execute; calling it is Send.
        internal enum __RpcExecStage { Send = 0, Execute = 1 }
        internal __RpcExecStage __rpc_exec_stage;

        public bool IsServer { get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer; } }
    }
}
