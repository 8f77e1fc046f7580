// Stand-in for Unity Netcode for GameObjects' NetworkManager, NetworkTime, CustomMessagingManager
// and NetworkDelivery, over a TCP transport: one host process, client processes that join it.
// A frame is a 4-byte length, then a body whose first byte says what it carries. A receive
// thread per socket queues frames; DispatchPending handles them on the main thread.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unity.Netcode
{
    /// <summary>TCP keeps every kind in order and loses nothing, so the kind changes nothing here.</summary>
    public enum NetworkDelivery
    {
        /// <summary>
        /// Netcode's enum also has UnreliableSequenced between Unreliable and Reliable; it is left
        /// out here, and Reliable = 2 keeps the later kinds at the same numbers as Netcode's.
        /// </summary>
        Unreliable,
        Reliable = 2,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    public readonly struct NetworkTime
    {
        public NetworkTime(double time) => Time = time;

        /// <summary>Seconds since the host started.</summary>
        public double Time { get; }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter stream, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
            => _manager.SendNamed(name, new[] { clientId }, stream);

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter stream, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
            => _manager.SendNamed(name, clientIds, stream);

        // A name nobody listens to is dropped, as in Netcode.
        internal void Handle(string name, ulong sender, FastBufferReader payload)
        {
            if (_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, payload);
        }
    }

    public class NetworkManager
    {
        public const ulong ServerClientId = 0;

        private const byte KindHello = 1;    // host -> new client: its id, the host's clock, the client list
        private const byte KindClients = 2;  // host -> clients: the client list
        private const byte KindNamed = 3;    // either way: name, then the payload to the end
        private const byte KindSpawn = 4;    // host -> clients: hash, id, position, rotation
        private const byte KindDespawn = 5;  // host -> clients: id
        private const int MaxFrame = 64 * 1024 * 1024;
        private const int HandshakeTimeoutMs = 5000;

        private sealed class Peer
        {
            public ulong Id;
            public TcpClient Tcp;
            public NetworkStream Stream;
            public readonly object SendLock = new object();
        }

        // From is null for a message to ourselves; Body is null once From's socket has closed.
        private readonly record struct Incoming(Peer From, byte[] Body, bool Joined = false);

        // Guards _peers, _listener and _nextClientId, which the accept thread also uses.
        private readonly object _lock = new object();
        private readonly Dictionary<ulong, Peer> _peers = new Dictionary<ulong, Peer>();
        private readonly List<GameObject> _prefabs = new List<GameObject>();
        private readonly Dictionary<ulong, NetworkObject> _spawned = new Dictionary<ulong, NetworkObject>();
        private readonly Stopwatch _clock = new Stopwatch();
        private ConcurrentQueue<Incoming> _queue = new ConcurrentQueue<Incoming>();
        private TcpListener _listener;
        // Replaced, never changed, so a list handed out or read by another thread stays whole.
        private ulong[] _ids = Array.Empty<ulong>();
        private ulong _nextClientId = 1;
        private ulong _nextObjectId = 1;
        private double _clockOffset;

        /// <summary>
        /// Unlike Netcode's NetworkManager, this one is a plain class rather than a MonoBehaviour
        /// component, so it is created with new, and Singleton points at whichever instance was
        /// constructed last.
        /// </summary>
        public NetworkManager()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public static NetworkManager Singleton { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _ids;
        public NetworkTime ServerTime => new NetworkTime(_clock.Elapsed.TotalSeconds + _clockOffset);

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null || prefab.GetComponent<NetworkObject>() == null)
                Console.Error.WriteLine("Netcode: a network prefab needs a NetworkObject");
            else if (!_prefabs.Contains(prefab))
                _prefabs.Add(prefab);
        }

        /// <summary>
        /// Netcode's StartHost takes no arguments and gets the address and port from its transport
        /// component; here they are passed in, and the host listens on TCP itself.
        /// </summary>
        public bool StartHost(string address = "127.0.0.1", int port = 7777)
        {
            if (IsListening) return false;
            TcpListener listener;
            try
            {
                IPAddress ip = IPAddress.TryParse(address, out IPAddress parsed) ? parsed
                    : Dns.GetHostAddresses(address).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                listener = new TcpListener(ip, port);
                listener.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Netcode: cannot host on {address}:{port}: {e.Message}");
                return false;
            }
            Begin(true, ServerClientId, 0, new[] { ServerClientId });
            lock (_lock) { _listener = listener; _nextClientId = 1; }
            ConcurrentQueue<Incoming> queue = _queue;
            new Thread(() => AcceptLoop(listener, queue)) { IsBackground = true, Name = "Netcode accept" }.Start();
            return true;
        }

        /// <summary>Returns once the host's handshake is in, so LocalClientId and ServerTime are known.</summary>
        public bool StartClient(string address = "127.0.0.1", int port = 7777)
        {
            if (IsListening) return false;
            var tcp = new TcpClient { NoDelay = true };
            try
            {
                // Unlike Netcode's StartClient, which takes no arguments and returns before the
                // connection is made, this call blocks for up to five seconds to connect and then
                // for up to five more for the host's handshake.
                if (!tcp.ConnectAsync(address, port).Wait(HandshakeTimeoutMs)) throw new TimeoutException("no answer");
                NetworkStream stream = tcp.GetStream();
                stream.ReadTimeout = HandshakeTimeoutMs;
                var r = new FastBufferReader(ReadFrame(stream));
                long received = Stopwatch.GetTimestamp();
                stream.ReadTimeout = Timeout.Infinite;
                r.ReadValueSafe(out byte kind);
                if (kind != KindHello) throw new InvalidDataException("no handshake from the host");
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out double hostTime);
                ulong[] ids = ReadIds(r);
                // The host's clock at the handshake, plus the time spent here since it came in.
                Begin(false, id, hostTime + Stopwatch.GetElapsedTime(received).TotalSeconds, ids);
                var host = new Peer { Id = ServerClientId, Tcp = tcp, Stream = stream };
                lock (_lock) _peers[ServerClientId] = host;
                StartReceiving(host, _queue);
                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Netcode: cannot join {address}:{port}: {e.GetBaseException().Message}");
                tcp.Close();
                return false;
            }
        }

        public void Shutdown()
        {
            Peer[] peers;
            TcpListener listener;
            lock (_lock)
            {
                peers = _peers.Values.ToArray();
                _peers.Clear();
                listener = _listener;
                _listener = null;
            }
            listener?.Stop();
            foreach (Peer peer in peers) peer.Tcp.Close();
            foreach (NetworkObject obj in _spawned.Values)
                if (obj != null) obj.IsSpawned = false;
            _spawned.Clear();
            // Frames still queued, and the closing sockets' own reports, stay in the old queue.
            _queue = new ConcurrentQueue<Incoming>();
            _ids = Array.Empty<ulong>();
            IsServer = IsListening = false;
            LocalClientId = 0;
        }

        /// <summary>Called by the frame loop at the start of each frame: every handler runs here.</summary>
        internal void DispatchPending()
        {
            ConcurrentQueue<Incoming> queue = _queue;
            // Only what is queued now: a message a handler sends to itself waits for the next frame.
            for (int n = queue.Count; n > 0 && queue == _queue && queue.TryDequeue(out Incoming m); n--)
            {
                try { Handle(m); }
                catch (Exception e) { Console.Error.WriteLine("Netcode: " + e); }
            }
            if (IsListening) SweepDestroyed();
        }

        internal void SendNamed(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter stream)
        {
            if (!IsListening) { Console.Error.WriteLine($"Netcode: \"{name}\" not sent: not connected"); return; }
            byte[] payload = stream.ToArray();
            byte[] body = Frame(KindNamed, w => { w.WriteValueSafe(name); w.WriteBytesSafe(payload); }, payload.Length + 2 * name.Length + 8);
            foreach (ulong id in clientIds)
            {
                if (id == LocalClientId)
                    _queue.Enqueue(new Incoming(null, body));
                else if (IsServer || id == ServerClientId)
                    Send(id, body);
                else
                    Console.Error.WriteLine($"Netcode: a client sends only to the server, not to client {id}");
            }
        }

        internal void SpawnObject(NetworkObject obj)
        {
            // A spawn attempted on a client only logs here, while Netcode throws
            // NotServerException.
            if (!IsServer) { Console.Error.WriteLine($"Netcode: {obj.gameObject.name} not spawned: only the host spawns"); return; }
            // A second Spawn of an object that is already spawned does nothing here, while Netcode
            // throws SpawnStateException.
            if (obj.IsSpawned) return;
            obj.NetworkObjectId = _nextObjectId++;
            obj.IsSpawned = true;
            _spawned[obj.NetworkObjectId] = obj;
            SendToClients(SpawnFrame(obj));
        }

        internal void DespawnObject(NetworkObject obj, bool destroy)
        {
            // A despawn attempted on a client only logs here, while Netcode throws
            // NotServerException.
            if (!IsServer || !obj.IsSpawned) { Console.Error.WriteLine($"Netcode: {obj.gameObject.name} not despawned: only the host despawns spawned objects"); return; }
            _spawned.Remove(obj.NetworkObjectId);
            obj.IsSpawned = false;
            SendToClients(DespawnFrame(obj.NetworkObjectId));
            if (destroy) Object.Destroy(obj.gameObject);
        }

        private void Begin(bool server, ulong localId, double hostTime, ulong[] ids)
        {
            _queue = new ConcurrentQueue<Incoming>();
            _clock.Restart();
            _clockOffset = hostTime;
            _nextObjectId = 1;
            IsServer = server;
            IsListening = true;
            LocalClientId = localId;
            _ids = ids;
        }

        private void AcceptLoop(TcpListener listener, ConcurrentQueue<Incoming> queue)
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch (Exception) { return; } // Shutdown stopped the listener
                tcp.NoDelay = true;
                var peer = new Peer { Tcp = tcp, Stream = tcp.GetStream() };
                lock (_lock)
                {
                    if (_listener != listener) { tcp.Close(); return; }
                    peer.Id = _nextClientId++;
                    _peers[peer.Id] = peer;
                }
                // Sent from here, so a joining client never waits for the host's next frame. The
                // list is a first guess: the main thread sends the real one when it handles Joined.
                ulong[] ids = _ids.Append(peer.Id).ToArray();
                Send(peer, Frame(KindHello, w => { w.WriteValueSafe(peer.Id); w.WriteValueSafe(ServerTime.Time); WriteIds(w, ids); }));
                queue.Enqueue(new Incoming(peer, null, true));
                StartReceiving(peer, queue);
            }
        }

        private static void StartReceiving(Peer peer, ConcurrentQueue<Incoming> queue)
        {
            new Thread(() =>
            {
                try
                {
                    while (true) queue.Enqueue(new Incoming(peer, ReadFrame(peer.Stream)));
                }
                catch (Exception) { } // closed, by either side
                queue.Enqueue(new Incoming(peer, null));
            }) { IsBackground = true, Name = "Netcode receive " + peer.Id }.Start();
        }

        private void Handle(Incoming m)
        {
            if (m.Joined)
            {
                _ids = _ids.Append(m.From.Id).ToArray();
                SendToClients(IdsFrame());
                // A late joiner gets every object still spawned.
                foreach (NetworkObject obj in _spawned.Values)
                    if (obj != null) Send(m.From, SpawnFrame(obj));
                return;
            }
            if (m.Body == null) { Left(m.From); return; }
            var r = new FastBufferReader(m.Body);
            r.ReadValueSafe(out byte kind);
            if (kind == KindNamed)
            {
                r.ReadValueSafe(out string name);
                var payload = new FastBufferReader(m.Body.AsSpan(r.Position).ToArray());
                CustomMessagingManager.Handle(name, m.From?.Id ?? LocalClientId, payload);
            }
            else if (IsServer)
                return; // clients send the host nothing else
            else if (kind == KindClients)
                _ids = ReadIds(r);
            else if (kind == KindSpawn)
                SpawnReplica(r);
            else if (kind == KindDespawn)
            {
                r.ReadValueSafe(out ulong id);
                if (!_spawned.Remove(id, out NetworkObject obj) || obj == null) return;
                obj.IsSpawned = false;
                Object.Destroy(obj.gameObject);
            }
        }

        private void Left(Peer peer)
        {
            if (!IsServer) { Console.Error.WriteLine("Netcode: lost the host"); Shutdown(); return; }
            lock (_lock) _peers.Remove(peer.Id);
            peer.Tcp.Close();
            _ids = _ids.Where(id => id != peer.Id).ToArray();
            SendToClients(IdsFrame());
        }

        private void SpawnReplica(FastBufferReader r)
        {
            r.ReadValueSafe(out uint hash);
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out Vector3 position);
            r.ReadValueSafe(out Quaternion rotation);
            if (_spawned.ContainsKey(id)) return;
            // Looked up now rather than when added, so the hash may be set after AddNetworkPrefab.
            GameObject prefab = _prefabs.LastOrDefault(p => p != null && p.GetComponent<NetworkObject>() is NetworkObject n && n.PrefabHash == hash);
            if (prefab == null) { Console.Error.WriteLine($"Netcode: no network prefab has hash {hash}"); return; }
            GameObject copy = Object.Instantiate(prefab, position, rotation);
            NetworkObject obj = copy.GetComponent<NetworkObject>();
            obj.NetworkObjectId = id;
            obj.IsSpawned = true;
            _spawned[id] = obj;
        }

        // A spawned object destroyed without Despawn leaves the table, and the host tells the clients.
        private void SweepDestroyed()
        {
            foreach (ulong id in _spawned.Where(e => e.Value == null).Select(e => e.Key).ToList())
            {
                _spawned.Remove(id);
                if (IsServer) SendToClients(DespawnFrame(id));
            }
        }

        private static byte[] Frame(byte kind, Action<FastBufferWriter> write, int size = 64)
        {
            using var w = new FastBufferWriter(size, Allocator.Temp, MaxFrame);
            w.WriteValueSafe(kind);
            write(w);
            return w.ToArray();
        }

        private static byte[] SpawnFrame(NetworkObject obj) => Frame(KindSpawn, w =>
        {
            w.WriteValueSafe(obj.PrefabHash);
            w.WriteValueSafe(obj.NetworkObjectId);
            w.WriteValueSafe(obj.transform.position);
            w.WriteValueSafe(obj.transform.rotation);
        });

        private static byte[] DespawnFrame(ulong id) => Frame(KindDespawn, w => w.WriteValueSafe(id));

        private byte[] IdsFrame() => Frame(KindClients, w => WriteIds(w, _ids));

        private static void WriteIds(FastBufferWriter w, ulong[] ids)
        {
            w.WriteValueSafe(ids.Length);
            foreach (ulong id in ids) w.WriteValueSafe(id);
        }

        private static ulong[] ReadIds(FastBufferReader r)
        {
            r.ReadValueSafe(out int count);
            if (count < 0 || count > r.Length / sizeof(ulong)) throw new InvalidDataException("bad client list");
            ulong[] ids = new ulong[count];
            for (int i = 0; i < count; i++) r.ReadValueSafe(out ids[i]);
            return ids;
        }

        private void SendToClients(byte[] body)
        {
            foreach (ulong id in _ids)
                if (id != ServerClientId) Send(id, body);
        }

        // A client that has just left has no peer any more: its messages are dropped.
        private void Send(ulong id, byte[] body)
        {
            Peer peer;
            lock (_lock) _peers.TryGetValue(id, out peer);
            if (peer != null) Send(peer, body);
        }

        private static void Send(Peer peer, byte[] body)
        {
            byte[] frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            lock (peer.SendLock)
            {
                // Closing on failure makes the receive thread report the loss on the main thread.
                try { peer.Stream.Write(frame, 0, frame.Length); }
                catch (Exception) { peer.Tcp.Close(); }
            }
        }

        private static byte[] ReadFrame(Stream stream)
        {
            byte[] head = new byte[4];
            stream.ReadExactly(head);
            int length = BinaryPrimitives.ReadInt32LittleEndian(head);
            if (length < 1 || length > MaxFrame) throw new InvalidDataException("bad frame length " + length);
            byte[] body = new byte[length];
            stream.ReadExactly(body);
            return body;
        }
    }
}
