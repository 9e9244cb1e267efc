// Stand-in for Mirror's NetworkManager (Mirror): starts and stops the in-process host, server or client and runs its callbacks.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public class NetworkManager : MonoBehaviour
    {
        private static readonly List<Transform> _startPositions = new List<Transform>();

        public bool dontDestroyOnLoad = true;
        public string networkAddress = "localhost";
        public Transport transport;
        public GameObject playerPrefab;
        public bool autoCreatePlayer = true;
        public List<GameObject> spawnPrefabs = new List<GameObject>();

        public static NetworkManager singleton { get; internal set; }

        public bool isNetworkActive => NetworkServer.active || NetworkClient.active;

        public int numPlayers => NetworkServer.connections.Count(kv => kv.Value.identity != null);

        public virtual void Awake()
        {
            InitializeSingleton();
        }

        public virtual void Update()
        {
        }

        private bool InitializeSingleton()
        {
            if (singleton != null && singleton != this)
            {
                if (dontDestroyOnLoad)
                {
                    Debug.LogWarning("Multiple NetworkManagers detected in the scene. Only one NetworkManager can exist at a time. The duplicate NetworkManager will be destroyed.");
                    Destroy(gameObject);
                    return false;
                }
            }
            singleton = this;
            if (dontDestroyOnLoad && transform.parent == null)
            {
                DontDestroyOnLoad(gameObject);
            }
            if (transport != null)
            {
                Transport.active = transport;
            }
            RegisterPrefabs();
            return true;
        }

        private void RegisterPrefabs()
        {
            // Only computes each prefab's assetId and registers nothing with NetworkClient, unlike
            // Mirror, which registers the player prefab and spawnPrefabs for spawning on clients.
            if (playerPrefab != null && playerPrefab.TryGetComponent(out NetworkIdentity playerIdentity))
            {
                _ = playerIdentity.assetId;
            }
            foreach (GameObject prefab in spawnPrefabs)
            {
                if (prefab != null && prefab.TryGetComponent(out NetworkIdentity identity))
                {
                    _ = identity.assetId;
                }
            }
        }

        private void PrepareStart()
        {
            if (singleton == null || singleton != this)
            {
                InitializeSingleton();
            }
            if (transport != null && Transport.active == null)
            {
                Transport.active = transport;
            }
        }

        public void StartServer()
        {
            if (NetworkServer.active)
            {
                Debug.LogWarning("Server already started.");
                return;
            }
            PrepareStart();
            NetworkServer.Listen();
            OnStartServer();
            NetworkServer.SpawnSceneObjects();
        }

        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active)
            {
                Debug.LogWarning("Server or Client already started.");
                return;
            }
            PrepareStart();
            NetworkServer.Listen();
            OnStartServer();
            NetworkServer.SpawnSceneObjects();
            StartHostClient();
            OnStartHost();
        }

        public void StartClient()
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("Client already started.");
                return;
            }
            PrepareStart();
            // While this process's server is running and the address is local, the client joins as
            // the host client. Mirror would connect it through the transport as a separate client.
            if (NetworkServer.active && IsLocalAddress(networkAddress))
            {
                StartHostClient();
                return;
            }
            NetworkClient.Connect(networkAddress);
            OnStartClient();
        }

        private void StartHostClient()
        {
            NetworkClient.ConnectHost();
            OnStartClient();
            LocalConnectionToClient conn = NetworkServer.localConnection;
            conn.isAuthenticated = true;
            OnServerConnect(conn);
            NetworkLoop.Defer(NetworkClient.HostConnected);
        }

        private static bool IsLocalAddress(string address)
        {
            return string.IsNullOrEmpty(address) || address == "localhost" || address == "127.0.0.1" || address == "::1";
        }

        public void StopHost()
        {
            OnStopHost();
            StopClient();
            StopServer();
        }

        public void StopServer()
        {
            if (!NetworkServer.active)
            {
                return;
            }
            OnStopServer();
            NetworkServer.Shutdown();
        }

        public void StopClient()
        {
            if (!NetworkClient.active)
            {
                return;
            }
            NetworkClient.Disconnect();
        }

        internal void ClientConnectInternal()
        {
            OnClientConnect();
        }

        internal void ClientDisconnectInternal()
        {
            OnClientDisconnect();
            OnStopClient();
        }

        internal void ServerDisconnectInternal(NetworkConnectionToClient conn)
        {
            OnServerDisconnect(conn);
        }

        internal void ServerAddPlayerInternal(NetworkConnectionToClient conn)
        {
            if (autoCreatePlayer && playerPrefab == null)
            {
                Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object.");
                return;
            }
            if (autoCreatePlayer && !playerPrefab.TryGetComponent(out NetworkIdentity _))
            {
                Debug.LogError("The PlayerPrefab does not have a NetworkIdentity. Please add a NetworkIdentity to the player prefab.");
                return;
            }
            if (conn.identity != null)
            {
                Debug.LogError("There is already a player for this connection.");
                return;
            }
            OnServerAddPlayer(conn);
        }

        internal static void ResetStatics()
        {
            singleton = null;
            _startPositions.Clear();
        }

        internal static void RegisterStartPosition(Transform start)
        {
            if (!_startPositions.Contains(start))
            {
                _startPositions.Add(start);
            }
        }

        internal static void UnRegisterStartPosition(Transform start)
        {
            _startPositions.Remove(start);
        }

        /// <summary>
        /// Always picks at random, while Mirror can also cycle through start positions in round
        /// robin when its playerSpawnMethod asks for it.
        /// </summary>
        public virtual Transform GetStartPosition()
        {
            _startPositions.RemoveAll(t => t == null);
            if (_startPositions.Count == 0)
            {
                return null;
            }
            return _startPositions[Random.Range(0, _startPositions.Count)];
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopClient()
        {
        }

        public virtual void OnStartHost()
        {
        }

        public virtual void OnStopHost()
        {
        }

        public virtual void OnServerConnect(NetworkConnectionToClient conn)
        {
        }

        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            NetworkServer.DestroyPlayerForConnection(conn);
        }

        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            Transform startPos = GetStartPosition();
            GameObject player = startPos != null
                ? Instantiate(playerPrefab, startPos.position, startPos.rotation)
                : Instantiate(playerPrefab);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        public virtual void OnClientConnect()
        {
            if (!NetworkClient.ready)
            {
                NetworkClient.Ready();
            }
            if (autoCreatePlayer)
            {
                NetworkClient.AddPlayer();
            }
        }

        public virtual void OnClientDisconnect()
        {
            StopClient();
        }

        public virtual void OnClientChangeScene(string newSceneName, SceneOperation sceneOperation, bool customHandling)
        {
        }
    }
}
