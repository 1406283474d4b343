// Stand-in for the Mirror networking library: the server and the local client live in one process, so
// no sockets are opened (networkAddress is kept, never dialled). Commands and RPCs are plain method calls;
// SyncVar hooks fire from the NetworkManager's LateUpdate; remote clients can be connected for tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public bool requiresAuthority = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    public interface NetworkMessage { }

    public enum SceneOperation { Normal, LoadAdditive, UnloadAdditive }

    public enum TransportError { DnsResolve, Refused, Timeout, Congestion, InvalidReceive, InvalidSend, ConnectionClosed, Unexpected }

    public class NetworkConnection
    {
        public int connectionId;
        public NetworkIdentity identity;
        public bool isReady;
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        public NetworkConnectionToClient(int connectionId) { this.connectionId = connectionId; }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public bool isLocalPlayer { get; internal set; }
        public NetworkConnectionToClient connectionToClient { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// True whenever the server runs, spawned or not; in Mirror it is true only for an object
        /// spawned on an active server.
        /// </summary>
        public bool isServer => NetworkServer.active;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public NetworkConnectionToClient connectionToClient { get; internal set; }

        public virtual void OnStartClient() { }
    }

    public static class NetworkTime
    {
        /// <summary>
        /// Always 0 here; in Mirror it is the measured round-trip time to the server.
        /// </summary>
        public static double rtt => 0;
    }

    public static class NetworkServer
    {
        sealed class Watch
        {
            public NetworkBehaviour behaviour;
            public FieldInfo field;
            public MethodInfo hook;
            public object last;
        }

        static readonly Dictionary<Type, Action<NetworkConnectionToClient, object>> handlers = new Dictionary<Type, Action<NetworkConnectionToClient, object>>();
        static readonly List<Watch> watches = new List<Watch>();
        static int nextConnectionId = 1;
        internal static NetworkManager manager;

        public static bool active { get; internal set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();

        /// <summary>Marks an object spawned: its SyncVar hooks are watched from here on.</summary>
        public static void Spawn(GameObject obj, NetworkConnection ownerConnection = null)
        {
            // ownerConnection is not used, so no connection gains authority over the object, as it
            // would in Mirror.
            foreach (NetworkBehaviour b in obj.GetComponentsInChildren<NetworkBehaviour>())
            {
                foreach (FieldInfo f in b.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    string hook = f.GetCustomAttribute<SyncVarAttribute>()?.hook;
                    if (hook == null) { continue; }
                    MethodInfo m = b.GetType().GetMethod(hook, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    watches.Add(new Watch { behaviour = b, field = f, hook = m, last = f.GetValue(b) });
                }
            }
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            // Adds a missing NetworkIdentity and returns true regardless; Mirror logs an error and
            // returns false for a player without one.
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>() ?? player.AddComponent<NetworkIdentity>();
            conn.identity = identity;
            identity.connectionToClient = conn;
            identity.isLocalPlayer = conn.connectionId == 0;
            foreach (NetworkBehaviour b in player.GetComponentsInChildren<NetworkBehaviour>()) { b.connectionToClient = conn; }
            Spawn(player);
            return true;
        }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            // requireAuthentication is ignored; Mirror refuses such messages from a connection
            // that is not authenticated.
            handlers[typeof(T)] = (conn, msg) => handler(conn, (T)msg);
        }

        internal static void Handle(NetworkConnectionToClient conn, object message)
        {
            if (handlers.TryGetValue(message.GetType(), out var handler)) { handler(conn, message); }
            else { Debug.LogWarning("Unknown message id: " + message.GetType().Name); }
        }

        /// <summary>Connects another client (ids 1, 2, …) through the server's callbacks; returns its connection.</summary>
        public static NetworkConnectionToClient ConnectRemoteClient()
        {
            NetworkConnectionToClient conn = new NetworkConnectionToClient(nextConnectionId++);
            connections[conn.connectionId] = conn;
            manager.OnServerConnect(conn);
            manager.OnServerReady(conn);
            manager.OnServerAddPlayer(conn);
            return conn;
        }

        public static void DisconnectRemoteClient(NetworkConnectionToClient conn) => manager.OnServerDisconnect(conn);

        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            if (conn.identity != null) { UnityEngine.Object.Destroy(conn.identity.gameObject); }
            conn.identity = null;
        }

        internal static void CheckSyncVars()
        {
            watches.RemoveAll(w => w.behaviour == null);
            foreach (Watch w in watches.ToList())
            {
                object now = w.field.GetValue(w.behaviour);
                // Compared by Equals with the value seen at the last check, so several assignments
                // between checks make one hook call, and a value restored before the check makes
                // none; in Mirror's host mode the setter calls the hook on every change.
                if (Equals(now, w.last)) { continue; }
                object old = w.last;
                w.last = now;
                try { w.hook?.Invoke(w.behaviour, new[] { old, now }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        /// <summary>Stops the server and forgets its connections, handlers and spawned objects.</summary>
        public static void Shutdown()
        {
            active = false;
            connections.Clear();
            handlers.Clear();
            watches.Clear();
            nextConnectionId = 1;
            NetworkClient.isConnected = false;
            NetworkClient.isConnecting = false;
        }
    }

    public static class NetworkClient
    {
        public static bool isConnected { get; internal set; }
        public static bool isConnecting { get; internal set; }

        /// <summary>Hands the message to the handler the server registered, with the local connection.</summary>
        public static void Send<T>(T message) where T : struct, NetworkMessage
        {
            // With no connection 0 this lookup throws KeyNotFoundException, where Mirror logs an
            // error and sends nothing.
            NetworkServer.Handle(NetworkServer.connections[0], message);
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; internal set; }
        public string networkAddress = "localhost";
        public GameObject playerPrefab;
        public bool autoCreatePlayer = true;
        int connectAfterFrame;

        public virtual void OnValidate() { }
        public virtual void Awake() { singleton = this; }
        public virtual void Start() { }

        public virtual void LateUpdate()
        {
            if (NetworkClient.isConnecting && Time.frameCount > connectAfterFrame) { ConnectClient(); }
            NetworkServer.CheckSyncVars();
        }

        public virtual void OnDestroy() { }
        public virtual void ConfigureHeadlessFrameRate() { }
        public virtual void OnApplicationQuit() { }
        /// <summary>
        /// Does nothing here; Mirror's version loads the scene on the server and tells clients to
        /// load it.
        /// </summary>
        public virtual void ServerChangeScene(string newSceneName) { }
        public virtual void OnServerChangeScene(string newSceneName) { }
        public virtual void OnServerSceneChanged(string sceneName) { }
        public virtual void OnClientChangeScene(string newSceneName, SceneOperation sceneOperation, bool customHandling) { }
        public virtual void OnClientSceneChanged() { }
        public virtual void OnServerConnect(NetworkConnectionToClient conn) { }
        public virtual void OnServerReady(NetworkConnectionToClient conn) { conn.isReady = true; }

        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            NetworkServer.AddPlayerForConnection(conn, Instantiate(playerPrefab));
        }

        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            NetworkServer.DestroyPlayerForConnection(conn);
            NetworkServer.connections.Remove(conn.connectionId);
        }

        public virtual void OnServerError(NetworkConnectionToClient conn, TransportError error, string reason) { }

        public virtual void OnClientConnect()
        {
            NetworkConnectionToClient conn = NetworkServer.connections[0];
            OnServerReady(conn);
            if (autoCreatePlayer) { OnServerAddPlayer(conn); }
        }

        public virtual void OnClientDisconnect() { }
        public virtual void OnClientNotReady() { }
        public virtual void OnClientError(TransportError error, string reason) { }
        public virtual void OnStartHost() { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopHost() { }
        public virtual void OnStopServer() { }
        public virtual void OnStopClient() { }

        /// <summary>
        /// Always null here; Mirror returns one of the registered start positions, or null when
        /// there are none.
        /// </summary>
        public Transform GetStartPosition() => null;

        public void StartServer()
        {
            NetworkServer.active = true;
            NetworkServer.manager = this;
            OnStartServer();
        }

        /// <summary>Connects to this process's server on a later frame.</summary>
        public void StartClient()
        {
            NetworkClient.isConnecting = true;
            connectAfterFrame = Time.frameCount;
            OnStartClient();
        }

        public void StartHost()
        {
            StartServer();
            OnStartHost();
            StartClient();
        }

        public void StopClient()
        {
            if (NetworkServer.connections.TryGetValue(0, out NetworkConnectionToClient conn)) { OnServerDisconnect(conn); }
            NetworkClient.isConnected = false;
            NetworkClient.isConnecting = false;
            OnStopClient();
            OnClientDisconnect();
        }

        void ConnectClient()
        {
            NetworkClient.isConnecting = false;
            if (!NetworkServer.active)
            {
                OnClientDisconnect();
                return;
            }
            NetworkConnectionToClient conn = new NetworkConnectionToClient(0);
            NetworkServer.connections[0] = conn;
            OnServerConnect(conn);
            NetworkClient.isConnected = true;
            OnClientConnect();
        }
    }

    /// <summary>
    /// A plain list: changes raise no callback and reach no client, unlike Mirror's SyncList.
    /// </summary>
    public class SyncList<T> : List<T> { }

    public class SyncIDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        public enum Operation : byte { OP_ADD, OP_CLEAR, OP_REMOVE, OP_SET }

        protected readonly IDictionary<TKey, TValue> objects;

        /// <summary>Raised on add, set, remove and clear.</summary>
        public event Action<Operation, TKey, TValue> Callback;

        public SyncIDictionary(IDictionary<TKey, TValue> objects) { this.objects = objects; }

        public TValue this[TKey key]
        {
            get => objects[key];
            set
            {
                Operation op = objects.ContainsKey(key) ? Operation.OP_SET : Operation.OP_ADD;
                objects[key] = value;
                Callback?.Invoke(op, key, value);
            }
        }

        public ICollection<TKey> Keys => objects.Keys;
        public ICollection<TValue> Values => objects.Values;
        public int Count => objects.Count;
        public bool IsReadOnly => false;

        public void Add(TKey key, TValue value)
        {
            objects.Add(key, value);
            Callback?.Invoke(Operation.OP_ADD, key, value);
        }

        public bool Remove(TKey key)
        {
            if (!objects.TryGetValue(key, out TValue value)) { return false; }
            objects.Remove(key);
            Callback?.Invoke(Operation.OP_REMOVE, key, value);
            return true;
        }

        public void Clear()
        {
            objects.Clear();
            Callback?.Invoke(Operation.OP_CLEAR, default, default);
        }

        public bool ContainsKey(TKey key) => objects.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => objects.TryGetValue(key, out value);
        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
        public bool Contains(KeyValuePair<TKey, TValue> item) => objects.Contains(item);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => objects.CopyTo(array, arrayIndex);
        public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SyncDictionary<TKey, TValue> : SyncIDictionary<TKey, TValue>
    {
        public SyncDictionary() : base(new Dictionary<TKey, TValue>()) { }
    }

    public static class Extensions
    {
        /// <summary>Appends the items to the list.</summary>
        public static void CopyTo<T>(this IEnumerable<T> source, List<T> destination) => destination.AddRange(source);
    }
}
