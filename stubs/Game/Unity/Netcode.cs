// Stand-in for Unity Netcode for GameObjects: the network manager, spawned objects with ids and
// owners, and named messages as bytes. What crosses to another player's game goes out through
// its Outbox and comes in through Receive; a message to a client that isn't there is dropped. A spawn
// or despawn on the server reaches every client, and so do the calls the game makes on them; a
// client's calls to the server go the other way.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost => IsServer;
        public bool IsClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        readonly List<ulong> connected = new();
        /// <summary>
        /// Real Netcode throws when a client reads this list. Here a client reads the server's id
        /// and its own.
        /// </summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;
        public NetworkSpawnManager SpawnManager { get; } = new();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public readonly List<GameObject> Prefabs = new();
        internal ulong nextId;

        /// <summary>Bytes waiting to go out, for whoever carries them: (to client, kind, bytes).</summary>
        public readonly List<(ulong, string, byte[])> Outbox = new();

        private void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public bool StartHost()
        {
            IsServer = IsClient = true;
            LocalClientId = ServerClientId;
            connected.Clear();
            connected.Add(ServerClientId);
            return true;
        }

        /// <summary>
        /// Real Netcode's StartClient takes no argument and the server assigns the id. Here the
        /// caller picks the id.
        /// </summary>
        public bool StartClient(ulong id)
        {
            IsServer = false;
            IsClient = true;
            LocalClientId = id;
            connected.Clear();
            connected.Add(ServerClientId);
            connected.Add(id);
            return true;
        }

        /// <summary>A client joins: it gets every object spawned so far, then the game is told.</summary>
        public void Connect(ulong id)
        {
            if (!connected.Contains(id)) connected.Add(id);
            foreach (var o in SpawnManager.SpawnedObjects.OrderBy(o => o.Key).Select(o => o.Value).ToList()) SendSpawn(o, id);
            OnClientConnectedCallback?.Invoke(id);
        }

        public event Action<ulong> OnClientConnectedCallback;

        internal void Send(ulong to, string kind, byte[] bytes)
        {
            if (to != LocalClientId && connected.Contains(to)) Outbox.Add((to, kind, bytes));
        }

        /// <summary>On the server: runs the named call on the client given, or on every client.</summary>
        public void ClientRpc(string name, ulong? to, params object[] args)
        {
            // Real Netcode has no such method: its RPCs are NetworkBehaviour methods marked with
            // attributes. Here they are JSON arguments, run by name from Rpcs on the receiving
            // side.
            var bytes = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(args));
            foreach (var c in connected.ToList()) if (to == null || c == to) Send(c, "rpc:" + name, bytes);
        }

        /// <summary>What each call does on a client, by name.</summary>
        public readonly Dictionary<string, Action<Newtonsoft.Json.Linq.JArray>> Rpcs = new();

        /// <summary>On a client: runs the named call on the server, as this client.</summary>
        public void ServerRpc(string name, params object[] args) => Send(ServerClientId, "srv:" + name, Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(args)));

        /// <summary>What each call from a client does on the server, by name, given the client's id.</summary>
        public readonly Dictionary<string, Action<ulong, Newtonsoft.Json.Linq.JArray>> ServerRpcs = new();

        internal void SendSpawn(NetworkObject o, ulong? to = null)
        {
            var t = o.transform;
            ClientRpc("spawn", to, o.PrefabName, o.NetworkObjectId, o.OwnerClientId, t.parent?.name,
                new[] { t.localPosition.x, t.localPosition.y, t.localPosition.z, t.localRotation.x, t.localRotation.y, t.localRotation.z, t.localRotation.w });
        }

        /// <summary>Bytes that came from another player's game.</summary>
        public void Receive(ulong from, string kind, byte[] bytes)
        {
            if (kind.StartsWith("msg:")) { CustomMessagingManager.Deliver(kind[4..], from, bytes); return; }
            var args = Newtonsoft.Json.Linq.JArray.Parse(Encoding.UTF8.GetString(bytes));
            if (kind.StartsWith("srv:")) { if (IsServer && ServerRpcs.TryGetValue(kind[4..], out var call)) call(from, args); return; }
            if (!kind.StartsWith("rpc:") || IsServer) return;
            switch (kind[4..])
            {
                case "spawn": Spawned(args); break;
                case "despawn":
                    if (SpawnManager.SpawnedObjects.TryGetValue((ulong)args[0], out var gone)) gone.Despawn();
                    break;
                default:
                    if (Rpcs.TryGetValue(kind[4..], out var rpc)) rpc(args);
                    break;
            }
        }

        // The same registered prefab, with the same id, place and kind of parent.
        void Spawned(Newtonsoft.Json.Linq.JArray a)
        {
            var prefab = Prefabs.FirstOrDefault(p => p.GetComponent<NetworkObject>().PrefabName == (string)a[0]);
            if (prefab == null) { Debug.LogWarning($"No prefab {a[0]} to spawn here"); return; }
            var parent = (string)a[3] is { } name ? FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name) : null;
            var p = a[4].ToObject<float[]>();
            var go = Instantiate(prefab, parent, false);
            go.transform.localPosition = new Vector3(p[0], p[1], p[2]);
            go.transform.localRotation = new Quaternion(p[3], p[4], p[5], p[6]);
            go.GetComponent<NetworkObject>().Spawned((ulong)a[1], (ulong)a[2]);
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();

        /// <summary>A component of the live object spawned under this id, or null.</summary>
        public T Find<T>(ulong id) where T : Component => SpawnedObjects.TryGetValue(id, out var o) && o ? o.GetComponent<T>() : null;
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class CustomMessagingManager
    {
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The delivery mode is ignored, and every message goes out the same way. Real Netcode
        /// sends with the chosen reliability and ordering.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientId == manager.LocalClientId) Deliver(messageName, clientId, messageStream.ToArray());
            else manager.Send(clientId, "msg:" + messageName, messageStream.ToArray());
        }

        internal void Deliver(string name, ulong from, byte[] bytes)
        {
            if (handlers.TryGetValue(name, out var h)) h(from, new FastBufferReader(bytes));
        }
    }

    public class FastBufferWriter : IDisposable
    {
        readonly MemoryStream stream = new();
        readonly BinaryWriter writer;
        readonly int max;
        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            writer = new BinaryWriter(stream, Encoding.UTF8);
            max = Math.Max(size, maxSize);
        }
        public static int GetWriteSize(string s, bool oneByteChars = false) => 4 + (oneByteChars ? s.Length : s.Length * 2);
        public void WriteValueSafe(ulong v) => Check(() => writer.Write(v));
        /// <summary>
        /// oneByteChars is ignored. BinaryWriter writes a 7-bit encoded length and UTF-8 bytes,
        /// where real Netcode writes a four-byte length and one or two bytes per character. So
        /// GetWriteSize need not match what is written here.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false) => Check(() => writer.Write(s));
        void Check(Action write)
        {
            write();
            if (stream.Length > max) throw new OverflowException("Writing past the end of the buffer");
        }
        public byte[] ToArray() => stream.ToArray();
        public void Dispose() => writer.Dispose();
    }

    public class FastBufferReader : IDisposable
    {
        readonly BinaryReader reader;
        public FastBufferReader(byte[] bytes) { reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8); }
        public void ReadValueSafe(out ulong v) => v = reader.ReadUInt64();
        public void ReadValueSafe(out string s, bool oneByteChars = false) => s = reader.ReadString();
        public void Dispose() => reader.Dispose();
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        /// <summary>The registered prefab this was made from, by name.</summary>
        public string PrefabName;
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            // Real Netcode throws NotServerException here, not InvalidOperationException.
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only the server can spawn objects");
            Spawned(++nm.nextId, NetworkManager.ServerClientId);
            nm.SendSpawn(this);
        }

        /// <summary>Listed under this id, with its behaviours told so.</summary>
        public void Spawned(ulong id, ulong owner)
        {
            NetworkObjectId = id;
            OwnerClientId = owner;
            IsSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[id] = this;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            var nm = NetworkManager.Singleton;
            IsSpawned = false;
            nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
            if (nm.IsServer) nm.ClientRpc("despawn", null, NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }

        /// <summary>
        /// There is no server check and nothing goes to clients. Real Netcode allows this only on
        /// the server and tells the clients of the new owner.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
    }

    public struct NetworkObjectReference
    {
        readonly ulong id;
        /// <summary>
        /// Real Netcode throws for an object that is not spawned. Here its id is kept as it stands,
        /// and since ids start at 1, a never-spawned object's 0 makes TryGet fail.
        /// </summary>
        public NetworkObjectReference(NetworkObject o) { id = o.NetworkObjectId; }
        public static implicit operator NetworkObjectReference(NetworkObject o) => new(o);
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            var nm = networkManager ?? NetworkManager.Singleton;
            networkObject = null;
            return nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out networkObject) && networkObject;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public ulong NetworkObjectId => NetworkObject?.NetworkObjectId ?? 0;
        public bool IsSpawned => NetworkObject is { IsSpawned: true };
        public ulong OwnerClientId => NetworkObject?.OwnerClientId ?? 0;
        public bool IsOwner => NetworkObject is { IsOwner: true };
        public bool IsServer => NetworkManager.Singleton is { IsServer: true };
        public bool IsHost => IsServer;
        public bool IsClient => NetworkManager.Singleton is { IsClient: true };
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }
}
