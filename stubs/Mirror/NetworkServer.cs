// Stand-in for Mirror's NetworkServer (Mirror): the in-process server that spawns objects and routes messages.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    public static class NetworkServer
    {
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        private static readonly Dictionary<Type, Action<NetworkConnectionToClient, object>> _handlers = new Dictionary<Type, Action<NetworkConnectionToClient, object>>();
        private static uint _nextNetId = 1;

        public static bool active { get; private set; }

        public static LocalConnectionToClient localConnection { get; private set; }

        /// <summary>
        /// No transport is started and no connection limit is taken; clients join only through
        /// AddLocalConnection and AddRemoteConnection. In Mirror, by contrast, Listen starts the
        /// server of the active transport.
        /// </summary>
        internal static void Listen()
        {
            if (active)
            {
                return;
            }
            active = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
            NetworkLoop.Ensure();
        }

        public static void Shutdown()
        {
            if (!active)
            {
                return;
            }
            foreach (NetworkConnectionToClient conn in connections.Values.ToList())
            {
                Disconnected(conn);
            }
            foreach (NetworkIdentity identity in spawned.Values.OrderBy(i => i.netId).ToList())
            {
                if (identity is null)
                {
                    continue;
                }
                bool alive = identity != null;
                Unspawn(identity, !alive || identity.sceneObject);
                if (!alive)
                {
                    continue;
                }
                if (identity.sceneObject)
                {
                    identity.gameObject.SetActive(false);
                }
                else
                {
                    UnityEngine.Object.Destroy(identity.gameObject);
                }
            }
            spawned.Clear();
            connections.Clear();
            _handlers.Clear();
            localConnection = null;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            active = false;
        }

        /// <summary>
        /// A second registration for the same message type silently replaces the first. Mirror
        /// instead logs a warning and points to ReplaceHandler for a replacement that is meant.
        /// </summary>
        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            _handlers[typeof(T)] = (conn, message) =>
            {
                if (requireAuthentication && !conn.isAuthenticated)
                {
                    Debug.LogWarning($"Disconnecting connection: {conn}. Received message {typeof(T).Name} that required authentication, but the user has not authenticated yet");
                    conn.Disconnect();
                    return;
                }
                handler(conn, (T)message);
            };
        }

        public static void UnregisterHandler<T>() where T : struct, NetworkMessage
        {
            _handlers.Remove(typeof(T));
        }

        internal static void HandleMessage<T>(NetworkConnectionToClient conn, T message) where T : struct, NetworkMessage
        {
            if (!active)
            {
                return;
            }
            if (_handlers.TryGetValue(typeof(T), out Action<NetworkConnectionToClient, object> handler))
            {
                handler(conn, message);
            }
            else
            {
                Debug.LogWarning($"Unknown message {typeof(T).Name} for connection: {conn}. May be due to no existing RegisterHandler for this message.");
            }
        }

        internal static void ResetStatics()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            spawned.Clear();
            connections.Clear();
            _handlers.Clear();
            localConnection = null;
            active = false;
            _nextNetId = 1;
        }

        internal static void AddLocalConnection(LocalConnectionToClient conn)
        {
            localConnection = conn;
            connections[conn.connectionId] = conn;
        }

        // A client on another machine connects: with no authenticator it is authenticated at once, as in Mirror.
        internal static void AddRemoteConnection(NetworkConnectionToClient conn)
        {
            connections[conn.connectionId] = conn;
            conn.isAuthenticated = true;
            NetworkManager.singleton?.OnServerConnect(conn);
        }

        internal static bool IsConnected(NetworkConnectionToClient conn)
        {
            return connections.TryGetValue(conn.connectionId, out NetworkConnectionToClient known) && ReferenceEquals(known, conn);
        }

        internal static void Disconnected(NetworkConnectionToClient conn)
        {
            if (!IsConnected(conn))
            {
                return;
            }
            connections.Remove(conn.connectionId);
            conn.isReady = false;
            if (NetworkManager.singleton != null)
            {
                NetworkManager.singleton.ServerDisconnectInternal(conn);
            }
            else
            {
                DestroyPlayerForConnection(conn);
            }
            if (ReferenceEquals(conn, localConnection))
            {
                localConnection = null;
                NetworkClient.Disconnected();
            }
        }

        public static void Spawn(GameObject obj, NetworkConnection ownerConnection = null)
        {
            if (!active)
            {
                Debug.LogError($"SpawnObject for {obj}, NetworkServer is not active. Cannot spawn objects without an active server.");
                return;
            }
            if (obj == null)
            {
                Debug.LogError("NetworkServer.Spawn: obj is null");
                return;
            }
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogError($"SpawnObject {obj} has no NetworkIdentity. Please add a NetworkIdentity to {obj}");
                return;
            }
            if (UnityEngine.Object.IsPrefab(obj))
            {
                Debug.LogError($"GameObject {obj.name} is a prefab, it can't be spawned. Instantiate it first.");
                return;
            }
            if (IsSpawned(identity))
            {
                Debug.LogWarning($"{identity.name} [netId={identity.netId}] was already spawned.");
                return;
            }
            SpawnIdentity(identity, ownerConnection as NetworkConnectionToClient);
        }

        public static void Destroy(GameObject obj)
        {
            if (!active)
            {
                Debug.LogWarning("NetworkServer.Destroy() called without an active server. Servers can only destroy while active, clients can only ask the server to destroy (for example, with a [Command]), after which the server may decide to destroy the object and broadcast the change to all clients.");
                return;
            }
            if (obj == null)
            {
                Debug.Log("NetworkServer.Destroy(): object is null");
                return;
            }
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogWarning($"NetworkServer.Destroy(): {obj.name} has no NetworkIdentity");
                return;
            }
            if (IsSpawned(identity))
            {
                Unspawn(identity, false);
            }
            UnityEngine.Object.Destroy(obj);
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player != null ? player.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogWarning($"AddPlayer: player GameObject has no NetworkIdentity. Please add a NetworkIdentity to {player}");
                return false;
            }
            if (conn.identity != null)
            {
                Debug.Log("AddPlayer: player object already exists");
                return false;
            }
            conn.identity = identity;
            if (ReferenceEquals(conn, localConnection))
            {
                NetworkClient.localPlayer = identity;
                if (NetworkClient.connection != null)
                {
                    NetworkClient.connection.identity = identity;
                }
            }
            SetClientReady(conn);
            SpawnIdentity(identity, conn);
            return true;
        }

        internal static bool IsSpawned(NetworkIdentity identity)
        {
            return identity.netId != 0 && spawned.TryGetValue(identity.netId, out NetworkIdentity found) && ReferenceEquals(found, identity);
        }

        internal static void SetClientReady(NetworkConnectionToClient conn)
        {
            if (conn.isReady)
            {
                return;
            }
            conn.isReady = true;
            if (ReferenceEquals(conn, localConnection))
            {
                foreach (NetworkIdentity identity in spawned.Values.OrderBy(i => i.netId).ToList())
                {
                    if (identity != null && IsSpawned(identity))
                    {
                        NetworkClient.SpawnHostObject(identity);
                    }
                }
            }
        }

        /// <summary>
        /// In Mirror, NetworkManager calls SpawnObjects after a scene change; here the server
        /// itself runs this after every Unity scene load while active. Mirror only spawns
        /// identities with a scene id. This makes no scene-id check, so any identity found that is
        /// not yet spawned and has no parent or an active one becomes a scene object, including one
        /// instantiated at runtime.
        /// </summary>
        internal static void SpawnSceneObjects()
        {
            if (!active)
            {
                return;
            }
            NetworkIdentity[] identities = UnityEngine.Object.FindObjectsByType<NetworkIdentity>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            List<NetworkIdentity> toSpawn = new List<NetworkIdentity>();
            foreach (NetworkIdentity identity in identities)
            {
                if (identity == null || IsSpawned(identity))
                {
                    continue;
                }
                Transform parent = identity.transform.parent;
                if (parent == null || parent.gameObject.activeInHierarchy)
                {
                    identity.gameObject.SetActive(true);
                    toSpawn.Add(identity);
                }
            }
            foreach (NetworkIdentity identity in toSpawn)
            {
                if (identity != null && !IsSpawned(identity))
                {
                    identity.sceneObject = true;
                    SpawnIdentity(identity, null);
                }
            }
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            SpawnSceneObjects();
        }

        private static void SpawnIdentity(NetworkIdentity identity, NetworkConnectionToClient owner)
        {
            identity.ResetForSpawn(_nextNetId++, owner);
            owner?.owned.Add(identity);
            spawned[identity.netId] = identity;
            identity.Invoke(b => b.OnStartServer());
            if (localConnection != null && localConnection.isReady && IsSpawned(identity))
            {
                NetworkClient.SpawnHostObject(identity);
            }
        }

        internal static void Unspawn(NetworkIdentity identity, bool resetState = true)
        {
            if (identity != null)
            {
                SyncVarTracker.Check(identity);
            }
            bool wasClient = NetworkClient.IsSpawned(identity);
            NetworkClient.UnspawnHostObject(identity);
            if (IsSpawned(identity))
            {
                identity.Invoke(b => b.OnStopServer());
                spawned.Remove(identity.netId);
            }
            NetworkConnectionToClient owner = identity.connectionToClient;
            if (owner != null)
            {
                owner.owned.Remove(identity);
                if (owner.identity == identity)
                {
                    owner.identity = null;
                }
            }
            if (resetState)
            {
                identity.ClearAfterUnspawn();
            }
            else
            {
                identity.KeepUntilDestroyed(wasClient);
            }
        }

        internal static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            foreach (NetworkIdentity identity in conn.owned.ToList())
            {
                if (identity == null || !IsSpawned(identity))
                {
                    continue;
                }
                if (identity.sceneObject)
                {
                    identity.RemoveClientAuthority();
                }
                else
                {
                    Destroy(identity.gameObject);
                }
            }
            conn.owned.Clear();
            if (conn.identity != null)
            {
                Destroy(conn.identity.gameObject);
                conn.identity = null;
            }
        }
    }
}
