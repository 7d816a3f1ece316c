/*
 * Stand-in of the network library: the manager with its named messages, the buffers that carry
 * them and the networked objects. No session runs here, so IsListening stays false and nothing is
 * sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
        public static NetworkManager Singleton { get; private set; }
        public const ulong ServerClientId = 0;
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        /// <summary>Leaves the session; a new manager may then become the singleton.</summary>
        public void Shutdown()
        {
            if (Singleton == this) Singleton = null;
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

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery) { }
        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter writer, NetworkDelivery delivery) { }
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
