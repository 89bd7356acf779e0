// Stand-in for Unity Netcode for GameObjects: managers that talk over loopback TCP. The host listens and a joiner
// connects; a named message reaches every peer's handler for that name, and an object spawned on the host is
// built from the same registered prefab on each joiner, under the same id, and goes when it is despawned.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableFragmentedSequenced }

    /// <summary>
    /// The stream grows past the given size. Netcode's writer has a fixed capacity, and its
    /// WriteValueSafe throws an OverflowException when the capacity runs out.
    /// </summary>
    public sealed class FastBufferWriter(int size, Allocator allocator) : IDisposable
    {
        readonly MemoryStream stream = new(size);
        public void WriteValueSafe(string s) { using var w = new BinaryWriter(stream, System.Text.Encoding.UTF8, true); w.Write(s); }
        internal byte[] ToArray() => stream.ToArray();
        public void Dispose() => stream.Dispose();
    }

    public sealed class FastBufferReader
    {
        readonly BinaryReader reader;
        internal FastBufferReader(byte[] data) => reader = new BinaryReader(new MemoryStream(data));
        public void ReadValueSafe(out string s) => s = reader.ReadString();
    }

    /// <summary>
    /// Here Value is a plain field that is never sent. In Netcode, a change made on the server
    /// reaches every client and raises OnValueChanged.
    /// </summary>
    public class NetworkVariable<T>(T value = default)
    {
        public T Value = value;
    }

    /// <summary>
    /// In Netcode, IsOwner is read-only and follows the owner client of the object. Here it is a
    /// flag that anyone can set.
    /// </summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        // Whether this player's object belongs to the player on this computer.
        public bool IsOwner { get; set; }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        internal string prefabName;    // the registered prefab it was built from; carried into every copy
        internal NetworkManager manager;

        public ulong NetworkObjectId { get; internal set; }

        // Spawns on the given server, or on NetworkManager.Singleton.
        public void Spawn(NetworkManager on = null) => (on ?? NetworkManager.Singleton).Spawned(this);

        /// <summary>
        /// Netcode lets only the server despawn and throws elsewhere. This stub doesn't check. It
        /// always destroys the object, and a despawn on a joiner's copy is also sent on to the
        /// host.
        /// </summary>
        public void Despawn()
        {
            manager?.Despawned(this);
            Destroy(gameObject);
        }
    }

    public sealed class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => handlers[name] = handler;

        public void SendNamedMessageToAll(string name, FastBufferWriter writer, NetworkDelivery delivery)
        {
            var data = writer.ToArray();
            manager.Send(NetworkManager.Frame(NetworkManager.Named, w => { w.Write(name); w.Write(data.Length); w.Write(data); }));
        }

        internal void Receive(string name, ulong sender, byte[] data)
        {
            if (handlers.TryGetValue(name, out var h)) h(sender, new FastBufferReader(data));
        }
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        internal const byte Named = 1, SpawnObject = 2, DespawnObject = 3;

        internal sealed class Peer(TcpClient tcp, ulong id)
        {
            public readonly TcpClient Tcp = tcp;
            public readonly ulong Id = id;
        }

        public static NetworkManager Singleton { get; private set; }

        // The transport's port on this machine: NETCODE_PORT, else 7777. A host on 0 takes a free one and keeps it here.
        public int Port = int.TryParse(Environment.GetEnvironmentVariable("NETCODE_PORT"), out var port) ? port : 7777;

        readonly Dictionary<string, NetworkObject> prefabs = new();
        // What the socket threads hand to the frame loop: a frame, an empty one for a new peer, null for a closed one.
        readonly ConcurrentQueue<(Peer From, byte[] Frame)> inbox = new();
        readonly List<Peer> peers = new();
        TcpListener listener;
        ulong lastClientId, lastObjectId;

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }

        void Awake() { if (Singleton == null) Singleton = this; }

        public void AddNetworkPrefab(GameObject prefab)
        {
            var no = prefab.GetComponent<NetworkObject>();
            no.prefabName = prefab.name;
            prefabs[prefab.name] = no;
        }

        public bool StartHost()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Begin(true);
            var l = listener;
            new Thread(() =>
            {
                try { while (true) Listen(new Peer(l.AcceptTcpClient(), Interlocked.Increment(ref lastClientId))); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException) { }
            }) { IsBackground = true }.Start();
            return true;
        }

        public bool StartClient()
        {
            var tcp = new TcpClient();
            try { tcp.Connect(IPAddress.Loopback, Port); }
            catch (SocketException) { tcp.Dispose(); return false; }
            Begin(false);
            var server = new Peer(tcp, 0);
            peers.Add(server);
            Listen(server);
            return true;
        }

        void Begin(bool server)
        {
            IsServer = server;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            inbox.Clear();
        }

        // Each peer's socket is read on a thread of its own; its frames wait in the inbox for the next Update.
        void Listen(Peer peer)
        {
            if (IsServer) inbox.Enqueue((peer, Array.Empty<byte>()));
            new Thread(() =>
            {
                try
                {
                    var s = peer.Tcp.GetStream();
                    var len = new byte[4];
                    while (true)
                    {
                        s.ReadExactly(len);
                        var frame = new byte[BitConverter.ToInt32(len)];
                        s.ReadExactly(frame);
                        inbox.Enqueue((peer, frame));
                    }
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException or EndOfStreamException) { }
                inbox.Enqueue((peer, null));
            }) { IsBackground = true }.Start();
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            IsListening = false;
            IsServer = false;
            listener?.Stop();
            listener = null;
            foreach (var p in peers) p.Tcp.Close();
            peers.Clear();
            foreach (var no in SpawnManager.SpawnedObjects.Values.ToList()) if (no != null) Destroy(no.gameObject);
            SpawnManager.SpawnedObjects.Clear();
            CustomMessagingManager = null;
        }

        void Update()
        {
            while (IsListening && inbox.TryDequeue(out var m))
            {
                if (m.Frame is { Length: 0 }) Joined(m.From);
                else if (!peers.Contains(m.From)) continue;    // a peer of an earlier game
                else if (m.Frame == null) { if (IsServer) peers.Remove(m.From); else Shutdown(); }
                else Handle(m.From, m.Frame);
            }
        }

        // A joiner who arrives late is sent everything already spawned.
        void Joined(Peer peer)
        {
            peers.Add(peer);
            foreach (var no in SpawnManager.SpawnedObjects.Values) Send(SpawnFrame(no), peer);
        }

        void Handle(Peer from, byte[] frame)
        {
            var r = new BinaryReader(new MemoryStream(frame));
            switch (r.ReadByte())
            {
                case Named:
                    string name = r.ReadString();
                    CustomMessagingManager.Receive(name, from.Id, r.ReadBytes(r.ReadInt32()));
                    break;
                case SpawnObject:
                    ulong id = r.ReadUInt64();
                    string prefab = r.ReadString();
                    var at = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    var rot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    if (!prefabs.TryGetValue(prefab, out var source)) break;
                    var copy = Instantiate(source, at, rot);
                    copy.gameObject.SetActive(true);
                    copy.NetworkObjectId = id;
                    copy.manager = this;
                    SpawnManager.SpawnedObjects[id] = copy;
                    break;
                case DespawnObject:
                    if (SpawnManager.SpawnedObjects.Remove(r.ReadUInt64(), out var gone) && gone != null) Destroy(gone.gameObject);
                    break;
            }
        }

        internal void Spawned(NetworkObject no)
        {
            if (!IsListening || !IsServer) throw new InvalidOperationException("Only a server can spawn network objects.");
            no.manager = this;
            // Spawning an object that is already spawned gives it a new id and announces it again.
            // Netcode throws in that case.
            no.NetworkObjectId = ++lastObjectId;
            SpawnManager.SpawnedObjects[no.NetworkObjectId] = no;
            Send(SpawnFrame(no));
        }

        internal void Despawned(NetworkObject no)
        {
            if (!IsListening || !SpawnManager.SpawnedObjects.Remove(no.NetworkObjectId)) return;
            Send(Frame(DespawnObject, w => w.Write(no.NetworkObjectId)));
        }

        static byte[] SpawnFrame(NetworkObject no) => Frame(SpawnObject, w =>
        {
            var (p, q) = (no.transform.position, no.transform.rotation);
            w.Write(no.NetworkObjectId); w.Write(no.prefabName ?? "");
            w.Write(p.x); w.Write(p.y); w.Write(p.z);
            w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w);
        });

        internal static byte[] Frame(byte kind, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) { w.Write(kind); body(w); }
            return ms.ToArray();
        }

        // To one peer, or to every peer: a joiner's only peer is the host.
        internal void Send(byte[] frame, Peer to = null)
        {
            foreach (var p in to != null ? new List<Peer> { to } : peers)
            {
                try { var s = p.Tcp.GetStream(); s.Write(BitConverter.GetBytes(frame.Length)); s.Write(frame); }
                catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
            }
        }
    }
}
