// Stand-in for Unity Netcode for GameObjects: NetworkManager with a loopback transport (the host
// listens on 127.0.0.1 at Port, clients join it there), named messages delivered on each
// receiver's main thread in its frame, the fast buffers, NetworkObject and NetworkBehaviour.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        /// <summary>The stand-in's setting: the port on this machine's loopback address (0: any free
        /// port, which the host then shows here).</summary>
        public int Port = 7777;
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _ids;

        readonly List<ulong> _ids = new List<ulong>();
        readonly Dictionary<ulong, Stream> _links = new Dictionary<ulong, Stream>();
        readonly ConcurrentQueue<(ulong sender, string name, byte[] bytes)> _inbox = new ConcurrentQueue<(ulong, string, byte[])>();
        TcpListener _listener;
        TcpClient _client;
        long _nextId = 1;

        void Awake() { Singleton = this; }
        void OnDestroy() { Shutdown(); }

        public bool StartHost()
        {
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            IsListening = IsServer = IsClient = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            _ids.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            new Thread(Accept) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>
        /// Blocks until the host has accepted the connection and sent this client's id, so
        /// IsConnectedClient is already true on return. Netcode's StartClient returns at once, and
        /// the client counts as connected only after the server approves it.
        /// </summary>
        public bool StartClient()
        {
            _client = new TcpClient();
            _client.Connect(IPAddress.Loopback, Port);
            var s = _client.GetStream();
            LocalClientId = (ulong)new BinaryReader(s).ReadInt64();
            lock (_links) _links[ServerClientId] = s;
            IsListening = IsClient = IsConnectedClient = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            new Thread(() => Read(ServerClientId, s)) { IsBackground = true }.Start();
            return true;
        }

        public void Shutdown()
        {
            IsListening = IsServer = IsClient = IsConnectedClient = false;
            _listener?.Stop();
            _client?.Close();
            lock (_links) { foreach (var s in _links.Values) s.Close(); _links.Clear(); }
            _ids.Clear();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var c = _listener.AcceptTcpClient();
                    var id = (ulong)Interlocked.Increment(ref _nextId) - 1;
                    var s = c.GetStream();
                    new BinaryWriter(s).Write((long)id);
                    lock (_links) _links[id] = s;
                    _inbox.Enqueue((id, null, new byte[0]));
                    new Thread(() => Read(id, s)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        /// <summary>Frames of [name length][name][payload length][payload]; a null name with no
        /// bytes is a join, with null bytes a leave.</summary>
        void Read(ulong id, Stream s)
        {
            try
            {
                var r = new BinaryReader(s);
                while (true)
                {
                    var name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                    _inbox.Enqueue((id, name, r.ReadBytes(r.ReadInt32())));
                }
            }
            catch (Exception) { }
            _inbox.Enqueue((id, null, null));
        }

        internal void Send(string name, ulong to, byte[] bytes)
        {
            Stream s;
            lock (_links) if (!_links.TryGetValue(to, out s)) return;
            var n = Encoding.UTF8.GetBytes(name);
            var frame = new MemoryStream();
            var w = new BinaryWriter(frame);
            w.Write(n.Length); w.Write(n); w.Write(bytes.Length); w.Write(bytes);
            try { lock (s) s.Write(frame.ToArray()); }
            catch (IOException) { }
        }

        /// <summary>
        /// Handlers run from this Update, so whether they run before or after other scripts' Update
        /// depends on script order. Netcode processes incoming messages in its own network update
        /// stage of the player loop.
        /// </summary>
        void Update()
        {
            while (_inbox.TryDequeue(out var m))
            {
                if (m.name != null) { CustomMessagingManager?.Deliver(m.name, m.sender, m.bytes); continue; }
                if (m.bytes != null) { if (IsServer) _ids.Add(m.sender); continue; }
                lock (_links) _links.Remove(m.sender);
                _ids.Remove(m.sender);
                if (!IsServer) IsListening = IsConnectedClient = false;
            }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager _manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => _handlers[name] = handler;

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream) =>
            _manager.Send(name, clientId, messageStream.ToArray());

        internal void Deliver(string name, ulong sender, byte[] bytes)
        {
            if (_handlers.TryGetValue(name, out var h)) h(sender, new FastBufferReader(bytes));
        }
    }

    public class FastBufferWriter : IDisposable
    {
        readonly MemoryStream _b;
        readonly int _max;

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1)
        {
            _b = new MemoryStream(size);
            _max = Math.Max(size, maxSize);
        }

        void Need(int n) { if (_b.Length + n > _max) throw new OverflowException("Writing past the end of the buffer"); }
        public void WriteValueSafe(int value) { Need(4); _b.Write(BitConverter.GetBytes(value)); }
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length;
            Need(size);
            _b.Write(value, offset, size);
        }
        public byte[] ToArray() => _b.ToArray();
        /// <summary>
        /// There is nothing to release here. Netcode's writer holds native memory that Dispose
        /// frees, so a writer that is never disposed leaks there.
        /// </summary>
        public void Dispose() { }
    }

    public class FastBufferReader
    {
        readonly byte[] _b;
        int _p;

        public FastBufferReader(byte[] bytes) { _b = bytes; }

        void Need(int n) { if (n < 0 || _p + n > _b.Length) throw new OverflowException("Reading past the end of the buffer"); }
        public void ReadValueSafe(out int value) { Need(4); value = BitConverter.ToInt32(_b, _p); _p += 4; }
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Need(size);
            Array.Copy(_b, _p, value, offset, size);
            _p += size;
        }
    }

    public class NetworkObject : MonoBehaviour { }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        /// <summary>The server owns every object here.</summary>
        public bool IsOwner => IsServer;
    }
}
