/*
 * Stand-in of the network library: a small working replacement that delivers named messages
 * between processes on this machine, over UDP on the loopback address. A host listens on the
 * port the user gives and gives each client that connects the next client ID; a client sends only
 * to the host. What arrives is handed to the handler registered under its name, with the sender's
 * client ID, on the main thread during a frame. Loopback does not lose datagrams, so nothing is
 * resent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable }

    public class NetworkManager : MonoBehaviour
    {
        /// <summary>What a datagram carries: a client's request, the host's answer, a named message.</summary>
        private const byte Connect = 1, Accept = 2, Named = 3;
        public static NetworkManager Singleton { get; private set; }
        public const ulong ServerClientId = 0;
        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public bool IsListening => _socket != null;
        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        private UdpClient _socket;
        private IPEndPoint _host;
        private readonly Dictionary<IPEndPoint, ulong> _clientIds = new Dictionary<IPEndPoint, ulong>();
        private readonly ConcurrentQueue<(IPEndPoint from, byte[] data)> _received = new ConcurrentQueue<(IPEndPoint, byte[])>();

        public NetworkManager() { CustomMessagingManager = new CustomMessagingManager(this); }

        /// <summary>Makes this the manager that NetworkManager.Singleton gives.</summary>
        public void SetSingleton() => Singleton = this;

        /// <summary>Listens on the port as client 0 and takes clients.</summary>
        public void StartHost(int port)
        {
            Open(port);
            IsServer = IsConnectedClient = true;
            ConnectedClientsIds.Add(ServerClientId);
        }

        /// <summary>Asks the host on that port for a client ID; it is connected once the answer arrives.</summary>
        public void StartClient(int port)
        {
            Open(0);
            _host = new IPEndPoint(IPAddress.Loopback, port);
            _socket.Send(new[] { Connect }, 1, _host);
        }

        /// <summary>Leaves the session; a new manager may then become the singleton.</summary>
        public void Shutdown()
        {
            _socket?.Close();
            _socket = null;
            if (Singleton == this) Singleton = null;
        }

        private void Open(int port)
        {
            var socket = _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        byte[] data = socket.Receive(ref from);
                        _received.Enqueue((from, data));
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        private void Update()
        {
            while (_socket != null && _received.TryDequeue(out var datagram))
            {
                byte[] data = datagram.data;
                if (IsServer && data[0] == Connect && !_clientIds.ContainsKey(datagram.from))
                {
                    ulong id = (ulong)_clientIds.Count + 1;
                    _clientIds[datagram.from] = id;
                    ConnectedClientsIds.Add(id);
                    byte[] answer = new byte[9];
                    answer[0] = Accept;
                    BitConverter.GetBytes(id).CopyTo(answer, 1);
                    _socket.Send(answer, answer.Length, datagram.from);
                }
                else if (!IsServer && data[0] == Accept)
                {
                    LocalClientId = BitConverter.ToUInt64(data, 1);
                    IsConnectedClient = true;
                }
                else if (data[0] == Named && (!IsServer || _clientIds.ContainsKey(datagram.from)))
                {
                    CustomMessagingManager.Receive(IsServer ? _clientIds[datagram.from] : ServerClientId, data);
                }
            }
        }

        /// <summary>A client reaches the host only; the host reaches each connected client.</summary>
        internal void Send(ulong clientId, byte[] datagram)
        {
            IPEndPoint to = !IsListening ? null : IsServer ? _clientIds.FirstOrDefault(c => c.Value == clientId).Key
                : clientId == ServerClientId ? _host : null;
            if (to != null) _socket.Send(datagram, datagram.Length, to);
        }

        /// <summary>A named datagram: its kind, the name, then the writer's bytes.</summary>
        internal static byte[] Datagram(string name, FastBufferWriter writer)
        {
            var packet = new MemoryStream();
            var w = new BinaryWriter(packet);
            w.Write(Named);
            w.Write(name);
            w.Write(writer.ToArray());
            return packet.ToArray();
        }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager _manager;
        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery)
            => _manager.Send(clientId, NetworkManager.Datagram(name, writer));

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter writer, NetworkDelivery delivery)
        {
            byte[] datagram = NetworkManager.Datagram(name, writer);
            foreach (ulong id in clientIds) _manager.Send(id, datagram);
        }

        /// <summary>Hands a named datagram's bytes to the handler of its name.</summary>
        internal void Receive(ulong senderClientId, byte[] datagram)
        {
            var stream = new MemoryStream(datagram);
            var r = new BinaryReader(stream);
            r.ReadByte();
            if (_handlers.TryGetValue(r.ReadString(), out var handler))
                handler(senderClientId, new FastBufferReader(datagram, (int)stream.Position));
        }
    }

    /// <summary>A struct whose bytes stay on the heap, so copies of it write to the same buffer.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _bytes;
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator) { _bytes = new MemoryStream(size); }
        public void WriteValueSafe(in ulong value) => _bytes.Write(BitConverter.GetBytes(value), 0, 8);
        public void WriteValueSafe(in bool value) => _bytes.WriteByte(value ? (byte)1 : (byte)0);
        internal byte[] ToArray() => _bytes.ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        private readonly MemoryStream _bytes;
        internal FastBufferReader(byte[] bytes, int offset) { _bytes = new MemoryStream(bytes, offset, bytes.Length - offset); }
        public void ReadValueSafe(out ulong value) { var b = new byte[8]; _bytes.Read(b, 0, 8); value = BitConverter.ToUInt64(b, 0); }
        public void ReadValueSafe(out bool value) => value = _bytes.ReadByte() == 1;
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public ulong NetworkObjectId => GetComponent<NetworkObject>().NetworkObjectId;
    }
}
